// Stand-in for Unity's Application and RuntimePlatform (UnityEngine): paths, version, platform flags.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }

    public class Application
    {
        public static string companyName => "DefaultCompany";
        public static string productName => EngineHost.ProductName;
        public static string persistentDataPath => EngineHost.PersistentDataPath;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string version => EngineHost.Version;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => PlayerPrefs.Save();
        public static void Quit(int exitCode) => Quit();
    }
}
