// Stand-in for Unity's Color (UnityEngine): RGBA floats with Unity's named colours, operators and Vector4 conversion.
using System;
using System.Globalization;
namespace UnityEngine
{
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color green => new Color(0, 1, 0, 1);
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        /// <summary>
        /// Inherits the Vector4 hash below, so it also differs from Unity's value.
        /// </summary>
        public override int GetHashCode() => ((Vector4)this).GetHashCode();
        public override string ToString() { var c = CultureInfo.InvariantCulture; return $"RGBA({r.ToString("F3", c)}, {g.ToString("F3", c)}, {b.ToString("F3", c)}, {a.ToString("F3", c)})"; }
    }
}
