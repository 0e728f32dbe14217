/*
 * Declares fixed binary records: a file header, per-chunk info with grid coordinates, bounds,
 * splat count and byte offset, a splat packed into 16-bit fields, and a LOD entry. Sequential
 * layout with Pack = 1 removes padding, so each struct's size and field order match the bytes
 * exactly.
 */
using Gsplat;
using UnityEngine;
using UnityEngine.Rendering;


namespace Obnelin
{
    // obnelin文件格式数据结构
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct ObnelinHeader
    {
        /// <summary>
        /// Five 4-byte fields, so the header is 20 bytes.
        /// </summary>
        public uint magic;
        public uint version;
        public uint totalSplatCount;
        public uint chunkCount;
        public float gridSize;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct ObnelinChunkInfo
    {
        /// <summary>
        /// Eleven 4-byte fields make each chunk entry 44 bytes.
        /// </summary>
        public int x, y, z;
        public float boundsMinX, boundsMinY, boundsMinZ;
        public float boundsMaxX, boundsMaxY, boundsMaxZ;
        public uint splatCount;
        public uint fileOffset;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct PackedSplat
    {
        /// <summary>
        /// Fourteen ushorts make each packed splat 28 bytes, with every component quantized to 16
        /// bits.
        /// </summary>
        public ushort px, py, pz;   // Position
        public ushort sx, sy, sz;   // Scale
        public ushort rx, ry, rz, rw; // Rotation
        public ushort r, g, b, a;   // Color
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct LodInfo
    {
        public uint splatCount;     // LOD包含的高斯点数量
        public uint offsetBytes;    // 相对于数据起始位置的偏移量
    }
}
