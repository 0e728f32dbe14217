/*
 * Builds a streaming splat setup at runtime. Start creates a SogStreamableAsset, attaches a
 * StreamableGsplatRenderer that is given the asset, and places this object. It then initializes
 * the renderer and starts the load. After loading, the renderer's LodDistances are copied into the
 * asset's config. Each frame the debug flag is pushed to the renderer and the visible splat count
 * is logged, and OnGUI shows status with a Reload button.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace Gsplat.Streaming
{
    /// <summary>
    /// 使用示例
    /// </summary>
    public class SogStreamingDemo : MonoBehaviour
    {
        [Header("Asset URL")]
        [Tooltip("URL to lod-meta.json")]
        public string MetaDataUrl = "https://code.playcanvas.com/examples_data/example_skatepark_02/lod-meta.json";

        [Header("Configuration")]
        public SogStreamingPreset Preset = SogStreamingPreset.Desktop;

        [Header("Transform")]
        [Tooltip("Initial position")]
        public Vector3 InitialPosition = new Vector3(32f, 2f, 2f);

        [Tooltip("Initial rotation (Euler angles)")]
        public Vector3 InitialRotation = new Vector3(-90, 0, 0);

        [Tooltip("Scale")]
        public Vector3 Scale = Vector3.one;

        [Header("Camera")]
        [Tooltip("Target camera (defaults to main camera)")]
        public Camera TargetCamera;

        [Tooltip("Enable debug visualization")]
        public bool DebugVisualization;

        private StreamableGsplatRenderer _renderer;
        private SogStreamableAsset _asset;

        private void Start()
        {
            // Setup camera
            if (TargetCamera == null)
                TargetCamera = Camera.main;

            // Create asset
            _asset = ScriptableObject.CreateInstance<SogStreamableAsset>();
            _asset.MetaDataUrl = MetaDataUrl;
            _asset.Preset = Preset;
            _asset.TargetCamera = TargetCamera;
            // Loading is started explicitly at the end of Start, after the renderer is set up,
            // rather than from the asset's OnEnable.
            _asset.AutoLoad = false;

            // Create renderer
            _renderer = gameObject.AddComponent<StreamableGsplatRenderer>();
            _renderer.StreamableAsset = _asset;
            _renderer.DebugLod = DebugVisualization;

            // Setup transform
            transform.localPosition = InitialPosition;
            transform.localEulerAngles = InitialRotation;
            transform.localScale = Scale;

            // Subscribe to events
            _asset.OnLoaded += OnAssetLoaded;
            _asset.OnLoadFailed += OnAssetLoadFailed;

            // Start loading
            Debug.Log($"[SogStreamingDemo] Loading from: {MetaDataUrl}");
            _renderer.Initialize();
            _asset.Load();
        }

        private void OnDestroy()
        {
            if (_asset != null)
            {
                _asset.OnLoaded -= OnAssetLoaded;
                _asset.OnLoadFailed -= OnAssetLoadFailed;
            }
        }

        private void OnAssetLoaded()
        {
            Debug.Log("[SogStreamingDemo] Asset loaded successfully!");

            // Optionally customize LOD settings at runtime
            if (_renderer.LodDistances != null && _renderer.LodDistances.Length > 0)
            {
                // This runs only after the manager and its config exist, which SetLodDistances
                // needs; before that the call would do nothing.
                _asset.SetLodDistances(_renderer.LodDistances);
            }
        }

        private void OnAssetLoadFailed(string error)
        {
            Debug.LogError($"[SogStreamingDemo] Failed to load asset: {error}");
        }

        private void Update()
        {
            // Toggle debug visualization
            if (_renderer != null)
            {
                _renderer.DebugLod = DebugVisualization;
            }

            // Show stats
            if (_asset != null && _asset.IsLoaded)
            {
                // Logs on every frame while any splat is visible.
                var visibleCount = _asset.GetVisibleSplatCount();
                if (visibleCount > 0)
                {
                    Debug.Log($"[SogStreamingDemo] Visible splats: {visibleCount:N0}");
                }
            }
        }

        /// <summary>
        /// 公开方法：从 URL 加载
        /// </summary>
        public void LoadUrl(string url)
        {
            MetaDataUrl = url;
            if (_renderer != null)
            {
                // Loading by URL goes through the renderer, and _asset keeps the URL it was given
                // in Start.
                _renderer.LoadFromUrl(url, Preset);
            }
        }

        /// <summary>
        /// 公开方法：切换预设
        /// </summary>
        public void SetPreset(SogStreamingPreset preset)
        {
            Preset = preset;
            if (_asset != null)
            {
                // Unload comes first because Load returns at once while IsLoaded is set. GetConfig
                // reads the new preset during the reload, but a CustomConfig on the asset would
                // still override it.
                _asset.Unload();
                _asset.Preset = preset;
                _asset.Load();
            }
        }

        private void OnGUI()
        {
            if (_asset == null)
                return;

            GUILayout.BeginArea(new Rect(10, 10, 300, 200), "SOG Streaming Demo", "box");

            // Loaded takes priority over Loading when both flags are checked.
            GUILayout.Label($"Status: {(_asset.IsLoaded ? "Loaded" : _asset.IsLoading ? "Loading..." : "Not Loaded")}");

            if (_asset.IsLoaded)
            {
                GUILayout.Label($"Visible Splats: {_asset.GetVisibleSplatCount():N0}");

                var visibleNodes = _asset.LodManager?.VisibleNodes;
                if (visibleNodes != null)
                {
                    GUILayout.Label($"Active Nodes: {visibleNodes.Count}");
                }
            }

            GUILayout.Space(10);

            if (GUILayout.Button("Reload"))
            {
                // Unload clears both flags, so the Load that follows passes its guard and fetches
                // the metadata again.
                _asset.Unload();
                _asset.Load();
            }

            GUILayout.EndArea();
        }
    }
}
