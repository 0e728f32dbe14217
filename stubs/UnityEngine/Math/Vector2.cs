// Stand-in for Unity's Vector2 (UnityEngine): 2D float vector with Unity's operators and approximate equality.
using System;
using System.Globalization;
namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Vector2, only the exact Equals exists here, with no == operator and no
    /// arithmetic.
    /// </summary>
    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public bool Equals(Vector2 o) => x.Equals(o.x) && y.Equals(o.y);
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => ToString("F2");
        public string ToString(string f) => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x.ToString(f, CultureInfo.InvariantCulture), y.ToString(f, CultureInfo.InvariantCulture));
    }
}
