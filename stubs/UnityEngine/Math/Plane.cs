// Stand-in for Unity's Plane (UnityEngine): plane as normal and distance, Dot(normal, p) + distance = 0.
using System;
namespace UnityEngine
{
    [Serializable]
    public struct Plane
    {
        Vector3 m_Normal; float m_Distance;
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Plane(Vector3 inNormal, Vector3 inPoint) { m_Normal = inNormal.normalized; m_Distance = -Vector3.Dot(m_Normal, inPoint); }
        public Plane(Vector3 inNormal, float d) { m_Normal = inNormal.normalized; m_Distance = d; }
        public Plane(Vector3 a, Vector3 b, Vector3 c) { m_Normal = Vector3.Normalize(Vector3.Cross(b - a, c - a)); m_Distance = -Vector3.Dot(m_Normal, a); }
        public float GetDistanceToPoint(Vector3 p) => Vector3.Dot(m_Normal, p) + m_Distance;
        public override string ToString() => $"(normal:{m_Normal}, distance:{m_Distance.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})";
    }
}
