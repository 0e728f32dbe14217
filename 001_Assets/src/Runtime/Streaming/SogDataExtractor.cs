/*
 * Turns a zipped SOG archive into per-splat floats, then into vectors. ExtractFromZip reads
 * meta.json, decodes each listed image to RGBA bytes through SogWebPDecoder, and dequantizes splat
 * i from pixel i of each image. DecodeToSplatData takes that result, regroups it into
 * Vector3/Vector4 arrays and exponentiates the scales, so the two calls run in that order. Any
 * exception during extraction is logged and becomes a null result, which DecodeToSplatData passes
 * on as null.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace Gsplat.Streaming
{
    /// <summary>
    /// Data extracted from SOG file
    /// </summary>
    public class SogExtractedData
    {
        public float[] means;
        public float[] scale;
        public float[] quat;
        public float[] sh0;
        public float[] shN;
        public int shNBands;
    }

    public static class SogDataExtractor
    {
        public static SogExtractedData ExtractFromZip(byte[] zip)
        {
            try
            {
                // The archive is opened over the whole byte array and disposed when the try block
                // exits.
                using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
                var meta = SogMetaJsonParser.ParseSogMetaJson(System.Text.Encoding.UTF8.GetString(Read(archive, "meta.json")));
                int n = meta.count;
                // Positions are split across two images: files[0] holds the low byte and files[1]
                // the high byte of each 16-bit axis value.
                var ml = Image(archive, meta.means.files[0], out _);
                var mu = Image(archive, meta.means.files[1], out _);
                var sc = Image(archive, meta.scales.files[0], out _);
                var qt = Image(archive, meta.quats.files[0], out _);
                var c0 = Image(archive, meta.sh0.files[0], out _);
                // sh0 keeps four floats per splat, three colour values plus opacity, while means
                // and scale keep three.
                var d = new SogExtractedData { means = new float[n * 3], scale = new float[n * 3], quat = new float[n * 4], sh0 = new float[n * 4] };
                for (int i = 0; i < n; i++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Rebuilds the 16-bit value and maps it into the per-axis min/max range;
                        // for example low 255 and high 127 give 32767/65535 ≈ 0.5, roughly midway
                        // between min and max.
                        float v = Mathf.LerpUnclamped(meta.means.mins[k], meta.means.maxs[k], (ml[i * 4 + k] + 256 * mu[i * 4 + k]) / 65535f);
                        // Inverts a signed log transform: v = 1 gives about 1.718, v = -1 gives
                        // -1.718, and v = 0 stays 0.
                        d.means[i * 3 + k] = Mathf.Sign(v) * (Mathf.Exp(Mathf.Abs(v)) - 1f);
                        // Each byte indexes the codebook directly, so the codebook must have an
                        // entry for every byte value that occurs.
                        d.scale[i * 3 + k] = meta.scales.codebook[sc[i * 4 + k]];
                        d.sh0[i * 4 + k] = meta.sh0.codebook[c0[i * 4 + k]];
                    }
                    // Opacity is taken linearly from the alpha byte, mapping 0..255 to 0..1.
                    d.sh0[i * 4 + 3] = c0[i * 4 + 3] / 255f;
                    // The quaternion alpha byte stores 252 plus the index of the omitted largest
                    // component, so bytes 252..255 select slots 0..3.
                    int largest = qt[i * 4 + 3] - 252;
                    float sum = 0f;
                    for (int k = 0, j = 0; k < 4; k++)
                    {
                        if (k == largest) continue;
                        // j walks the three stored channels while k skips the largest slot. Each
                        // byte maps to [-1, 1] and is divided by √2, giving ±0.707; for example,
                        // with largest = 0, byte 255 lands in slot 1 as 0.707.
                        float v = (qt[i * 4 + j++] / 255f * 2f - 1f) / Mathf.Sqrt(2f);
                        d.quat[i * 4 + k] = v;
                        sum += v * v;
                    }
                    // The omitted component is recovered from unit length, and the clamp keeps
                    // rounding from producing the square root of a negative number.
                    d.quat[i * 4 + largest] = Mathf.Sqrt(Mathf.Max(0f, 1f - sum));
                }
                if (meta.shN != null && meta.shN.bands > 0)
                {
                    int coeffs = GsplatUtils.SHBandsToCoefficientCount((byte)meta.shN.bands);
                    // cw, the centroid image width in pixels, is the row stride in the lookup
                    // below.
                    var centroids = Image(archive, meta.shN.files[0], out int cw);
                    var labels = Image(archive, meta.shN.files[1], out _);
                    d.shNBands = meta.shN.bands;
                    d.shN = new float[n * coeffs * 3];
                    for (int i = 0; i < n; i++)
                    {
                        // Labels are 16-bit, with the low byte in red and the high byte in green.
                        int label = labels[i * 4] + 256 * labels[i * 4 + 1];
                        // Each centroid row holds 64 centroids of coeffs pixels each, and each
                        // pixel's RGB holds one coefficient. With label 130, coeffs 15 and cw 960,
                        // this reads row 2, slot 2, starting at pixel 2·960 + 30 = 1950.
                        for (int j = 0; j < coeffs; j++)
                            for (int k = 0; k < 3; k++)
                                d.shN[(i * coeffs + j) * 3 + k] = meta.shN.codebook[centroids[((label / 64) * cw + (label % 64) * coeffs + j) * 4 + k]];
                    }
                }
                return d;
            }
            catch (Exception ex)
            {
                // This also catches the FileNotFoundException and InvalidDataException thrown by
                // Read and Image, so a missing entry or bad image gives null rather than a throw.
                Debug.LogError($"[SogDataExtractor] Failed to extract SOG: {ex.Message}");
                return null;
            }
        }

        public static SogSplatData DecodeToSplatData(SogExtractedData e)
        {
            if (e?.means == null)
                return null;
            // The splat count comes from the means array, and the other arrays are assumed to hold
            // the same count.
            int n = e.means.Length / 3;
            var d = new SogSplatData { Count = n, Positions = new Vector3[n], Scales = new Vector3[n], Rotations = new Vector4[n], Colors = new Vector4[n], SHBands = (byte)e.shNBands };
            for (int i = 0; i < n; i++)
            {
                d.Positions[i] = new Vector3(e.means[i * 3], e.means[i * 3 + 1], e.means[i * 3 + 2]);
                // Scales are stored as logarithms, and only here are they turned back into linear
                // sizes.
                d.Scales[i] = new Vector3(Mathf.Exp(e.scale[i * 3]), Mathf.Exp(e.scale[i * 3 + 1]), Mathf.Exp(e.scale[i * 3 + 2]));
                d.Rotations[i] = new Vector4(e.quat[i * 4], e.quat[i * 4 + 1], e.quat[i * 4 + 2], e.quat[i * 4 + 3]);
                d.Colors[i] = new Vector4(e.sh0[i * 4], e.sh0[i * 4 + 1], e.sh0[i * 4 + 2], e.sh0[i * 4 + 3]);
            }
            if (e.shN != null && e.shNBands > 0)
            {
                // Coefficients stay flattened, with coeffs consecutive entries per splat, matching
                // the per-splat stride the renderer uses for uploads.
                d.SHs = new Vector3[e.shN.Length / 3];
                for (int i = 0; i < d.SHs.Length; i++)
                    d.SHs[i] = new Vector3(e.shN[i * 3], e.shN[i * 3 + 1], e.shN[i * 3 + 2]);
            }
            return d;
        }

        private static byte[] Read(ZipArchive archive, string name)
        {
            // A missing entry throws rather than returning null, so ExtractFromZip's catch handles
            // it.
            using var s = (archive.GetEntry(name) ?? throw new FileNotFoundException(name)).Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// A null from the decoder becomes an exception so that every failure takes the same catch
        /// path; the image height is discarded.
        /// </summary>
        private static byte[] Image(ZipArchive archive, string name, out int width) =>
            SogWebPDecoder.Decode(Read(archive, name), out width, out _) ?? throw new InvalidDataException($"{name} is not an image");
    }
}
