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
        public override string ToString() => $"(normal:{m_Normal}, distance:{m_Distance.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})";
    }
}
