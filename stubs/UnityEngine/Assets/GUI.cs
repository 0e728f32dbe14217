// Stand-in for UnityEngine.GUILayout / GUIStyle / GUIUtility (UnityEngine): keeps the texts an OnGUI pass would show; Button is true when the host clicked it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyle
    {
        /// <summary>
        /// The name is ignored here and a blank style is returned, unlike Unity, which looks the
        /// style up by name in the current skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle();
    }

    public static class GUILayout
    {
        public static List<string> Shown = new List<string>();
        internal static string PendingGuiClick;
        internal static void BeginPass() => Shown.Clear();
        internal static void Reset() { Shown.Clear(); PendingGuiClick = null; GUIUtility.systemCopyBuffer = ""; RenderTexture.active = null; Graphics.DrawProceduralCount = 0; }

        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => Shown.Add(text);
        public static void EndArea() { }
        public static void Space(float pixels) { }
        public static void Label(string text) => Shown.Add(text);
        public static bool Button(string text)
        {
            Shown.Add(text);
            if (PendingGuiClick != text) return false;
            PendingGuiClick = null;
            return true;
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer = "";
    }
}
