using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;

namespace Gsplat.Streaming
{
    /// <summary>
    /// LOD 元数据（来自 lod-meta.json）
    /// </summary>
    [Serializable]
    public class SogLodMetaData
    {
        /// <summary>
        /// LOD 层级数 (0-3)
        /// </summary>
        public int lodLevels;

        /// <summary>
        /// 文件列表（所有 LOD 的 ZIP 文件路径）
        /// </summary>
        public List<string> filenames;

        /// <summary>
        /// 环境配置（可选）
        /// </summary>
        public string environment;

        /// <summary>
        /// Octree 根节点
        /// </summary>
        public SogOctreeNode tree;
    }

    /// <summary>
    /// Octree 节点
    /// </summary>
    [Serializable]
    public class SogOctreeNode
    {
        /// <summary>
        /// 包围盒
        /// </summary>
        public SogBound bound;

        /// <summary>
        /// 子节点（递归结构）
        /// </summary>
        public List<SogOctreeNode> children;

        /// <summary>
        /// 该节点的各层级数据
        /// </summary>
        public SogLods lods;
    }

    /// <summary>
    /// 包围盒
    /// </summary>
    [Serializable]
    public class SogBound
    {
        /// <summary>
        /// 最小点 [x, y, z]
        /// </summary>
        public List<float> min;

        /// <summary>
        /// 最大点 [x, y, z]
        /// </summary>
        public List<float> max;

        /// <summary>
        /// 转换为 Unity Bounds
        /// </summary>
        public Bounds ToBounds()
        {
            // Missing or short arrays give a default Bounds with zero size at the origin.
            if (min == null || max == null || min.Count < 3 || max.Count < 3)
                return default;

            var minVec = new Vector3(min[0], min[1], min[2]);
            var maxVec = new Vector3(max[0], max[1], max[2]);
            // e.g. min (0, 0, 0) and max (4, 2, 2) give centre (2, 1, 1) and size (4, 2, 2).
            var center = (minVec + maxVec) * 0.5f;
            var size = maxVec - minVec;

            return new Bounds(center, size);
        }
    }

    /// <summary>
    /// LOD 级别数据
    /// </summary>
    [Serializable]
    public class SogLods
    {
        public SogLodEntry lod0;
        public SogLodEntry lod1;
        public SogLodEntry lod2;
        public SogLodEntry lod3;

        /// <summary>
        /// 根据级别获取数据
        /// </summary>
        public SogLodEntry GetLod(int level)
        {
            // Levels outside 0 to 3 return null, which callers treat as no data for that level.
            return level switch
            {
                0 => lod0,
                1 => lod1,
                2 => lod2,
                3 => lod3,
                _ => null
            };
        }
    }

    /// <summary>
    /// 单个 LOD 级别数据
    /// </summary>
    [Serializable]
    public class SogLodEntry
    {
        /// <summary>
        /// 所在的 ZIP 文件索引
        /// </summary>
        public int file;

        /// <summary>
        /// 文件内偏移（字节）
        /// </summary>
        public int offset;

        /// <summary>
        /// Splat 数量
        /// </summary>
        public int count;
    }
}
