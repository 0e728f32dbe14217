/*
 * Writes the splats held by a GsplatRenderer to a binary .obnelin file picked through a save
 * dialog. ExportObnelin takes the position, scale, rotation and color arrays from the renderer and
 * passes them to LODGenerator.GenerateChunks, which splits them into 1-unit grid chunks whose LODs
 * are prefixes of each chunk's data. It then writes a 20-byte header, one 44-byte table entry per
 * chunk, and the chunk blocks in the same order. ObnelinLoader.ParseHeader and LoadChunk read this
 * layout back, so field order and sizes here must stay in step with them.
 */
using UnityEngine;
using System.IO;
using Gsplat;

namespace Obnelin
{
    /// <summary>
    /// This tool allows exporting a standard 3DGS PLY file (as parsed by the Gsplat Importer)
    /// back into the .obnelin format.
    /// </summary>
    [ExecuteInEditMode]
    public class ObnelinExportTool : MonoBehaviour
    {
        public GsplatRenderer sourceRenderer;

        public void ExportObnelin()
        {
            // When no renderer is assigned, it falls back to one on the same GameObject and keeps
            // it in the field for later calls.
            if (sourceRenderer == null)
            {
                sourceRenderer = GetComponent<GsplatRenderer>();
            }

            if (sourceRenderer == null)
            {
                Debug.LogError("[Obnelin] No GsplatRenderer assigned or found on this object!");
                return;
            }

            // An empty renderer is refused before any dialog opens, so no file is created.
            if (sourceRenderer.SplatCount == 0)
            {
                Debug.LogError("[Obnelin] Renderer has 0 splats. Check if file is loaded.");
                return;
            }

            string path = WindowsFileBrowser.SaveFile("Export Obnelin", "splat.obnelin", "obnelin", "Obnelin Files\0*.obnelin\0");
            // A null or empty path from the dialog ends the export without touching the disk.
            if (string.IsNullOrEmpty(path)) return;

            // 1. Get Raw Data
            Vector3[] positions = sourceRenderer.GetPositions();
            Vector3[] scales = sourceRenderer.GetScales();
            Vector4[] rotations = sourceRenderer.GetRotations();
            Vector4[] colors = sourceRenderer.GetColors();

            // 2. Generate Chunked LODs using C# Helper
            var chunkResults = LODGenerator.GenerateChunks(positions, scales, rotations, colors, 1.0f, 3);

            int totalExportedCount = 0;
            // Every position index falls into exactly one cell, and each chunk packs all of its
            // cell's splats once, so this sum equals the length of the positions array.
            foreach (var r in chunkResults) totalExportedCount += r.data.Length;

            // 3. Write to .obnelin file
            using (var fs = new FileStream(path, FileMode.Create))
            using (var bw = new BinaryWriter(fs))
            {
                // HEADER (20 bytes)
                bw.Write(0x544C5053u); // "SPLT"
                bw.Write(2u);         // Version
                bw.Write((uint)totalExportedCount);
                bw.Write((uint)chunkResults.Count);
                bw.Write(1.0f);       // Grid Size

                // FILL CHUNK TABLE
                long currentOffset = 20 + (chunkResults.Count * 44L); // 44 bytes per table entry (11 fields * 4)
                foreach (var chunk in chunkResults)
                {
                    bw.Write(chunk.info.x);
                    bw.Write(chunk.info.y);
                    bw.Write(chunk.info.z);
                    bw.Write(chunk.info.boundsMinX);
                    bw.Write(chunk.info.boundsMinY);
                    bw.Write(chunk.info.boundsMinZ);
                    bw.Write(chunk.info.boundsMaxX);
                    bw.Write(chunk.info.boundsMaxY);
                    bw.Write(chunk.info.boundsMaxZ);
                    bw.Write(chunk.info.splatCount);
                    // The tracked offset is a long, but the written value is a uint, so it holds
                    // offsets up to uint.MaxValue.
                    bw.Write((uint)currentOffset);

                    // Update offset for next chunk (LOD count + LOD table + data)
                    long chunkSpace = 4 + (chunk.lodInfos.Count * 8) + (chunk.data.Length * 28);
                    currentOffset += chunkSpace;
                }

                // WRITE CHUNK BLOCKS
                foreach (var chunk in chunkResults)
                {
                    // LOD COUNT (4 bytes)
                    bw.Write((uint)chunk.lodInfos.Count);

                    // LOD TABLE (8 bytes per LOD)
                    foreach (var lod in chunk.lodInfos)
                    {
                        // Each splatCount is cumulative: LOD k is the first splatCount splats of
                        // the data that follows, so a reader can find a LOD by count alone.
                        bw.Write(lod.splatCount);
                        bw.Write(lod.offsetBytes);
                    }

                    // DATA (28 bytes per splat)
                    for (int i = 0; i < chunk.data.Length; i++)
                    {
                        // Each splat is fourteen 16-bit half values, 28 bytes in all, in the order
                        // position, scale, rotation xyzw, color rgba, which is the order LoadChunk
                        // reads them.
                        PackedSplat p = chunk.data[i];
                        bw.Write(p.px); bw.Write(p.py); bw.Write(p.pz);
                        bw.Write(p.sx); bw.Write(p.sy); bw.Write(p.sz);
                        bw.Write(p.rx); bw.Write(p.ry); bw.Write(p.rz); bw.Write(p.rw);
                        bw.Write(p.r); bw.Write(p.g); bw.Write(p.b); bw.Write(p.a);
                    }
                }
            }

            Debug.Log($"[Obnelin] Export Success V2! {path} ({totalExportedCount} splats in {chunkResults.Count} chunks)");
        }
    }
}
