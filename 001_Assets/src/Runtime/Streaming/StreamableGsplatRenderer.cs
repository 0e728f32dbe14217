/*
 * Draws a streamed SOG asset as one GPU renderer per visible node. When the asset raises
 * OnVisibleNodesChanged, a dictionary keyed by active node is rebuilt: newly visible nodes with
 * loaded chunks are decoded through SogDataExtractor into their own GsplatRendererImpl, and
 * entries whose node left or whose chunk changed are disposed. Each Update ticks the asset, pushes
 * the inspector LOD distances, uploads pending data (batched or whole), sums the drawable splats
 * into SplatCount for the shared sorter, and issues one draw per node. Cleanup undoes Initialize's
 * subscriptions and must run before StreamableAsset is swapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Gsplat.Streaming
{
    /// <summary>
    /// Because of this attribute, OnEnable and Update also run in edit mode, so assets load and
    /// draw without entering Play mode.
    /// </summary>
    [ExecuteAlways]
    public class StreamableGsplatRenderer : MonoBehaviour, IGsplat
    {
        [Header("Asset")]
        [Tooltip("Streamable SOG asset to render")]
        public SogStreamableAsset StreamableAsset;
        
        [Header("Rendering")]
        [Range(0, 3)] public int SHDegree = 3;
        public bool GammaToLinear = false;
        [Tooltip("Enable async upload to GPU")]
        public bool AsyncUpload = true;
        /// <summary>
        /// This is a per-node, per-frame cap; for example, 250,000 splats upload over three frames
        /// as 100k, 100k and 50k.
        /// </summary>
        [Tooltip("Max splat count to upload per frame")]
        public uint UploadBatchSize = 100000;
        [Tooltip("Render before upload is complete")]
        public bool RenderBeforeUploadComplete = true;

        [Header("LOD")]
        [Tooltip("Distance thresholds for LOD levels")]
        public float[] LodDistances = { 15f, 30f, 80f, 250f, 300f };
        
        [Header("Debug")]
        [Tooltip("Debug visualization")]
        public bool DebugLod = false;

        /// <summary>
        /// Taken from the asset when it reports loaded; while null, UpdateNodeRenderData returns
        /// without doing anything.
        /// </summary>
        private SogLodManager _lodManager;
        /// <summary>
        /// Keyed by node reference; each entry owns its renderer, which must be disposed when the
        /// entry is removed.
        /// </summary>
        private readonly Dictionary<SogActiveNode, NodeRenderData> _nodeRenderData = new Dictionary<SogActiveNode, NodeRenderData>();
        private Camera _targetCamera;
        private bool _isInitialized;
        /// <summary>
        /// Only an asset created here is ever destroyed; an asset assigned in the inspector is left
        /// alone.
        /// </summary>
        private SogStreamableAsset _ownAsset; // the asset LoadFromUrl/LoadFromFile created

        // IGsplat implementation
        public uint SplatCount { get; private set; }
        public ISorterResource SorterResource => null;
        public bool Valid => SplatCount > 0;

        private class NodeRenderData
        {
            public SogActiveNode Node;
            public SogChunk Chunk;
            public GsplatRendererImpl Renderer;
            public SogSplatData SplatData;
            /// <summary>
            /// Count minus this value is how many splats from index 0 are already in GPU buffers
            /// and drawable.
            /// </summary>
            public uint PendingSplatCount;
            public bool NeedsUpload;
        }

        // === Unity Lifecycle ===

        private void OnEnable()
        {
            // Both steps are undone in OnDisable in the same order.
            GsplatSorter.Instance.RegisterGsplat(this);
            Initialize();
        }

        private void OnDisable()
        {
            GsplatSorter.Instance.UnregisterGsplat(this);
            Cleanup();
        }

        private void Update()
        {
            // Initialize leaves this false when no asset is assigned, so nothing runs until it is
            // called again with one.
            if (!_isInitialized) return;

            // Update asset LOD
            StreamableAsset?.Update();
            
            // Apply LOD distances if set in inspector
            if (LodDistances != null && LodDistances.Length > 0)
            {
                // The inspector array is reapplied every frame, so it overrides any distances set
                // on the asset elsewhere.
                StreamableAsset?.SetLodDistances(LodDistances);
            }
            
            // Process pending node uploads
            ProcessNodeUploads();

            // Update render data
            UpdateSplatCount();

            // Render
            RenderNodes();
        }

        // === Initialization ===

        public void Initialize()
        {
            if (StreamableAsset == null)
            {
                Debug.LogWarning("[StreamableGsplatRenderer] No streamable asset assigned");
                return;
            }

            // Subscribe to asset events
            StreamableAsset.OnLoaded += OnAssetLoaded;
            StreamableAsset.OnLoadFailed += OnAssetLoadFailed;
            StreamableAsset.OnVisibleNodesChanged += OnVisibleNodesChanged;

            // Load asset if not loaded
            if (!StreamableAsset.IsLoaded && !StreamableAsset.IsLoading)
            {
                // If the asset is already loaded, its loaded event fired before this subscription,
                // so OnAssetLoaded is called directly to pick up the LOD manager.
                StreamableAsset.Load();
            }
            else if (StreamableAsset.IsLoaded)
            {
                OnAssetLoaded();
            }

            // This is set even while the asset is still loading, so Update keeps ticking it.
            _isInitialized = true;
        }

        /// <summary>
        /// Load a streaming source from URL
        /// </summary>
        public void LoadFromUrl(string url, SogStreamingPreset preset = SogStreamingPreset.Desktop)
        {
            // Must come before StreamableAsset is replaced, so that the handlers are detached from
            // the old asset rather than left on it.
            Cleanup();
            if (_ownAsset != null) Destroy(_ownAsset);
            
            StreamableAsset = _ownAsset = ScriptableObject.CreateInstance<SogStreamableAsset>();
            StreamableAsset.MetaDataUrl = url;
            StreamableAsset.Preset = preset;
            StreamableAsset.AutoLoad = true;
            
            Initialize();
        }

        /// <summary>
        /// Load from local file
        /// </summary>
        public void LoadFromFile(string filePath, SogStreamingPreset preset = SogStreamingPreset.Desktop)
        {
            Cleanup();
            if (_ownAsset != null) Destroy(_ownAsset);
            
            StreamableAsset = _ownAsset = ScriptableObject.CreateInstance<SogStreamableAsset>();
            StreamableAsset.Preset = preset;
            // File loading starts explicitly on the next line, before Initialize checks IsLoaded
            // and IsLoading.
            StreamableAsset.AutoLoad = false;
            StreamableAsset.LoadFromFile(filePath);
            Initialize();
        }

        // === Asset Events ===

        private void OnAssetLoaded()
        {
            _lodManager = StreamableAsset?.LodManager;
            Debug.Log($"[StreamableGsplatRenderer] Asset loaded successfully");
        }

        private void OnAssetLoadFailed(string error)
        {
            Debug.LogError($"[StreamableGsplatRenderer] Asset load failed: {error}");
        }

        private void OnVisibleNodesChanged()
        {
            UpdateNodeRenderData();
        }

        // === Node Management ===

        private void UpdateNodeRenderData()
        {
            var visibleNodes = _lodManager?.VisibleNodes;
            if (visibleNodes == null)
                return;

            // Remove nodes that are no longer visible
            var nodesToRemove = new List<SogActiveNode>();
            foreach (var kvp in _nodeRenderData)
            {
                // An entry also goes when the node now points at a different chunk object, so the
                // add loop below re-decodes it; removals are gathered first because the dictionary
                // cannot change while it is being enumerated.
                if (!visibleNodes.Contains(kvp.Key) || kvp.Value.Chunk != kvp.Key.Chunk)
                {
                    nodesToRemove.Add(kvp.Key);
                }
            }

            foreach (var node in nodesToRemove)
            {
                _nodeRenderData[node].Renderer?.Dispose();
                _nodeRenderData.Remove(node);
            }

            // Add/update visible nodes
            foreach (var node in visibleNodes)
            {
                if (!_nodeRenderData.ContainsKey(node))
                {
                    // A node whose chunk is not loaded yet gets no entry, and it is only
                    // reconsidered the next time the visible set changes.
                    if (node.Chunk?.IsLoaded == true)
                    {
                        // Extract data from chunk
                        var extracted = SogDataExtractor.ExtractFromZip(node.Chunk.Data);
                        var splatData = SogDataExtractor.DecodeToSplatData(extracted);
                        
                        if (splatData != null)
                        {
                            var renderData = new NodeRenderData
                            {
                                Node = node,
                                Chunk = node.Chunk,
                                SplatData = splatData,
                                Renderer = new GsplatRendererImpl((uint)splatData.Count, splatData.SHBands),
                                PendingSplatCount = (uint)splatData.Count,
                                NeedsUpload = true
                            };
                            _nodeRenderData[node] = renderData;
                        }
                    }
                }
            }
        }

        private void ProcessNodeUploads()
        {
            foreach (var kvp in _nodeRenderData)
            {
                var renderData = kvp.Value;
                
                if (renderData.NeedsUpload)
                {
                    // With AsyncUpload off, or with nothing pending (for example a zero-splat
                    // chunk), the whole upload path runs once and clears NeedsUpload.
                    if (AsyncUpload && renderData.PendingSplatCount > 0)
                    {
                        // Upload in batches
                        UploadBatch(renderData);
                    }
                    else if (renderData.NeedsUpload)
                    {
                        // Upload all at once
                        UploadAll(renderData);
                    }
                }
            }
        }

        private void UploadBatch(NodeRenderData renderData)
        {
            var data = renderData.SplatData;
            var renderer = renderData.Renderer;
            
            // The offset is the number of splats already uploaded; with Count 250,000 and 150,000
            // pending, this copies splats 100,000 to 199,999.
            int offset = (int)(data.Count - renderData.PendingSplatCount);
            int count = (int)Math.Min(UploadBatchSize, renderData.PendingSplatCount);
            
            renderData.PendingSplatCount -= (uint)count;

            // Upload position data
            renderer.PositionBuffer.SetData(data.Positions, offset, offset, count);
            renderer.ScaleBuffer.SetData(data.Scales, offset, offset, count);
            renderer.RotationBuffer.SetData(data.Rotations, offset, offset, count);
            renderer.ColorBuffer.SetData(data.Colors, offset, offset, count);

            // Upload SH data if available
            if (data.SHBands > 0 && data.SHs != null)
            {
                // The SH buffer has shStride entries per splat, so the splat range is scaled; with
                // stride 15, offset 100,000 starts at element 1,500,000.
                int shStride = GsplatUtils.SHBandsToCoefficientCount(data.SHBands);
                renderer.SHBuffer.SetData(data.SHs, shStride * offset, shStride * offset, shStride * count);
            }

            if (renderData.PendingSplatCount == 0)
            {
                renderData.NeedsUpload = false;
            }
        }

        private void UploadAll(NodeRenderData renderData)
        {
            var data = renderData.SplatData;
            var renderer = renderData.Renderer;

            renderer.PositionBuffer.SetData(data.Positions);
            renderer.ScaleBuffer.SetData(data.Scales);
            renderer.RotationBuffer.SetData(data.Rotations);
            renderer.ColorBuffer.SetData(data.Colors);

            if (data.SHBands > 0 && data.SHs != null)
            {
                renderer.SHBuffer.SetData(data.SHs);
            }

            renderData.PendingSplatCount = 0;
            renderData.NeedsUpload = false;
        }

        private void UpdateSplatCount()
        {
            uint total = 0;
            foreach (var kvp in _nodeRenderData)
            {
                var renderData = kvp.Value;
                // When RenderBeforeUploadComplete is off, a partly uploaded node adds nothing
                // until its last batch lands.
                if (RenderBeforeUploadComplete || renderData.PendingSplatCount == 0)
                {
                    total += (uint)renderData.SplatData.Count - renderData.PendingSplatCount;
                }
            }
            SplatCount = total;
        }

        private void RenderNodes()
        {
            if (_nodeRenderData.Count == 0)
                return;

            // Find combined bounds
            Bounds? combinedBounds = null;
            foreach (var kvp in _nodeRenderData)
            {
                var nodeBounds = kvp.Value.SplatData.CalculateBounds();
                if (combinedBounds.HasValue)
                {
                    var bounds = combinedBounds.Value;
                    bounds.Encapsulate(nodeBounds);
                    combinedBounds = bounds;
                }
                else
                {
                    combinedBounds = nodeBounds;
                }
            }

            // Render each node
            foreach (var kvp in _nodeRenderData)
            {
                var renderData = kvp.Value;

                // Render this node if ready or uploading is allowed
                if (RenderBeforeUploadComplete || renderData.PendingSplatCount <= 0)
                {
                    uint count = (uint)renderData.SplatData.Count - renderData.PendingSplatCount;
                    if (count > 0)
                    {
                        // Bounds are recomputed from the CPU arrays for every node on every frame.
                        var nodeBounds = renderData.SplatData.CalculateBounds();
                        renderData.Renderer.Render(
                            count,
                            transform,
                            nodeBounds,
                            gameObject.layer,
                            GammaToLinear,
                            SHDegree
                        );
                    }
                }
            }
        }

        // === Cleanup ===

        private void Cleanup()
        {
            // Dispose node renderers
            foreach (var kvp in _nodeRenderData)
            {
                // Releases each node's GPU buffers; the decoded CPU arrays are dropped along with
                // the dictionary entries.
                kvp.Value.Renderer?.Dispose();
            }
            _nodeRenderData.Clear();

            // Unsubscribe from asset events
            if (StreamableAsset != null)
            {
                // Removing a handler that was never added is harmless, so Cleanup can run before
                // Initialize.
                StreamableAsset.OnLoaded -= OnAssetLoaded;
                StreamableAsset.OnLoadFailed -= OnAssetLoadFailed;
                StreamableAsset.OnVisibleNodesChanged -= OnVisibleNodesChanged;
            }

            _lodManager = null;
            _isInitialized = false;
            // This makes Valid false until new uploads land.
            SplatCount = 0;
        }

        private void OnDestroy()
        {
            // Unity calls OnDisable before OnDestroy on an enabled object, so this may repeat
            // Cleanup, which is harmless on the now empty state.
            Cleanup();
            if (_ownAsset != null) Destroy(_ownAsset);
        }

        // === Debug Visualization ===

        private void OnDrawGizmos()
        {
            if (!DebugLod || _lodManager?.VisibleNodes == null)
                return;

            Gizmos.color = Color.green;
            
            foreach (var node in _lodManager.VisibleNodes)
            {
                if (node.Node?.bound != null)
                {
                    // This draws bounds for every visible node, including nodes that have no
                    // render data yet.
                    var bounds = node.Node.bound.ToBounds();
                    Gizmos.DrawWireCube(bounds.center, bounds.size);
                }
            }
        }
    }
}
