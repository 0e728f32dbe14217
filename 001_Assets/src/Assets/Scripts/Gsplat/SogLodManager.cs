/*
 * Chooses which octree nodes of a streamed splat scene are shown and at what detail level, and
 * keeps their chunk data requested from SogChunkLoader. Each Update drives the loader's queue.
 * Once the camera has moved or turned past a threshold, it walks the tree breadth-first from the
 * root, culls nodes against the view frustum and maps each node's center distance to a level.
 * Selected nodes become SogActiveNode entries cached per octree node. The visible list holds only
 * those whose chunk is loaded, and OnChunkLoaded adds the rest as their data arrives. Initialize
 * must run before Update does anything, and a camera must be set before any selection happens.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Gsplat.Streaming
{
    /// <summary>
    /// Octree LOD 节点管理器
    /// 使用 Octree 结构进行 LOD 管理
    /// 核心思想：近处高精度、远处低精度，视锥剔除 + 距离驱动的 LOD 选择
    /// </summary>
    public class SogLodManager : IDisposable
    {
        private SogLodMetaData _metaData;
        private SogStreamingConfig _config;
        private SogChunkLoader _chunkLoader;
        /// <summary>
        /// One entry per octree node ever selected. Entries stay after the node leaves view, with
        /// their chunk released, so a returning node reuses its object.
        /// </summary>
        private readonly Dictionary<SogOctreeNode, SogActiveNode> _activeNodes = new();
        /// <summary>
        /// Holds nodes whose chunk has finished loading: first in selection order, then any added
        /// later in OnChunkLoaded. It is exposed through VisibleNodes and passed to
        /// OnVisibleNodesChanged.
        /// </summary>
        private readonly List<SogActiveNode> _visibleNodes = new();
        /// <summary>
        /// Work list for the breadth-first tree walk: items are taken from the front and children
        /// are appended to the back.
        /// </summary>
        private readonly List<SogOctreeNode> _nodesToProcess = new();

        // 相机信息
        private Camera _targetCamera;
        /// <summary>
        /// Camera pose at the last LOD selection. Both start at their default values, so the first
        /// check compares against those.
        /// </summary>
        private Vector3 _lastCameraPosition;
        private Quaternion _lastCameraRotation;

        // 距离阈值（预计算平方值）
        private float _lodUpdateDistanceSqr;

        /// <summary>
        /// 初始化完成标志
        /// </summary>
        public bool IsInitialized => _metaData != null && _chunkLoader != null;

        /// <summary>
        /// 可见节点列表
        /// </summary>
        public IReadOnlyList<SogActiveNode> VisibleNodes => _visibleNodes;

        /// <summary>
        /// 当可见节点发生变化时触发
        /// </summary>
        public event Action<List<SogActiveNode>> OnVisibleNodesChanged;

        /// <summary>
        /// 当节点数据加载完成时触发
        /// </summary>
        public event Action<SogActiveNode> OnNodeLoaded;

        /// <summary>
        /// 当前配置
        /// </summary>
        public SogStreamingConfig Config => _config;

        public SogLodManager(SogStreamingConfig config = null)
        {
            // A null config falls back to the Desktop preset. The squared threshold lets Update
            // compare against sqrMagnitude without a square root, e.g. 2 units becomes 4.
            _config = config ?? SogLodPresets.Desktop;
            _lodUpdateDistanceSqr = _config.lodUpdateDistance * _config.lodUpdateDistance;
        }

        /// <summary>
        /// 从元数据初始化 LOD 管理器
        /// </summary>
        public void Initialize(SogLodMetaData metaData, string baseUrl)
        {
            _metaData = metaData;
            // A fresh loader is made on each call. Its loaded-chunk event feeds OnChunkLoaded,
            // which unzips the data and updates the visible list.
            _chunkLoader = new SogChunkLoader(_config);
            _chunkLoader.Initialize(baseUrl);
            _chunkLoader.OnChunkLoaded += OnChunkLoaded;

            Debug.Log($"[SogLodManager] Initialized with {metaData.filenames?.Count ?? 0} files, {metaData.lodLevels} LOD levels");
        }

        /// <summary>
        /// 设置目标相机
        /// </summary>
        public void SetTargetCamera(Camera camera)
        {
            _targetCamera = camera;
        }

        /// <summary>
        /// 每帧更新 LOD 系统
        /// </summary>
        public void Update()
        {
            if (!IsInitialized)
                return;

            // 处理网络队列
            _chunkLoader.Update();

            // 检查是否需要重新计算 LOD
            if (_targetCamera == null)
                return;

            var cameraPosition = _targetCamera.transform.position;
            var cameraRotation = _targetCamera.transform.rotation;

            var positionDelta = (cameraPosition - _lastCameraPosition).sqrMagnitude;
            // Angle between the current and last rotation in degrees. It is compared below against
            // the same lodUpdateDistance value used for position.
            var rotationDelta = Quaternion.Angle(cameraRotation, _lastCameraRotation);

            // Selection reruns only past a threshold. With lodUpdateDistance 2, moving 1.5 units
            // (2.25 < 4) and turning 1 degree keeps the current selection, while moving 2.1 units
            // (4.41) reselects. The stored pose only advances here, so slow drift accumulates
            // until it crosses the threshold.
            if (positionDelta >= _lodUpdateDistanceSqr || rotationDelta >= _config.lodUpdateDistance)
            {
                _lastCameraPosition = cameraPosition;
                _lastCameraRotation = cameraRotation;
                UpdateLodSelection();
            }
        }

        /// <summary>
        /// 更新 LOD 选择
        /// 从根节点开始，视锥剔除 + 距离 LOD 选择
        /// </summary>
        private void UpdateLodSelection()
        {
            if (_metaData?.tree == null)
                return;

            // 清空待处理队列
            _nodesToProcess.Clear();
            _nodesToProcess.Add(_metaData.tree);

            var newVisibleNodes = new List<SogActiveNode>();
            var nodesToLoad = new List<(SogOctreeNode Node, int LodLevel)>();

            // 遍历 Octree
            while (_nodesToProcess.Count > 0)
            {
                // Taking from the front makes the walk breadth-first: all nodes of one depth are
                // handled before their children.
                var node = _nodesToProcess[0];
                _nodesToProcess.RemoveAt(0);

                // A node without a bound is dropped together with its whole subtree.
                if (node?.bound == null)
                    continue;

                var bounds = node.bound.ToBounds();

                // 视锥剔除
                if (!IsNodeVisible(bounds))
                    continue;

                // 计算 LOD
                var distance = DistanceToCamera(bounds);
                // The level comes from the distance to the box center, not to its nearest face, so
                // a large box the camera stands inside can still get a high level number.
                var lodLevel = CalculateLodLevel(distance);

                // 限制 LOD 范围
                lodLevel = Mathf.Clamp(lodLevel, _config.lodRangeMin, _config.lodRangeMax);

                // 如果有子节点且需要更高 LOD，继续递归
                if (node.children != null && node.children.Count > 0 && lodLevel < _config.lodRangeMax)
                {
                    // Only nodes whose clamped level is below lodRangeMax are refined. With
                    // lodDistances {10, 30, 60} and lodRangeMax 3, a node 25 away gets level 1 and
                    // its children are queued, while one 100 away gets 3 and is loaded at this
                    // node.
                    foreach (var child in node.children)
                    {
                        _nodesToProcess.Add(child);
                    }
                }
                else
                {
                    // 到达 LOD 层级或叶子节点，加载数据
                    var lodEntry = node.lods?.GetLod(lodLevel);
                    // A node with no entry for the chosen level is neither loaded nor refined
                    // further, so that region stays empty. Any level outside 0 to 3 also yields
                    // null here.
                    if (lodEntry != null)
                    {
                        nodesToLoad.Add((node, lodLevel));
                    }
                }
            }

            // 加载需要的节点
            ProcessNodesToLoad(nodesToLoad, newVisibleNodes);

            // 更新可见节点列表
            UpdateVisibleNodes(newVisibleNodes);
        }

        /// <summary>
        /// 处理需要加载的节点
        /// </summary>
        private void ProcessNodesToLoad(List<(SogOctreeNode Node, int LodLevel)> nodesToLoad, List<SogActiveNode> newVisibleNodes)
        {
            foreach (var (node, lodLevel) in nodesToLoad)
            {
                var lodEntry = node.lods.GetLod(lodLevel);
                if (lodEntry == null)
                    continue;

                // 查找或创建活动节点
                if (!_activeNodes.TryGetValue(node, out var activeNode))
                {
                    // A new node starts with its level but no chunk, so the check below always
                    // requests data for it.
                    activeNode = new SogActiveNode
                    {
                        Node = node,
                        LodLevel = lodLevel
                    };
                    _activeNodes[node] = activeNode;
                }

                // 检查 LOD 级别是否需要升级/降级
                if (activeNode.Chunk == null || activeNode.LodLevel != lodLevel)
                {
                    activeNode.LodLevel = lodLevel;
                    // The previous chunk is released before the new one is requested, so a level
                    // change swaps data rather than keeping both. Chunk may be null here on the
                    // first request.
                    _chunkLoader.ReleaseChunk(activeNode.Chunk);

                    // 请求新的 Chunk
                    var filename = _metaData.filenames[lodEntry.file];
                    // Chunks are requested per file, using the metadata file name at the entry's
                    // file index.
                    activeNode.Chunk = _chunkLoader.RequestChunk(filename, lodEntry.file);
                }

                activeNode.IsVisible = true;
                activeNode.DistanceToCamera = DistanceToCamera(node.bound.ToBounds());
                // Nodes go into the new list even while their chunk is still loading;
                // UpdateVisibleNodes filters them.
                newVisibleNodes.Add(activeNode);
            }
        }

        /// <summary>
        /// 更新可见节点列表
        /// </summary>
        private void UpdateVisibleNodes(List<SogActiveNode> newVisibleNodes)
        {
            // 标记不再可见的节点
            foreach (var kvp in _activeNodes)
            {
                // An active node not selected this time loses visibility and its chunk, so
                // selecting it again later requests the data again.
                if (!newVisibleNodes.Contains(kvp.Value))
                {
                    kvp.Value.IsVisible = false;
                    // 释放 Chunk（允许后续重新加载）
                    if (kvp.Value.Chunk != null)
                    {
                        _chunkLoader.ReleaseChunk(kvp.Value.Chunk);
                        kvp.Value.Chunk = null;
                    }
                }
            }

            int wasVisible = _visibleNodes.Count;
            _visibleNodes.Clear();
            // Only loaded chunks become visible now. Pending ones are added by OnChunkLoaded when
            // they finish.
            _visibleNodes.AddRange(newVisibleNodes.Where(n => n.Chunk?.IsLoaded == true));

            // Fires when the list is or was non-empty, so a change to empty is reported once and
            // repeated empty selections are not.
            if (_visibleNodes.Count > 0 || wasVisible > 0)
            {
                OnVisibleNodesChanged?.Invoke(_visibleNodes);
            }
        }

        /// <summary>
        /// Chunk 加载完成回调
        /// </summary>
        private void OnChunkLoaded(SogChunk chunk)
        {
            // 解压 ZIP 数据
            if (chunk.Data != null && chunk.Data.Length > 0)
            {
                // ZIP bytes are unpacked once here and stored on the chunk for later decoding. A
                // null or empty buffer leaves ExtractedData untouched.
                chunk.ExtractedData = SogDataExtractor.ExtractFromZip(chunk.Data);
            }

            // 查找对应的节点并触发事件
            foreach (var kvp in _activeNodes)
            {
                // Only the first visible active node holding this exact chunk is notified. A chunk
                // whose node has left view triggers nothing.
                if (kvp.Value.Chunk == chunk && kvp.Value.IsVisible)
                {
                    OnNodeLoaded?.Invoke(kvp.Value);

                    // 如果之前不可见，现在可以显示了
                    if (!_visibleNodes.Contains(kvp.Value))
                    {
                        _visibleNodes.Add(kvp.Value);
                        OnVisibleNodesChanged?.Invoke(_visibleNodes);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// 检查节点是否在视锥内
        /// </summary>
        private bool IsNodeVisible(Bounds bounds)
        {
            // Without a camera, every node passes culling.
            if (_targetCamera == null)
                return true;

            // The planes are recomputed for every node tested, from the camera's current state.
            var frustumPlanes = GeometryUtility.CalculateFrustumPlanes(_targetCamera);
            return GeometryUtility.TestPlanesAABB(frustumPlanes, bounds);
        }

        /// <summary>
        /// 计算节点到相机的距离
        /// </summary>
        private float DistanceToCamera(Bounds bounds)
        {
            // Without a camera, every distance is 0, which CalculateLodLevel maps to level 0 when
            // the first threshold is positive.
            if (_targetCamera == null)
                return 0f;

            return Vector3.Distance(_targetCamera.transform.position, bounds.center);
        }

        /// <summary>
        /// 根据距离计算 LOD 级别
        /// </summary>
        private int CalculateLodLevel(float distance)
        {
            // Returns the index of the first threshold the distance is below, so the thresholds
            // must ascend. With {10, 30, 60}: 5 gives 0, 45 gives 2, and 60 or more gives 3. An
            // empty array always gives 0.
            for (var i = 0; i < _config.lodDistances.Length; i++)
            {
                if (distance < _config.lodDistances[i])
                    return i;
            }
            return _config.lodDistances.Length; // 最低精度
        }

        /// <summary>
        /// 获取当前所有可见节点的总 Splat 数量
        /// </summary>
        public int GetTotalVisibleSplatCount()
        {
            return _visibleNodes.Sum(n =>
            {
                // Counts come from the metadata entry for each node's current level, not from
                // decoded data. A missing entry counts as 0.
                var lod = n.Node.lods?.GetLod(n.LodLevel);
                return lod?.count ?? 0;
            });
        }

        /// <summary>
        /// 预加载某个区域的所有 LOD（适用于小场景）
        /// </summary>
        public void PreloadAroundPosition(Vector3 position, float radius)
        {
            if (_metaData?.tree == null)
                return;

            PreloadNodeRecursive(_metaData.tree, position, radius);
        }

        /// <summary>
        /// Requests every level present for each node whose bounding sphere reaches the sphere
        /// around position, then recurses. A node that fails the test prunes its whole subtree.
        /// </summary>
        private void PreloadNodeRecursive(SogOctreeNode node, Vector3 position, float radius)
        {
            if (node?.bound == null)
                return;

            var bounds = node.bound.ToBounds();
            // The node's radius is its half-diagonal. With radius 10 and extents (3, 4, 0), whose
            // magnitude is 5, a center 14 away passes because 14 is not above 15.
            var distance = Vector3.Distance(position, bounds.center);

            // 检查节点是否在半径内
            if (distance > radius + bounds.extents.magnitude)
                return;

            // 预加载每个 LOD 级别
            for (var lod = 0; lod < 4; lod++)
            {
                // Levels 0 to 3 are all requested, matching the four entries GetLod can return.
                var lodEntry = node.lods?.GetLod(lod);
                if (lodEntry != null)
                {
                    var filename = _metaData.filenames[lodEntry.file];
                    _chunkLoader.PreloadChunk(filename, lodEntry.file);
                }
            }

            // 递归子节点
            if (node.children != null)
            {
                foreach (var child in node.children)
                {
                    PreloadNodeRecursive(child, position, radius);
                }
            }
        }

        /// <summary>
        /// 释放所有资源
        /// </summary>
        public void Dispose()
        {
            // Dropping the loader makes IsInitialized false, so later Update calls return at once
            // until Initialize runs again.
            _chunkLoader?.Dispose();
            _chunkLoader = null;
            _activeNodes.Clear();
            _visibleNodes.Clear();
            _nodesToProcess.Clear();
        }
    }
}
