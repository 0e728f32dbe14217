/*
 * Reads .obnelin files in two stages. ParseHeader opens the file once to read and check the
 * 20-byte header and the chunk table, and returns an ObnelinFile that keeps the path. LoadChunk
 * later reopens the file for one table entry, seeks to that entry's block, and reads its LOD
 * counts and packed splats. UnpackToArrays and UnpackInto expand packed half-precision splats into
 * Unity vectors through HalfToFloatFast. No file handle is kept between calls, so each LoadChunk
 * costs an open and a seek.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace Obnelin
{
    /// <summary>
    /// Handles Obnelin File Header Parsing for Chunks and Runtime Data Loading
    /// </summary>
    public class ObnelinLoader
    {
        /// <summary>
        /// Result of ParseHeader: the header fields, the chunk table in file order, and the path
        /// that LoadChunk needs.
        /// </summary>
        public class ObnelinFile
        {
            public ObnelinHeader header;
            public ObnelinChunkInfo[] chunks;
            public string filePath;
        }

        /// <summary>
        /// One loaded chunk. In files written by the export tool, lodInfos[0] is the full count and
        /// each later LOD is a shorter prefix of data.
        /// </summary>
        public struct ChunkRuntimeData
        {
            public List<LodInfo> lodInfos;
            public PackedSplat[] data;
        }

        /// <summary>
        /// Throws FileNotFoundException for a missing file. It throws a plain Exception for a wrong
        /// magic value, a version other than 2, or table counts that cannot fit in the file, and
        /// the caller gets no partial result.
        /// </summary>
        public static ObnelinFile ParseHeader(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found", path);

            ObnelinFile file = new ObnelinFile();
            file.filePath = path;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var br = new BinaryReader(fs))
            {
                file.header = new ObnelinHeader();
                file.header.magic = br.ReadUInt32();

                // The magic is compared as the little-endian uint that BinaryWriter wrote on
                // export.
                if (file.header.magic != 0x544C5053)
                    throw new Exception("Invalid Magic Number");

                file.header.version = br.ReadUInt32();

                if (file.header.version != 2)
                    throw new Exception($"Unsupported Version {file.header.version}. Expecting 2.");

                file.header.totalSplatCount = br.ReadUInt32();
                file.header.chunkCount = br.ReadUInt32();
                file.header.gridSize = br.ReadSingle();

                // 44 bytes per chunk table entry (11 fields * 4)
                if (file.header.chunkCount > (fs.Length - fs.Position) / 44)
                    throw new Exception($"Chunk count {file.header.chunkCount} exceeds file size.");

                file.chunks = new ObnelinChunkInfo[file.header.chunkCount];
                for (int i = 0; i < file.header.chunkCount; i++)
                {
                    // Field order must match the exporter's table write: cell x, y, z, the min
                    // corner, the max corner, the splat count, and then the absolute byte offset
                    // of the chunk's block.
                    file.chunks[i] = new ObnelinChunkInfo
                    {
                        x = br.ReadInt32(),
                        y = br.ReadInt32(),
                        z = br.ReadInt32(),
                        boundsMinX = br.ReadSingle(),
                        boundsMinY = br.ReadSingle(),
                        boundsMinZ = br.ReadSingle(),
                        boundsMaxX = br.ReadSingle(),
                        boundsMaxY = br.ReadSingle(),
                        boundsMaxZ = br.ReadSingle(),
                        splatCount = br.ReadUInt32(),
                        fileOffset = br.ReadUInt32()
                    };
                }

                // 28 bytes per splat; all chunk data must fit in the file
                long totalChunkSplats = 0;
                // The sum is kept as a long so that many large uint counts cannot wrap. It checks
                // only that all the splats fit in the whole file; each chunk's own range is
                // checked in LoadChunk.
                for (int i = 0; i < file.chunks.Length; i++)
                    totalChunkSplats += file.chunks[i].splatCount;
                if (totalChunkSplats > int.MaxValue || totalChunkSplats * 28 > fs.Length)
                    throw new Exception("Chunk splat counts exceed file size.");
            }
            return file;
        }

        public static ChunkRuntimeData LoadChunk(string path, ObnelinChunkInfo chunk)
        {
            ChunkRuntimeData result = new ChunkRuntimeData();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var br = new BinaryReader(fs))
            {
                // At least 4 bytes must remain at the offset for the LOD count. Offsets come
                // straight from the table, so this is the first place a bad offset is caught.
                if (chunk.fileOffset > fs.Length - 4)
                    throw new Exception("Chunk offset lies outside the file.");

                fs.Seek(chunk.fileOffset, SeekOrigin.Begin);
                
                // LOD COUNT
                uint lodCount = br.ReadUInt32();
                // Zero LODs are rejected because callers index into lodInfos. The upper bound
                // allows no more 8-byte entries than there are bytes left.
                if (lodCount == 0 || lodCount > (fs.Length - fs.Position) / 8)
                    throw new Exception($"Invalid LOD count {lodCount}.");

                result.lodInfos = new List<LodInfo>();
                for(int i=0; i < lodCount; i++)
                {
                    LodInfo lod = new LodInfo {
                        splatCount = br.ReadUInt32(),
                        offsetBytes = br.ReadUInt32()
                    };
                    // A LOD cannot claim more splats than the chunk holds, since callers read that
                    // many entries from data.
                    if (lod.splatCount > chunk.splatCount)
                        throw new Exception($"LOD {i} splat count exceeds chunk splat count.");
                    result.lodInfos.Add(lod);
                }

                // The chunk's table splatCount, not any LOD count, sets the array size, so every
                // splat is read no matter which LOD is used later.
                if (chunk.splatCount > (fs.Length - fs.Position) / 28)
                    throw new Exception($"Chunk splat count {chunk.splatCount} exceeds file size.");

                PackedSplat[] data = new PackedSplat[chunk.splatCount];
                for (int i = 0; i < chunk.splatCount; i++)
                {
                    // Fields are read as raw half bits in the exporter's write order, and
                    // conversion happens later in UnpackInto.
                    data[i] = new PackedSplat
                    {
                        px = br.ReadUInt16(),
                        py = br.ReadUInt16(),
                        pz = br.ReadUInt16(),
                        sx = br.ReadUInt16(),
                        sy = br.ReadUInt16(),
                        sz = br.ReadUInt16(),
                        rx = br.ReadUInt16(),
                        ry = br.ReadUInt16(),
                        rz = br.ReadUInt16(),
                        rw = br.ReadUInt16(),
                        r = br.ReadUInt16(),
                        g = br.ReadUInt16(),
                        b = br.ReadUInt16(),
                        a = br.ReadUInt16(),
                    };
                }
                result.data = data;
            }
            return result;
        }

        /// <summary>
        /// Allocates four arrays of exactly count entries and fills them from input[0..count), so
        /// count must not exceed input.Length.
        /// </summary>
        public static void UnpackToArrays(PackedSplat[] input,
            int count,
            out Vector3[] pos,
            out Vector4[] col,
            out Vector3[] scale,
            out Vector4[] rot)
        {
            pos = new Vector3[count];
            col = new Vector4[count];
            scale = new Vector3[count];
            rot = new Vector4[count];
            UnpackInto(input, count, 0, pos, col, scale, rot);
        }
        #region Half core
        /// <summary>
        /// Copies input[0..count) into the targets from startOffset onward, converting each half.
        /// If any target is null, it returns without writing anything. Each target must hold
        /// startOffset + count entries; otherwise the loop throws partway through with the earlier
        /// entries already written. Note that targetCol comes before targetScale in the parameter
        /// list.
        /// </summary>
        public static void UnpackInto(
            PackedSplat[] input,
            int count,
            int startOffset,
            Vector3[] targetPos,
            Vector4[] targetCol,
            Vector3[] targetScale,
            Vector4[] targetRot)
        {
            if (targetPos == null || targetCol == null || targetScale == null || targetRot == null) return;

            for (int i = 0; i < count; i++)
            {
                PackedSplat s = input[i];
                int destIdx = startOffset + i;
                targetPos[destIdx] = new Vector3(HalfToFloatFast(s.px), HalfToFloatFast(s.py), HalfToFloatFast(s.pz));
                targetScale[destIdx] = new Vector3(HalfToFloatFast(s.sx), HalfToFloatFast(s.sy), HalfToFloatFast(s.sz));
                targetRot[destIdx] = new Vector4(HalfToFloatFast(s.rx), HalfToFloatFast(s.ry), HalfToFloatFast(s.rz), HalfToFloatFast(s.rw));
                targetCol[destIdx] = new Vector4(HalfToFloatFast(s.r), HalfToFloatFast(s.g), HalfToFloatFast(s.b), HalfToFloatFast(s.a));
            }
        }

        /// <summary>
        /// Converts IEEE 754 binary16 bits to a float. For normal values, the 5-bit exponent is
        /// rebiased from 15 to 127 and the 10-bit fraction is shifted into the top of the 23-bit
        /// field. Example: 0x3C00 has exp 15 and frac 0, which becomes exp 127, or 1.0.
        /// </summary>
        private static float HalfToFloatFast(ushort h)
        {
            // Bit manipulation to convert Half (16-bit float) to Single (32-bit float)
            int sign = (h >> 15) & 0x0001;
            int exp = (h >> 10) & 0x001f;
            int frac = h & 0x03ff;

            if (exp == 0) // Subnormal or Zero
            {
                if (frac == 0) return sign == 0 ? 0f : -0f;
                // Normalize subnormal
                while ((frac & 0x0400) == 0) { frac <<= 1; exp--; }
                exp++;
                frac &= ~0x0400;
            }
            else if (exp == 31) // Infinity or NaN
            {
                // NaN payload bits are dropped, so every half NaN becomes float.NaN.
                if (frac == 0) return sign == 0 ? float.PositiveInfinity : float.NegativeInfinity;
                return float.NaN;
            }

            exp += (127 - 15);
            frac <<= 13;

            // Combine bits: (sign << 31) | (exp << 23) | frac
            return BitConverter.Int32BitsToSingle((sign << 31) | (exp << 23) | frac);
        }
        #endregion
    }
}
