using UnityEngine;

namespace Gsplat
{
    /// Intermediate data format processed from a PLY file.
    public class GsplatAsset : ScriptableObject
    {
        /// <summary>
        /// SHs holds 15 entries per splat, per the noted count, so splat i starts at index i * 15.
        /// </summary>
        public uint SplatCount;
        public byte SHBands; // Number of SH bands (0 to 3)
        public Bounds Bounds;

        // Data arrays
        [HideInInspector] public Vector3[] Positions; // SplatCount
        [HideInInspector] public Vector4[] Colors; // RGBA, SplatCount
        [HideInInspector] public Vector3[] SHs; // SH[45], SplatCount * 15
        [HideInInspector] public Vector3[] Scales; // SplatCount
        [HideInInspector] public Vector4[] Rotations; // SplatCount
    }
}
