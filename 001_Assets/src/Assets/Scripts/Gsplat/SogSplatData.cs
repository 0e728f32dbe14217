using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Gsplat.Streaming
{
    /// <summary>
    /// 存储 .sog 文件解码后的 Splat 数据
    /// </summary>
    public class SogSplatData
    {
        public int Count;
        public Vector3[] Positions;     // 相对于 SOG 中心的位置 (Unity 坐标系)
        public Vector3[] Scales;        // exp(scale_x/y/z)
        public Vector4[] Rotations;     // quaternion (x, y, z, w)
        public Vector4[] Colors;        // rgba [0-1]
        public Vector3[] SHs;           // 球谐系数
        public byte SHBands;            // 0, 1, 2, 3

        /// <summary>
        /// 计算数据的包围盒
        /// </summary>
        public Bounds CalculateBounds()
        {
            // Empty or missing positions yield a zero-size box at the origin.
            if (Positions == null || Positions.Length == 0)
                return new Bounds();

            // Seeded with the first point instead of an empty Bounds, so the origin is not forced
            // into the box.
            var bounds = new Bounds(Positions[0], Vector3.zero);
            for (var i = 1; i < Positions.Length; i++)
            {
                bounds.Encapsulate(Positions[i]);
            }
            return bounds;
        }
    }
}
