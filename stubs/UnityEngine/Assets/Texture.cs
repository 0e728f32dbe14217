// Stand-in for UnityEngine.Texture / Texture2D (UnityEngine): Color32 pixels on the CPU, row 0 at the bottom; PNG/JPEG through StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        internal Color32[] px = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        internal void Size(int w, int h) { width = w; height = h; px = new Color32[w * h]; }
        internal static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false) { format = textureFormat; Size(width, height); }

        /// <summary>
        /// Apply does nothing here because pixels live only in px. Unity uploads them to the GPU,
        /// and with makeNoLongerReadable it drops the CPU copy so later reads throw.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int width, int height) { Size(width, height); return true; }

        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, px, px.Length);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = ToColor(px[(y + j) * width + x + i]);
            return r;
        }

        /// <summary>
        /// Every other format is read as four bytes per pixel, and BGRA32 is read in RGBA order.
        /// Unity uses each format's own size and channel order, for example two bytes for RGB565
        /// and sixteen for RGBAFloat.
        /// </summary>
        int Bpp => format switch { TextureFormat.RGB24 => 3, TextureFormat.Alpha8 or TextureFormat.R8 => 1, _ => 4 };
        public void LoadRawTextureData(byte[] data)
        {
            int n = Bpp;
            if (data.Length < px.Length * n) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0, o = 0; i < px.Length; i++, o += n)
                px[i] = n == 1 ? new Color32(data[o], data[o], data[o], 255) : n == 3 ? new Color32(data[o], data[o + 1], data[o + 2], 255)
                    : format == TextureFormat.ARGB32 ? new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]) : new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
        }

        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            ImageResult img;
            if (data.Length < 2 || !(data[0] == 0x89 && data[1] == 'P' || data[0] == 0xFF && data[1] == 0xD8)) return false; // PNG and JPEG only, as Unity
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); } catch { return false; }
            // Unity switches the texture to ARGB32 for a PNG and RGB24 for a JPEG, but here the
            // format stays as it was. As a result, a texture created as RGB24 still encodes to a
            // PNG without alpha.
            Size(img.Width, img.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0, o = ((height - 1 - y) * width) * 4; x < width; x++, o += 4)
                    px[y * width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
            return true;
        }
        public byte[] EncodeToPNG() => Encode(false, 0);
        public byte[] EncodeToJPG(int quality = 75) => Encode(true, quality);
        byte[] Encode(bool jpg, int quality)
        {
            int n = format == TextureFormat.RGB24 || jpg ? 3 : 4;
            var d = new byte[px.Length * n];
            for (int y = 0, o = 0; y < height; y++)
                for (int x = 0; x < width; x++, o += n)
                {
                    var c = px[(height - 1 - y) * width + x];
                    d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; if (n == 4) d[o + 3] = c.a;
                }
            var comp = n == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha;
            using var ms = new MemoryStream();
            if (jpg) new ImageWriter().WriteJpg(d, width, height, comp, ms, quality); else new ImageWriter().WritePng(d, width, height, comp, ms);
            return ms.ToArray();
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            // With no active RenderTexture this stub leaves the texture unchanged, whereas Unity
            // reads from the screen instead.
            if (rt == null) return;
            int sx = (int)source.x, sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < rt.width && y < rt.height && dx < width && dy < height && x >= 0 && y >= 0) px[dy * width + dx] = rt.px[y * rt.width + x];
                }
        }
    }
}
