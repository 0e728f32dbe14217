/*
 * A ScriptableObject that turns a lod-meta.json location into a running SogLodManager and hands
 * decoded splat data to a renderer. Load or LoadFromFile fetches the metadata, builds the manager
 * with a config from CustomConfig or the chosen preset, points it at a camera and forwards its
 * visible-node event. IsLoading and IsLoaded keep a second load from starting while one is running
 * or done. The owner must call Update each frame to drive the manager, then call
 * GetActiveSplatData to decode the visible chunks. Unload, also run from OnDisable, drops the
 * manager and clears both flags so loading can start again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Gsplat.Streaming
{
    /// <summary>
    /// 可流式传输的 SOG 资源
    /// 管理元数据加载与 LOD 管理器，并提供当前可见的 Splat 数据用于渲染
    /// </summary>
    public class SogStreamableAsset : ScriptableObject
    {
        [Tooltip("Streaming configuration preset")]
        public SogStreamingPreset Preset = SogStreamingPreset.Desktop;

        [Header("Streaming Configuration")]
        [Tooltip("URL or local path to lod-meta.json")]
        public string MetaDataUrl;

        [Tooltip("Custom streaming configuration (overrides preset when set)")]
        public SogStreamingConfig CustomConfig;

        [Tooltip("Target camera (defaults to main camera)")]
        public Camera TargetCamera;

        [Header("Runtime Data")]
        [Tooltip("Whether to auto-load on enable")]
        public bool AutoLoad = true;

        [HideInInspector]
        public bool IsLoaded;

        [HideInInspector]
        public bool IsLoading;

        [HideInInspector]
        public SogLodMetaData MetaData;

        [HideInInspector]
        public SogLodManager LodManager;

        /// <summary>
        /// The config the manager was built with; the Set methods below change this same object.
        /// </summary>
        private SogStreamingConfig _effectiveConfig;
        /// <summary>
        /// Reused by every GetActiveSplatData call, so a list returned earlier changes on the next
        /// call.
        /// </summary>
        private readonly List<SogSplatData> _activeSplatData = new();

        /// <summary>
        /// 加载完成事件
        /// </summary>
        public event Action OnLoaded;

        /// <summary>
        /// 加载失败事件
        /// </summary>
        public event Action<string> OnLoadFailed;

        /// <summary>
        /// 当可见节点发生变化时触发
        /// </summary>
        public event Action OnVisibleNodesChanged;

        /// <summary>
        /// 获取当前使用的流式传输配置
        /// </summary>
        public SogStreamingConfig GetConfig()
        {
            // A custom config wins over the preset, and unknown preset values fall back to
            // Desktop.
            if (CustomConfig != null)
                return CustomConfig;

            return Preset switch
            {
                SogStreamingPreset.DesktopMax => SogLodPresets.DesktopMax,
                SogStreamingPreset.Desktop => SogLodPresets.Desktop,
                SogStreamingPreset.MobileMax => SogLodPresets.MobileMax,
                SogStreamingPreset.Mobile => SogLodPresets.Mobile,
                _ => SogLodPresets.Desktop
            };
        }

        /// <summary>
        /// 开始异步加载元数据
        /// </summary>
        public async void Load()
        {
            if (IsLoading || IsLoaded)
                return;

            IsLoading = true;

            try
            {
                // 确保 URL 格式正确（指向 lod-meta.json）
                var baseUrl = MetaDataUrl;
                // Derives the folder URL handed to the manager. "data/scene/lod-meta.json" gives
                // "data/scene/", and "data/scene" gives "data/scene/" with lod-meta.json appended
                // for the fetch. A bare "lod-meta.json" with no slash gives an empty base, since
                // LastIndexOf returns -1.
                if (baseUrl.EndsWith("lod-meta.json"))
                {
                    baseUrl = baseUrl.Substring(0, baseUrl.LastIndexOf('/') + 1);
                }
                else if (!baseUrl.EndsWith("/"))
                {
                    baseUrl += "/";
                }

                // 异步加载元数据
                MetaData = await SogMetaJsonParser.LoadFromUrlAsync(MetaDataUrl.EndsWith("lod-meta.json") ? MetaDataUrl : baseUrl + "lod-meta.json");
                if (!IsLoading) { MetaData = null; return; } // unloaded while awaiting

                if (MetaData == null)
                {
                    OnLoadFailed?.Invoke("Failed to load metadata");
                    IsLoading = false;
                    return;
                }

                // 获取配置
                _effectiveConfig = GetConfig();

                // 初始化 LOD 管理器
                LodManager = new SogLodManager(_effectiveConfig);
                LodManager.Initialize(MetaData, baseUrl);

                // 设置相机
                if (TargetCamera == null)
                    TargetCamera = Camera.main;
                // Camera.main is taken once at load time. A camera assigned later needs a reload
                // or a direct SetTargetCamera call on the manager.
                LodManager.SetTargetCamera(TargetCamera);

                // 订阅事件
                LodManager.OnVisibleNodesChanged += OnLodManagerNodesChanged;
                LodManager.OnNodeLoaded += OnLodManagerNodeLoaded;

                // The flags are set before OnLoaded is raised, so handlers see the asset as loaded
                // and can already call the Set methods.
                IsLoaded = true;
                IsLoading = false;
                OnLoaded?.Invoke();

                Debug.Log($"[SogStreamableAsset] Loaded with {MetaData.filenames.Count} files, {MetaData.lodLevels} LOD levels");
            }
            catch (Exception ex)
            {
                // Load is async void, so exceptions are handled here; one that escaped would not
                // reach any caller.
                Debug.LogError($"[SogStreamableAsset] Load failed: {ex.Message}");
                OnLoadFailed?.Invoke(ex.Message);
                IsLoading = false;
            }
        }

        /// <summary>
        /// 从本地文件加载
        /// </summary>
        public async void LoadFromFile(string filePath)
        {
            if (IsLoading || IsLoaded)
                return;

            IsLoading = true;

            try
            {
                MetaData = await SogMetaJsonParser.LoadFromFileAsync(filePath);
                if (!IsLoading) { MetaData = null; return; } // unloaded while awaiting

                if (MetaData == null)
                {
                    OnLoadFailed?.Invoke("Failed to load metadata from file");
                    IsLoading = false;
                    return;
                }

                // The directory of the metadata file serves as the base path for chunk files.
                var baseDir = Path.GetDirectoryName(filePath);

                // 获取配置
                _effectiveConfig = GetConfig();

                LodManager = new SogLodManager(_effectiveConfig);
                LodManager.Initialize(MetaData, baseDir);

                if (TargetCamera == null)
                    TargetCamera = Camera.main;
                LodManager.SetTargetCamera(TargetCamera);

                LodManager.OnVisibleNodesChanged += OnLodManagerNodesChanged;
                LodManager.OnNodeLoaded += OnLodManagerNodeLoaded;

                IsLoaded = true;
                IsLoading = false;
                OnLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SogStreamableAsset] Load failed: {ex.Message}");
                OnLoadFailed?.Invoke(ex.Message);
                IsLoading = false;
            }
        }

        /// <summary>
        /// 每帧更新
        /// </summary>
        public void Update()
        {
            // Unity sends no per-frame Update to a ScriptableObject, so the owner has to call
            // this.
            LodManager?.Update();
        }

        /// <summary>
        /// 获取当前活动的 Splat 数据（用于渲染）
        /// </summary>
        public IReadOnlyList<SogSplatData> GetActiveSplatData()
        {
            _activeSplatData.Clear();

            if (LodManager?.VisibleNodes == null)
                return _activeSplatData;

            foreach (var node in LodManager.VisibleNodes)
            {
                if (node.Chunk?.ExtractedData != null)
                {
                    // Chunk data is decoded again on every call, once per visible node, even if it
                    // was decoded before.
                    var data = SogDataExtractor.DecodeToSplatData(node.Chunk.ExtractedData);
                    if (data != null)
                    {
                        _activeSplatData.Add(data);
                    }
                }
            }

            return _activeSplatData;
        }

        /// <summary>
        /// 获取当前总 Splat 数量
        /// </summary>
        public int GetVisibleSplatCount()
        {
            return LodManager?.GetTotalVisibleSplatCount() ?? 0;
        }

        /// <summary>
        /// 预加载某个区域
        /// </summary>
        public void PreloadAround(Vector3 position, float radius)
        {
            LodManager?.PreloadAroundPosition(position, radius);
        }

        /// <summary>
        /// 设置 LOD 距离阈值
        /// </summary>
        public void SetLodDistances(float[] distances)
        {
            if (_effectiveConfig != null && distances != null && distances.Length > 0)
            {
                // The manager holds this same config object, so new distances apply at its next
                // LOD selection. Null or empty arrays are ignored.
                _effectiveConfig.lodDistances = distances;
            }
        }

        /// <summary>
        /// 设置 LOD 范围
        /// </summary>
        public void SetLodRange(int min, int max)
        {
            if (_effectiveConfig != null)
            {
                // The manager's clamp reads these values on its next selection. With no loaded
                // config, this does nothing.
                _effectiveConfig.lodRangeMin = min;
                _effectiveConfig.lodRangeMax = max;
            }
        }

        private void OnLodManagerNodesChanged(List<SogActiveNode> nodes)
        {
            OnVisibleNodesChanged?.Invoke();
        }

        private void OnLodManagerNodeLoaded(SogActiveNode node)
        {
        }

        private void OnEnable()
        {
            // Auto-loading needs a URL and no load in progress or done.
            if (AutoLoad && !IsLoaded && !IsLoading && !string.IsNullOrEmpty(MetaDataUrl))
            {
                Load();
            }
        }

        private void OnDisable()
        {
            Unload();
        }

        /// <summary>
        /// 卸载资源
        /// </summary>
        public void Unload()
        {
            // Clearing IsLoading also makes a Load still awaiting metadata discard it, unless a
            // new Load has set the flag again first.
            LodManager?.Dispose();
            LodManager = null;
            MetaData = null;
            _activeSplatData.Clear();
            IsLoaded = false;
            IsLoading = false;
        }
    }
}
