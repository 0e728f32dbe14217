// Stand-in for Unity's Application and RuntimePlatform (UnityEngine): paths, version.
namespace UnityEngine
{

    public class Application
    {
        public static string companyName => "DefaultCompany";
        public static string persistentDataPath => EngineHost.PersistentDataPath;
        public static string version => EngineHost.Version;
    }
}
