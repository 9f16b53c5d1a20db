// Stand-in for Unity's UnityEngine.Time: the frame clock as plain values, which the host sets
// each frame (Unity sets them itself; here the setters are public for that).
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }
}
