// Stand-in for UnityEngine.Gizmos (UnityEngine): editor drawing, a no-op here.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
