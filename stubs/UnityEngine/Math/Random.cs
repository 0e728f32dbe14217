// Stand-in for Unity's Random (UnityEngine): xorshift128 generator seeded like Unity's InitState, so a seed gives a reproducible sequence.
using System;
namespace UnityEngine
{
    public static class Random
    {
        static uint s0, s1, s2, s3;
        static Random() { InitState(Environment.TickCount); }
        public static void InitState(int seed) { s0 = (uint)seed; s1 = s0 * 1812433253u + 1; s2 = s1 * 1812433253u + 1; s3 = s2 * 1812433253u + 1; }
        static uint Next() { uint t = s0 ^ (s0 << 11); s0 = s1; s1 = s2; s2 = s3; return s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8); }
        public static int Range(int min, int max) => min < max ? min + (int)(Next() % (uint)(max - min)) : min > max ? min - (int)(Next() % (uint)(min - max)) : min;
    }
}
