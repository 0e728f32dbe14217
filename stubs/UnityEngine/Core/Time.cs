// Stand-in for Unity's Time (UnityEngine): frame clock advanced by EngineHost.Step.
namespace UnityEngine
{
    public class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float realtimeSinceStartup => (float)EngineHost.Clock.Elapsed.TotalSeconds;
    }
}
