// Stand-in for Unity's Mathf (UnityEngine): float math with Unity's semantics (Sign(0) = 1, banker's RoundToInt, IEEE half conversion).
using System;
namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI * 2f / 360f, Rad2Deg = 1f / Deg2Rad;
        public static readonly float Epsilon = float.Epsilon;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Log(float f) => (float)Math.Log(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static ushort FloatToHalf(float val) // nearest, ties away from zero (as Unity documents)
        {
            uint b = BitConverter.SingleToUInt32Bits(val), s = (b >> 16) & 0x8000, m = b & 0x7FFFFF; int e = (int)((b >> 23) & 0xFF) - 112;
            if (e == 143) return (ushort)(s | 0x7C00 | (m != 0 ? 0x200 | (m >> 13) : 0));
            if (e >= 31) return (ushort)(s | 0x7C00);
            if (e <= 0) { if (e < -10) return (ushort)s; m |= 0x800000; int sh = 14 - e; return (ushort)(s | ((m >> sh) + ((m >> (sh - 1)) & 1))); }
            return (ushort)(s | (((uint)e << 10 | (m >> 13)) + ((m >> 12) & 1)));
        }
    }
}
