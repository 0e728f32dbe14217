// Builds the scene that the Unity player would load: objects named as the scripts look them up, with the inspector's references.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Creates each object under the name that scripts look up with GameObject.Find, so renaming one
/// here breaks the script that finds it. Order matters too: later builders find objects that
/// earlier ones made, such as TabContent, ScanList, Splat and Main Camera.
/// </summary>
public static class SceneBuilder
{
    public static void Build(string[] args)
    {
        UseStubPrograms();
        var modules = new List<WindowsContentManager.ModuleData>();
        string ply = null, lodMeta = null;
        for (int i = 0; i < args.Length; i++)
        {
            // --module takes two values, link then folder name, while --ply and --lod-meta take
            // one each; a flag at the end with its value missing throws IndexOutOfRangeException,
            // and unknown arguments are skipped.
            if (args[i] == "--module") { modules.Add(new WindowsContentManager.ModuleData { link = args[i + 1], folderName = args[i + 2] }); i += 2; }
            else if (args[i] == "--ply") ply = args[++i];
            else if (args[i] == "--lod-meta") lodMeta = args[++i];
        }
        BuildCamera();
        BuildTabs();
        // Runs after BuildTabs because it looks up TabContent by name.
        BuildFolderPicker();
        BuildScanList();
        BuildProject();
        BuildSetup(modules);
        BuildLoader();
        BuildStats();
        BuildVR();
        BuildSplat(ply);
        BuildExport();
        BuildTools();
        if (lodMeta != null) BuildStreaming(lodMeta);
    }

    // Puts stubs/bin first on PATH, for the programs that the scripts start.
    static void UseStubPrograms()
    {
        // Walks up from the program's base directory and stops at the first ancestor holding
        // stubs/bin; if no ancestor has one, PATH is left unchanged.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string bin = Path.Combine(dir.FullName, "stubs", "bin");
            if (!Directory.Exists(bin)) continue;
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The prefix check keeps a second call in the same process from adding the folder
            // again.
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            return;
        }
    }

    static GameObject Make(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        // With worldPositionStays false, the child keeps its local position, rotation and scale as
        // made instead of being moved to hold its world pose.
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    static T Text<T>(string name, Transform parent, string text = "") where T : TMP_Text
    {
        var t = Make(name, parent).AddComponent<T>();
        t.text = text;
        return t;
    }

    // What the inspector sets on a private [SerializeField] field.
    static void Inspect(object target, string field, object value)
    {
        // The field is looked up on the target's runtime type, public or not, but private fields
        // declared on base classes are not found; a wrong name makes GetField return null, and
        // SetValue then throws.
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(target, value);
    }

    static void BuildCamera()
    {
        var cam = Make("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<PointCloudOrbit>();
        cam.transform.position = new Vector3(0, 1, -10);
    }

    static void BuildTabs()
    {
        var tabs = Make("Tabs");
        var content = Make("TabContent");
        // Each tab gets a button and a matching Tab<i>Content child, so GetChild(1) below is
        // Tab1Content, which holds the settings sliders.
        for (int i = 0; i < 6; i++)
        {
            Make("Tab" + i, tabs.transform).AddComponent<Button>();
            Make("Tab" + i + "Content", content.transform);
        }
        Make("Stroke", tabs.transform);
        Make("Stroke", content.transform);
        var behaviour = content.AddComponent<TabsBehaviour>();
        var settings = content.transform.GetChild(1);
        behaviour.pointsSize = Make("PointsSize", settings).AddComponent<Michsky.MUIP.SliderManager>();
        behaviour.panSpeed = Make("PanSpeed", settings).AddComponent<Michsky.MUIP.SliderManager>();
        behaviour.OrbitSpeed = Make("OrbitSpeed", settings).AddComponent<Michsky.MUIP.SliderManager>();
        behaviour.camerasSlider = Make("CamerasSlider", settings).AddComponent<Michsky.MUIP.SliderManager>();
        // Orbit and pan speeds start at 1, so PointCloudOrbit turns by the raw mouse delta in
        // degrees and pans by the raw axis value.
        behaviour.camerasSlider.mainSlider.value = 0.5f;
        behaviour.OrbitSpeed.mainSlider.value = behaviour.panSpeed.mainSlider.value = 1f;
        behaviour.camerasSlider.gameObject.AddComponent<SizeCamera>();
        Make("MaskOptions").transform.localScale = Vector3.zero;
    }

    static void BuildScanList()
    {
        // The scan list is a root text object; QuestWatcherUI finds its TextMeshProUGUI through
        // GetComponent<TMP_Text>.
        var list = Text<TextMeshProUGUI>("ScanList", null).gameObject.AddComponent<QuestWatcherUI>();
        list.loadingBar = Make("LoadingBar", list.transform).AddComponent<Michsky.MUIP.ProgressBar>();
    }

    static void BuildProject()
    {
        Make("Project").AddComponent<ProjectManager>();
    }

    static void BuildSetup(List<WindowsContentManager.ModuleData> modules)
    {
        var setup = Make("Setup").AddComponent<WindowsContentManager>();
        setup.statusText = Text<TextMeshProUGUI>("SetupStatus", setup.transform);
        setup.progressBar = Make("SetupProgress", setup.transform).AddComponent<Michsky.MUIP.ProgressBar>();
        setup.modules = modules;
        // ScanList must already exist, which is why BuildScanList runs before BuildSetup.
        setup.scanlist = GameObject.Find("ScanList").GetComponent<QuestWatcherUI>();
        Make("InstallLocation", setup.transform).AddComponent<TMP_InputField>();
    }

    // The prefabs sit under an inactive holder, as assets would: their clones come out active.
    static void BuildLoader()
    {
        var loader = Make("Loader").AddComponent<ColmapLoader>();
        loader.scrollContent = Make("TimelineContent", Make("TimelineScroll").transform).AddComponent<RectTransform>();
        var prefabs = Make("LoaderPrefabs");
        prefabs.SetActive(false);
        loader.rawImagePrefab = Make("Thumbnail", prefabs.transform).AddComponent<RawImage>();
        loader.rawImagePrefab.gameObject.AddComponent<CameraThumbnail>();
        Make("StrokeFrame", loader.rawImagePrefab.transform).AddComponent<RectTransform>();
        loader.cameraPrefab = Make("CameraFrustum", prefabs.transform);
        // The material carries the shader name given here.
        loader.pointCloudMaterial = new Material(Shader.Find("Custom/PointCloud"));
        loader.showDatasetSample = Make("PreviewImage", Make("PreviewPanel").transform).AddComponent<RectTransform>();
        loader.showDatasetSample.gameObject.AddComponent<RawImage>();
    }

    static void BuildStats()
    {
        Text<TextMeshProUGUI>("Stats", null).gameObject.AddComponent<StatsBehaviour>();
    }

    static void BuildVR()
    {
        var rig = Make("[BuildingBlock] Camera Rig");
        // The camera rig starts inactive and is handed to VRBehaviour as its headset.
        rig.SetActive(false);
        var toggle = Make("VRButton").AddComponent<VRBehaviour>();
        toggle.gameObject.AddComponent<Michsky.MUIP.ButtonManager>();
        toggle.headset = rig;
        toggle.vrOn = new Sprite { name = "VR on" };
        toggle.vrOff = new Sprite { name = "VR off" };
        Make("VRUpDown").AddComponent<VRUpDown>();
    }

    static void BuildSplat(string ply)
    {
        var splat = Make("Splat");
        var renderer = splat.AddComponent<Gsplat.GsplatRenderer>();
        var bridge = splat.AddComponent<GsplatUIBridge>();
        var label = Text<TextMeshProUGUI>("SplatCount", splat.transform);
        bridge.gsplatRenderer = renderer;
        bridge.onSplatCountChanged = new UnityEngine.Events.UnityEvent<string>();
        // Each splat count string the bridge raises is written into the SplatCount label.
        bridge.onSplatCountChanged.AddListener(s => label.text = s);
        splat.AddComponent<Obnelin.ObnelinExportTool>().sourceRenderer = renderer;
        // The export tool, the visualizer and the bridge all point at the same renderer.
        splat.AddComponent<Obnelin.ObnelinVisualizer>().targetRenderer = renderer;
        // Without --ply the splat objects exist but hold no data, so GsplatRenderer.Valid stays
        // false and nothing is drawn.
        if (ply == null) return;
        var data = RuntimePlyLoader.LoadPly(ply);
        if (data != null) renderer.ApplyRuntimeData(data);
        else Debug.LogError("Could not load PLY " + ply);
    }

    static void BuildFolderPicker()
    {
        var content = GameObject.Find("TabContent");
        // Both components go on TabContent, and the picker's automatic field points to the
        // AutomaticProcessing beside it.
        content.AddComponent<WindowsFolderPicker>().automatic = content.AddComponent<AutomaticProcessing>();
    }

    static void BuildExport()
    {
        var splat = GameObject.Find("Splat");
        // The LOD exporter reads from the renderer that BuildSplat made; Splat is found by name,
        // so this must run after BuildSplat.
        splat.AddComponent<Obnelin.SogMultiLodExporter>().sourceRenderer = splat.GetComponent<Gsplat.GsplatRenderer>();
        splat.AddComponent<RuntimeRadConverter>();
    }

    static void BuildTools()
    {
        Make("ColmapTxtToBin").AddComponent<ColmapTxtToBin>();
        Make("ColmapSORFilter").AddComponent<ColmapSORFilter>();
        Make("ColmapSubsetExtractorRenumber").AddComponent<ColmapSubsetExtractorRenumber>();
        Make("ColmapAlignerRobust").AddComponent<ColmapAlignerRobust>();
        Make("DynamicBoxDrawer").AddComponent<DynamicBoxDrawer>();
        var version = Text<TextMeshProUGUI>("DisplayVersion", null);
        version.gameObject.AddComponent<DisplayVersion>();
        // The version text reaches CopyToClipboard through its textToCopy field, set by reflection
        // as the inspector would set it.
        Inspect(Make("CopyToClipboard").AddComponent<CopyToClipboard>(), "textToCopy", version);
    }

    static void BuildStreaming(string lodMeta)
    {
        // Built only when --lod-meta is given; the value goes to MetaDataUrl as given, and the
        // target camera is the one named Main Camera.
        var demo = Make("Streaming").AddComponent<Gsplat.Streaming.SogStreamingDemo>();
        demo.MetaDataUrl = lodMeta;
        demo.TargetCamera = GameObject.Find("Main Camera").GetComponent<Camera>();
    }
}
