// Stand-in for Unity's Resources (UnityEngine): UnloadUnusedAssets completes at once.
namespace UnityEngine
{
    public class Resources
    {
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}
