using System;
using Sdcb.SimdCodecs.Webp;
using UnityEngine;

namespace Gsplat.Streaming
{
    /// <summary>
    /// WebP decoder into an RGBA32 texture: Unity's image loading for PNG and JPEG, Sdcb.SimdCodecs.Webp for WebP
    /// </summary>
    public static class SogWebPDecoder
    {
        /// <summary>
        /// Decode WebP data to RGBA32 pixel data
        /// </summary>
        /// <param name="webpData">Raw WebP bytes</param>
        /// <param name="width">Output width</param>
        /// <param name="height">Output height</param>
        /// <returns>RGBA32 pixel data or null on failure</returns>
        public static byte[] Decode(byte[] webpData, out int width, out int height)
        {
            // PNG and JPEG are accepted as well as WebP, because LoadImage tries Unity's loader
            // first. The outs are zeroed first so every failure reports 0 by 0.
            width = 0;
            height = 0;

            if (webpData == null || webpData.Length == 0)
            {
                return null;
            }

            try
            {
                // Create a Texture2D and try to load the WebP
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                
                if (!LoadImage(tex, webpData))
                {
                    Debug.LogError("[SogWebPDecoder] Failed to load WebP image");
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                width = tex.width;
                height = tex.height;

                // Get pixel data, top row first as the image stores it (the texture keeps the bottom row first)
                Color32[] colors = tex.GetPixels32();
                // Four bytes per pixel, in R, G, B, A order.
                byte[] rgbaData = new byte[colors.Length * 4];
                
                // Flips rows. Example: width 4, height 3, i = 1 reads colors[(2)*4+1] = colors[9],
                // which is in the top row of the bottom-first texture.
                for (int i = 0; i < colors.Length; i++)
                {
                    // Convert to RGBA
                    Color32 c = colors[(height - 1 - i / width) * width + i % width];
                    rgbaData[i * 4 + 0] = c.r;
                    rgbaData[i * 4 + 1] = c.g;
                    rgbaData[i * 4 + 2] = c.b;
                    rgbaData[i * 4 + 3] = c.a;
                }

                UnityEngine.Object.Destroy(tex);
                return rgbaData;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SogWebPDecoder] Decode error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Decode WebP data to Color32 array (more efficient for Unity)
        /// </summary>
        public static Color32[] DecodeToColors(byte[] webpData, out int width, out int height)
        {
            width = 0;
            height = 0;

            if (webpData == null || webpData.Length == 0)
            {
                return null;
            }

            try
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                
                if (!LoadImage(tex, webpData))
                {
                    Debug.LogError("[SogWebPDecoder] Failed to load WebP image");
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                width = tex.width;
                height = tex.height;

                // Unlike Decode, this keeps the texture's order, with the bottom row first.
                Color32[] colors = tex.GetPixels32();
                UnityEngine.Object.Destroy(tex);
                return colors;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SogWebPDecoder] Decode error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Decode and create a Texture2D from WebP
        /// </summary>
        public static Texture2D DecodeToTexture(byte[] webpData)
        {
            if (webpData == null || webpData.Length == 0)
            {
                return null;
            }

            try
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                
                if (!LoadImage(tex, webpData))
                {
                    Debug.LogError("[SogWebPDecoder] Failed to load WebP image");
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                // The caller owns the returned texture and must destroy it.
                return tex;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SogWebPDecoder] Decode error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Unity's LoadImage reads PNG and JPEG only: WebP is decoded here into the texture, bottom row first as Unity keeps it
        /// </summary>
        private static bool LoadImage(Texture2D tex, byte[] data)
        {
            // When Unity's loader succeeds, it has already sized the texture to the image.
            if (tex.LoadImage(data)) return true;
            // The header supplies the size needed for the decode buffer.
            if (!WebpDecoder.TryReadInfo(data, out WebpInfo info)) return false;
            byte[] rgba = new byte[info.Width * info.Height * 4];
            // The buffer is read back as four bytes per pixel, in R, G, B, A order.
            if (!WebpDecoder.TryDecodeTo(data, rgba, 0)) return false;

            // The texture is resized to the WebP dimensions before the pixels are written.
            tex.Reinitialize(info.Width, info.Height);
            Color32[] colors = new Color32[info.Width * info.Height];
            for (int i = 0; i < colors.Length; i++)
            {
                // The top-first buffer becomes the bottom-first texture. Example: width 3, height
                // 2, i = 0 gives o = 12, the first pixel of the buffer's last row.
                int o = ((info.Height - 1 - i / info.Width) * info.Width + i % info.Width) * 4;
                colors[i] = new Color32(rgba[o], rgba[o + 1], rgba[o + 2], rgba[o + 3]);
            }
            tex.SetPixels32(colors);
            // Apply pushes the pixels to the GPU copy, which callers of DecodeToTexture use.
            tex.Apply();
            return true;
        }

        /// <summary>
        /// Validate WebP data (basic check)
        /// </summary>
        public static bool GetDimensions(byte[] webpData, out int width, out int height)
        {
            width = 0;
            height = 0;

            // Thirty bytes is enough to reach the VP8X size fields, which end at byte 29.
            if (webpData == null || webpData.Length < 30)
            {
                return false;
            }

            try
            {
                // Check RIFF header
                if (webpData[0] != 'R' || webpData[1] != 'I' || webpData[2] != 'F' || webpData[3] != 'F')
                {
                    return false;
                }

                // Check WebP header at offset 8
                if (webpData[8] != 'W' || webpData[9] != 'E' || webpData[10] != 'B' || webpData[11] != 'P')
                {
                    return false;
                }

                // Check for VP8/VP8L/VP8X chunk
                bool isVP8 = webpData[12] == 'V' && webpData[13] == 'P' && webpData[14] == '8' && webpData[15] == ' ';
                bool isVP8L = webpData[12] == 'V' && webpData[13] == 'P' && webpData[14] == '8' && webpData[15] == 'L';
                bool isVP8X = webpData[12] == 'V' && webpData[13] == 'P' && webpData[14] == '8' && webpData[15] == 'X';

                // Only VP8X files yield a size here; VP8 and VP8L return false.
                if (isVP8)
                {
                    // VP8 chunk - parse bitstream for dimensions
                    return false; // Need full VP8 decoding
                }
                else if (isVP8L)
                {
                    // VP8L lossless chunk - parse for dimensions
                    return false; // Need full VP8L decoding
                }
                else if (isVP8X && webpData.Length >= 30)
                {
                    // Extended WebP - dimensions at offset 24
                    width = webpData[24] | (webpData[25] << 8) | (webpData[26] << 16);
                    // Each size is 24-bit little-endian and stored as the value minus one.
                    // Example: bytes FF 03 00 give 1023, so 1024.
                    height = webpData[27] | (webpData[28] << 8) | (webpData[29] << 16);
                    width += 1;
                    height += 1;
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
