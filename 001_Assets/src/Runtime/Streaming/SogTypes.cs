/*
 * Mutable holders shared by the streaming code: a chunk's bytes, decoded data and load state, and
 * an active node tying an octree node to LOD level, chunk and camera distance.
 */
using UnityEngine;

namespace Gsplat.Streaming
{
    public class SogChunk
    {
        public string Url { get; set; }
        public int FileIndex { get; set; }
        public byte[] Data { get; set; }
        public SogExtractedData ExtractedData { get; set; }
        /// <summary>
        /// An empty byte array counts as not loaded.
        /// </summary>
        public bool IsLoaded => Data != null && Data.Length > 0;
        public bool IsLoading { get; set; }
        public int ReferenceCount { get; set; }
    }

    public class SogActiveNode
    {
        public SogOctreeNode Node { get; set; }
        public int LodLevel { get; set; }
        public SogChunk Chunk { get; set; }
        public float DistanceToCamera { get; set; }
        public bool IsVisible { get; set; }
    }
}
