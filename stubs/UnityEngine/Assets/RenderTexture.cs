// Stand-in for UnityEngine.RenderTexture (UnityEngine): a pixel buffer on the CPU that Graphics.Blit fills and Texture2D.ReadPixels reads.
namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RFloat = 14, RHalf = 15, R8 = 16, DefaultHDR = 9 }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { Size(width, height); }
        /// <summary>
        /// A new texture is always made here, unlike Unity, which may hand back a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
        public bool Create() { if (px.Length != width * height) Size(width, height); return true; }
        public void Release() => px = new Color32[0];
    }
}
