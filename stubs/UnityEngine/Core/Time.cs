// Stand-in for Unity's Time (UnityEngine): frame clock advanced by EngineHost.Step.
namespace UnityEngine
{
    public class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float maximumDeltaTime { get; } = 1f / 3f;
    }
}
