// Stand-in for UnityEngine.Graphics (UnityEngine): Blit scales pixels on the CPU (bilinear); DrawProcedural is only counted.
using System;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public static class Graphics
    {
        public static int DrawProceduralCount;

        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1) => DrawProceduralCount++;

        /// <summary>
        /// The material is ignored in this stub and every call only scales pixels, unlike Unity,
        /// where Blit draws through the material's shader when one is given.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat = null)
        {
            if (source == null || dest == null || source.width == 0 || source.height == 0) return;
            dest.Create();
            int sw = source.width, sh = source.height;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = Math.Clamp((x + 0.5f) * sw / dest.width - 0.5f, 0, sw - 1), v = Math.Clamp((y + 0.5f) * sh / dest.height - 0.5f, 0, sh - 1);
                    int x0 = (int)u, y0 = (int)v, x1 = Math.Min(x0 + 1, sw - 1), y1 = Math.Min(y0 + 1, sh - 1);
                    float fx = u - x0, fy = v - y0;
                    Color32 a = source.px[y0 * sw + x0], b = source.px[y0 * sw + x1], c = source.px[y1 * sw + x0], d = source.px[y1 * sw + x1];
                    byte L(byte p, byte q, byte r, byte s) => (byte)Math.Round((p * (1 - fx) + q * fx) * (1 - fy) + (r * (1 - fx) + s * fx) * fy);
                    dest.px[y * dest.width + x] = new Color32(L(a.r, b.r, c.r, d.r), L(a.g, b.g, c.g, d.g), L(a.b, b.b, c.b, d.b), L(a.a, b.a, c.a, d.a));
                }
        }
    }
}
