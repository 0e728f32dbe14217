/*
 * Turns flat splat arrays into spatial chunks, each holding its splats reordered so that every
 * level of detail is a prefix of one array. GenerateChunks buckets splat indices by grid cell,
 * gathers each cell's attributes and center bounds, and calls GenerateLODsForSubset for each cell.
 * That method sorts the cell's splats along a Morton (Z-order) curve built by Morton3D and
 * ExpandBits, peels alternate splats off into LOD layers, and packs them to half precision through
 * PackPixel. The export tool writes the returned ChunkData list as it stands.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obnelin
{
    public static class LODGenerator
    {
        /// <summary>
        /// One output chunk: its table entry, its LOD counts ordered from LOD 0 (all splats) to the
        /// coarsest, and its packed splats in LOD-prefix order.
        /// </summary>
        public class ChunkData
        {
            public ObnelinChunkInfo info;
            public List<LodInfo> lodInfos;
            public PackedSplat[] data;
        }

        /// <summary>
        /// Pairs a splat's index within the subset with its Morton key, so sorting keeps the link
        /// back to the source arrays.
        /// </summary>
        private struct SplatSortInfo
        {
            public int originalIndex;
            public uint mortonCode;
        }

        /// <summary>
        /// The other three arrays must have at least as many entries as positions, since they are
        /// read by position index, and gridSize must be nonzero. Cells are floor(coordinate /
        /// gridSize), so with 1.0 a splat at (-0.2, 3.7, 0) lands in cell (-1, 3, 0). Chunks come
        /// out in the Dictionary's enumeration order of cells.
        /// </summary>
        public static List<ChunkData> GenerateChunks(Vector3[] positions, Vector3[] scales, Vector4[] rotations, Vector4[] colors, float gridSize = 1.0f, int maxLods = 3)
        {
            int total = positions.Length;
            Debug.Log($"[LODGenerator] Partitioning {total} splats into {gridSize}m chunks...");

            // 1. Partition into grid
            Dictionary<Vector3Int, List<int>> grid = new Dictionary<Vector3Int, List<int>>();
            for (int i = 0; i < total; i++)
            {
                Vector3 p = positions[i];
                Vector3Int cell = new Vector3Int(
                    Mathf.FloorToInt(p.x / gridSize),
                    Mathf.FloorToInt(p.y / gridSize),
                    Mathf.FloorToInt(p.z / gridSize)
                );
                // Only occupied cells get an entry, so every chunk has at least one splat.
                // GenerateLODsForSubset relies on this because it reads positions[0].
                if (!grid.ContainsKey(cell)) grid[cell] = new List<int>();
                grid[cell].Add(i);
            }

            List<ChunkData> allChunks = new List<ChunkData>();

            // 2. Per-Chunk Processing
            foreach (var kvp in grid)
            {
                Vector3Int cell = kvp.Key;
                List<int> indices = kvp.Value;
                int chunkSplatCount = indices.Count;

                Vector3[] cPos = new Vector3[chunkSplatCount];
                Vector3[] cScale = new Vector3[chunkSplatCount];
                Vector4[] cRot = new Vector4[chunkSplatCount];
                Vector4[] cCol = new Vector4[chunkSplatCount];

                // The bounds start inverted so that the first splat sets both corners. They cover
                // splat centers only, not splat scales.
                Vector3 bMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 bMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

                for (int i = 0; i < chunkSplatCount; i++)
                {
                    int idx = indices[i];
                    cPos[i] = positions[idx];
                    cScale[i] = scales[idx];
                    cRot[i] = rotations[idx];
                    cCol[i] = colors[idx];

                    bMin = Vector3.Min(bMin, cPos[i]);
                    bMax = Vector3.Max(bMax, cPos[i]);
                }

                // 3. Generate LODs for this chunk (Morton -> Subsampling)
                List<LodInfo> lodInfos;
                PackedSplat[] packedData = GenerateLODsForSubset(cPos, cScale, cRot, cCol, out lodInfos, maxLods);

                // The table entry stores the integer cell coordinates and the exact center bounds,
                // and its splatCount equals the LOD 0 count.
                ObnelinChunkInfo info = new ObnelinChunkInfo
                {
                    x = cell.x,
                    y = cell.y,
                    z = cell.z,
                    boundsMinX = bMin.x,
                    boundsMinY = bMin.y,
                    boundsMinZ = bMin.z,
                    boundsMaxX = bMax.x,
                    boundsMaxY = bMax.y,
                    boundsMaxZ = bMax.z,
                    splatCount = (uint)chunkSplatCount
                };

                allChunks.Add(new ChunkData { info = info, lodInfos = lodInfos, data = packedData });
            }

            Debug.Log($"[LODGenerator] Created {allChunks.Count} chunks.");
            return allChunks;
        }

        private static PackedSplat[] GenerateLODsForSubset(Vector3[] positions, Vector3[] scales, Vector4[] rotations, Vector4[] colors, out List<LodInfo> lodInfos, int maxLods)
        {
            int n = positions.Length;
            // Bounds are recomputed for the subset. The key is normalized by the largest extent on
            // any axis so the cell stays cubic, and a single point or coincident points get a
            // range of 1 to avoid dividing by zero.
            Bounds bounds = new Bounds(positions[0], Vector3.zero);
            for (int i = 1; i < n; i++) bounds.Encapsulate(positions[i]);
            Vector3 boundsMin = bounds.min;
            float range = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            if (range <= 0) range = 1.0f;

            SplatSortInfo[] sortInfo = new SplatSortInfo[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 normalized = (positions[i] - boundsMin) / range;
                sortInfo[i] = new SplatSortInfo { originalIndex = i, mortonCode = Morton3D(normalized) };
            }

            // Sorting by Morton key puts spatially close splats next to each other, so taking
            // every second splat later thins the chunk evenly instead of dropping a region.
            // Array.Sort is not stable, so splats with equal keys may come out in any order.
            Array.Sort(sortInfo, (a, b) => a.mortonCode.CompareTo(b.mortonCode));
            
            int[] sortedToOriginal = new int[n];
            for (int i = 0; i < n; i++) sortedToOriginal[i] = sortInfo[i].originalIndex;

            // Subsampling logic
            lodInfos = new List<LodInfo>();
            List<int[]> lodIndicesList = new List<int[]>();
            int[] currentIndices = sortedToOriginal;
            // Each pass moves the odd positions into a detail layer and keeps the even positions
            // for the next pass, halving the set. Example: 100 splats with maxLods 3 give an odd
            // layer of 50, then an odd layer of 25 and a remainder of 25. Passes stop below 16
            // splats, so small chunks get fewer LODs and a chunk under 16 gets just one.
            for (int l = 0; l < maxLods - 1; l++)
            {
                if (currentIndices.Length < 16) break;
                List<int> even = new List<int>(currentIndices.Length / 2);
                List<int> odd = new List<int>(currentIndices.Length / 2);
                for (int i = 0; i < currentIndices.Length; i++)
                {
                    if (i % 2 == 0) even.Add(currentIndices[i]);
                    else odd.Add(currentIndices[i]);
                }
                lodIndicesList.Add(odd.ToArray());
                currentIndices = even.ToArray();
            }
            lodIndicesList.Add(currentIndices);
            // The reverse puts the coarsest remainder first, followed by each detail layer. The
            // running total below then produces the cumulative counts 25, 50 and 100 for the
            // example above.
            lodIndicesList.Reverse();

            List<int> finalSortedIndices = new List<int>(n);
            foreach (var indices in lodIndicesList)
            {
                finalSortedIndices.AddRange(indices);
                LodInfo info = new LodInfo();
                info.splatCount = (uint)finalSortedIndices.Count;
                // offsetBytes stays 0 because every LOD starts at the chunk's first splat and is
                // found by its count.
                info.offsetBytes = 0; 
                lodInfos.Add(info);
            }
            // After this reverse, index 0 holds the full count (100 in the example) and the last
            // index holds the coarsest (25).
            lodInfos.Reverse(); // Back to LOD 0, 1, 2...

            // Packing
            PackedSplat[] result = new PackedSplat[n];
            for (int i = 0; i < n; i++)
            {
                int oi = finalSortedIndices[i];
                // finalSortedIndices lists every subset index exactly once, so the result is a
                // permutation of the chunk in LOD-prefix order.
                result[i] = PackPixel(positions[oi], scales[oi], rotations[oi], colors[oi]);
            }

            return result;
        }

        private static PackedSplat PackPixel(Vector3 pos, Vector3 scale, Vector4 rot, Vector4 col)
        {
            // Only the rotation is renormalized before it is halved. Position, scale and color are
            // stored as given.
            Quaternion q = new Quaternion(rot.x, rot.y, rot.z, rot.w).normalized;
            return new PackedSplat
            {
                px = Mathf.FloatToHalf(pos.x), py = Mathf.FloatToHalf(pos.y), pz = Mathf.FloatToHalf(pos.z),
                sx = Mathf.FloatToHalf(scale.x), sy = Mathf.FloatToHalf(scale.y), sz = Mathf.FloatToHalf(scale.z),
                rx = Mathf.FloatToHalf(q.x), ry = Mathf.FloatToHalf(q.y), rz = Mathf.FloatToHalf(q.z), rw = Mathf.FloatToHalf(q.w),
                r = Mathf.FloatToHalf(col.x), g = Mathf.FloatToHalf(col.y), b = Mathf.FloatToHalf(col.z), a = Mathf.FloatToHalf(col.w)
            };
        }

        private static uint Morton3D(Vector3 v)
        {
            // Each axis is clamped to [0,1] and quantized to 10 bits (0 to 1023). The three spread
            // values are interleaved with x in bit 0, y in bit 1 and z in bit 2 of each triple,
            // which gives a 30-bit key.
            float xf = Mathf.Clamp01(v.x) * 1023f, yf = Mathf.Clamp01(v.y) * 1023f, zf = Mathf.Clamp01(v.z) * 1023f;
            return ExpandBits((uint)xf) | (ExpandBits((uint)yf) << 1) | (ExpandBits((uint)zf) << 2);
        }

        private static uint ExpandBits(uint v)
        {
            // Spreads the low 10 bits so that bit i moves to bit 3i: each multiply copies the bits
            // to shifted positions, and each mask keeps only the copies that belong. Example: v =
            // 3 stays 3 through the first three steps, then 3 * 5 = 15 masked to bits 0 and 3
            // gives 9. The clamp in Morton3D keeps the input at or below 1023.
            v = (v * 0x00010001u) & 0xFF0000FFu;
            v = (v * 0x00000101u) & 0x0F00F00Fu;
            v = (v * 0x00000011u) & 0xC30C30C3u;
            v = (v * 0x00000005u) & 0x49249249u;
            return v;
        }
    }
}
