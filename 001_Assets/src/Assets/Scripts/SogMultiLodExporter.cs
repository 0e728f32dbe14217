/*
 * Exports the splats of a GsplatRenderer to a SOG file, a zip of PNG-encoded image planes plus a
 * meta.json, and can then hand a PLY or the SOG to a RuntimeRadConverter. ExportLodsRuntime reads
 * the renderer's arrays, drops non-finite splats and, optionally, splats outside a box around a
 * sampled centre, then passes the rest to ExportSogFile. That method sorts splats along a Morton
 * curve, sizes a square-ish grid and writes one or two images per attribute plus the codebooks and
 * bounds. The forcePushToQuest field carries a push request from ExportAndPushToQuestDirect into
 * the conversion step.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using Gsplat; 

namespace Obnelin 
{
    /// <summary>
    /// GsplatRenderer and RuntimeRadConverter are both fetched with GetComponent, so they are
    /// looked for on this same GameObject.
    /// </summary>
    public class SogMultiLodExporter : MonoBehaviour 
    {
        /// <summary>
        /// Falls back to the GsplatRenderer on this GameObject when left empty at export time.
        /// </summary>
        public GsplatRenderer sourceRenderer;
        /// <summary>
        /// Full path of the .sog to write; its directory is also searched for PLY files before
        /// conversion, and an empty value makes ExportLodsRuntime return without writing.
        /// </summary>
        public string path;

        [Header("Settings")]
        public bool autoCleanOutliers = true;

        /// <summary>
        /// Copied into RuntimeRadConverter just before StartConversion so the converter knows the
        /// push was requested.
        /// </summary>
        [HideInInspector]
        public bool forcePushToQuest = false;

        /// <summary>
        /// Serialized by JsonUtility into meta.json; means.mins and maxs hold bounds of the
        /// log-transformed positions, not raw positions, and antialias stays false.
        /// </summary>
        [Serializable] private class MetaFile { public int version = 2, count; public bool antialias; public MetaBounds means; public MetaCodebook scales; public MetaFiles quats; public MetaCodebook sh0; }
        [Serializable] private class MetaBounds { public float[] mins, maxs; public string[] files; }
        [Serializable] private class MetaCodebook { public float[] codebook; public string[] files; }
        [Serializable] private class MetaFiles { public string[] files; }
        /// <summary>
        /// Compares by Morton code only; Array.Sort is unstable, so splats in the same cell come
        /// out in no fixed order.
        /// </summary>
        private struct MortonIndex : System.IComparable<MortonIndex> { public int i; public ulong c; public int CompareTo(MortonIndex o) => c.CompareTo(o.c); }
        /// <summary>
        /// One filtered splat: finite position, unit rotation and scales floored at 1e-20.
        /// </summary>
        private struct Splat { public Vector3 pos; public Vector4 rot; public Vector3 scl; public Vector4 col; }

        /// <summary>
        /// Déclenche l'export SOG puis force la conversion et l'envoi vers le Quest.
        /// Si le chemin d'export n'est pas initialisé, il est automatiquement résolu via WindowsFolderPicker.
        /// </summary>
        public void ExportAndPushToQuestDirect()
        {
            // The resolved path is kept in the field, so later exports reuse it without asking the
            // picker again.
            if (string.IsNullOrEmpty(path))
            {
                WindowsFolderPicker picker = GameObject.Find("TabContent")?.GetComponent<WindowsFolderPicker>();
                if (picker != null && !string.IsNullOrEmpty(picker._lastExportedPath))
                {
                    path = Path.Combine(picker._lastExportedPath, "splatara.sog");
                }
                else
                {
                    Debug.LogError("[SOG] Chemin d'export introuvable ! Lancez un export ou un entraînement d'abord.");
                    return;
                }
            }
            // Set before the export so ExportLodsRuntime starts conversion even when automatic
            // processing is off.
            forcePushToQuest = true;
            ExportLodsRuntime();
            forcePushToQuest = false; // also when the export stopped early
        }

        /// <summary>
        /// Runs the whole pipeline synchronously on the calling thread, apart from the Parallel
        /// loops inside; returns silently on a missing renderer, zero splats, empty path or no
        /// valid splats.
        /// </summary>
        public void ExportLodsRuntime()
        {
            if (sourceRenderer == null) sourceRenderer = GetComponent<GsplatRenderer>();
            if (sourceRenderer == null || sourceRenderer.SplatCount == 0) return;
            if (string.IsNullOrEmpty(path)) return;

            Debug.Log("[SOG] Extraction et calibrage des échelles SuperSplat...");

            int count = (int)sourceRenderer.SplatCount;
            Vector3[] pos = sourceRenderer.GetPositions();
            Vector4[] col = sourceRenderer.GetColors();
            Vector3[] scl = sourceRenderer.GetScales();
            Vector4[] rot = sourceRenderer.GetRotations();

            // Only consulted when autoCleanOutliers is set.
            Bounds safeBounds = new Bounds();
            if (autoCleanOutliers)
            {
                Vector3 center = Vector3.zero;
                // Samples about 1000 splats, e.g. 250000 splats gives step 250; fewer than 1000
                // splats gives step 1, so every splat is sampled.
                int step = Mathf.Max(1, count / 1000);
                int validSamples = 0;
                for (int i = 0; i < count; i += step)
                {
                    Vector3 p = pos[i];
                    if (!float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z))
                    { center += p; validSamples++; }
                }
                // If no sample is finite the centre stays at the origin.
                if (validSamples > 0) center /= validSamples;
                safeBounds.center = center;
                // Extents are half-sizes, so the kept region is a 1000-unit cube centred on the
                // sampled mean.
                safeBounds.extents = Vector3.one * 500f; 
            }

            List<Splat> valid = new List<Splat>();
            for (int i = 0; i < count; i++)
            {
                Vector3 p = pos[i];
                if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) || float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z)) continue;
                if (autoCleanOutliers && !safeBounds.Contains(p)) continue;

                Vector3 s = scl[i];
                if (float.IsNaN(s.x) || float.IsNaN(s.y) || float.IsNaN(s.z) || float.IsInfinity(s.x) || float.IsInfinity(s.y) || float.IsInfinity(s.z)) continue;

                // Flooring keeps the later Mathf.Log finite; zero or negative scales all become
                // 1e-20.
                s.x = Mathf.Max(s.x, 1e-20f);
                s.y = Mathf.Max(s.y, 1e-20f);
                s.z = Mathf.Max(s.z, 1e-20f);

                Vector4 c = col[i];
                if (float.IsNaN(c.x) || float.IsNaN(c.y) || float.IsNaN(c.z) || float.IsNaN(c.w)) continue;

                Vector4 q = rot[i];
                float mag = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
                // A quaternion (0,0,0,2) becomes (0,0,0,1); near-zero length is replaced by the
                // identity rotation.
                if (mag > 0.0001f) q /= mag; else q = new Vector4(0, 0, 0, 1);

                valid.Add(new Splat { pos = p, rot = q, scl = s, col = c });
            }

            Debug.Log($"<color=cyan>[SOG]</color> {valid.Count} splats valides prêts pour l'export.");
            if (valid.Count == 0) return;

            // On a failed write the method returns here, so no conversion starts.
            if (!ExportSogFile(path, valid.ToArray())) return;
            Debug.Log("<color=green>[SOG] Fichier SOG généré !</color>");

            // Déclenchement automatisé de la conversion
            WindowsFolderPicker wPicker = GameObject.Find("TabContent")?.GetComponent<WindowsFolderPicker>();
            // Conversion runs when the picker reports automatic processing or when a push was
            // forced.
            if ((wPicker != null && wPicker.automatic != null && wPicker.automatic.IsAutomaticProcessing) || forcePushToQuest)
            {
                RuntimeRadConverter rc = GetComponent<RuntimeRadConverter>();
                if (rc != null)
                {
                    rc.forcePushToQuest = forcePushToQuest;
                    string parentDir = Path.GetDirectoryName(path);
                    string targetInput = path;

                    // The converter gets a PLY from the export folder when one exists; otherwise
                    // it receives the .sog path itself.
                    string[] allPlys = Directory.GetFiles(parentDir, "*.ply");
                    // Prefers a file ending in splatara.ply, then the first PLY whose path lacks
                    // live_cloud; Directory.GetFiles gives no guaranteed order for the second
                    // choice.
                    string nativePly = allPlys.FirstOrDefault(f => f.EndsWith("splatara.ply", StringComparison.OrdinalIgnoreCase)) ??
                                       allPlys.FirstOrDefault(f => !f.Contains("live_cloud"));

                    if (!string.IsNullOrEmpty(nativePly) && File.Exists(nativePly))
                    {
                        targetInput = nativePly;
                        Debug.Log($"[SOG -> RAD] Envoi du PLY natif à build-lod.exe : {nativePly}");
                    }

                    rc.StartConversion(targetInput);
                }
                // Reset here so a forced push applies to one export only.
                forcePushToQuest = false; 
            }
        }

        private bool ExportSogFile(string filePath, Splat[] splats)
        {
            int count = splats.Length;
            Vector3[] pos = new Vector3[count]; Vector4[] rot = new Vector4[count]; Vector3[] scl = new Vector3[count]; Vector4[] col = new Vector4[count];

            // Splits the splat structs into separate arrays so each attribute can be reordered and
            // encoded on its own.
            Parallel.For(0, count, i => { pos[i] = splats[i].pos; rot[i] = splats[i].rot; scl[i] = splats[i].scl; col[i] = splats[i].col; });

            int[] idx = GenerateMortonIndices(pos, count);
            // All four arrays use the same permutation, keeping attributes of one splat on the
            // same pixel.
            pos = Reorder(pos, idx); rot = Reorder(rot, idx); scl = Reorder(scl, idx); col = Reorder(col, idx);

            // Width is a multiple of 4 near sqrt(count): for 1000 splats, sqrt/4 = 7.9 rounds up
            // to 8, width 32; height ceil(1000/32)=32, already a multiple of 4, so 1024 pixels.
            int width = Mathf.CeilToInt(Mathf.Sqrt(count) / 4.0f) * 4;
            // At least 4 rows, so one splat still gives a 4x4 image.
            int height = Mathf.Max(4, Mathf.CeilToInt((float)count / width));
            height = Mathf.CeilToInt(height / 4.0f) * 4;
            int total = width * height;

            try
            {
                // FileMode.Create overwrites an existing file; an exception anywhere is logged and
                // turns into a false return.
                using (var fs = new FileStream(filePath, FileMode.Create))
                using (var z = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    ProcessPositions(z, pos, width, height, total, count, out float[] mins, out float[] maxs);
                    ProcessRotations(z, rot, width, height, total, count);
                    float[] sCodebook = ProcessScalesLogKMeans(z, scl, width, height, total, count);
                    float[] colCodebook = ProcessColorsDirectKMeans(z, col, width, height, total, count);

                    var m = new MetaFile
                    {
                        count = count,
                        means = new MetaBounds { mins = mins, maxs = maxs, files = new[] { "means_l.webp", "means_u.webp" } },
                        scales = new MetaCodebook { codebook = sCodebook, files = new[] { "scales.webp" } },
                        quats = new MetaFiles { files = new[] { "quats.webp" } },
                        sh0 = new MetaCodebook { codebook = colCodebook, files = new[] { "sh0.webp" } }
                    };
                    // Written last because it needs the bounds and codebooks returned by the image
                    // steps.
                    WriteEntry(z, "meta.json", Encoding.UTF8.GetBytes(JsonUtility.ToJson(m, true)));
                }
                return true;
            }
            catch (Exception e) { Debug.LogError("[SOG Export] " + e.Message); return false; }
        }

        /// <summary>
        /// Scales are quantized in log space, where sizes spanning many orders of magnitude spread
        /// more evenly.
        /// </summary>
        private float[] ProcessScalesLogKMeans(ZipArchive z, Vector3[] s, int w, int h, int tp, int n)
        {
            float[] d = new float[n * 3];
            // The three axes are pooled into one 1-D data set, so a single 256-value codebook
            // serves x, y and z.
            Parallel.For(0, n, i => { d[i * 3] = Mathf.Log(Mathf.Max(s[i].x, 1e-20f)); d[i * 3 + 1] = Mathf.Log(Mathf.Max(s[i].y, 1e-20f)); d[i * 3 + 2] = Mathf.Log(Mathf.Max(s[i].z, 1e-20f)); });
            float[] cb = RunKMeans(d, 256, 10);
            Color32[] p = new Color32[tp];
            // Each channel stores a codebook index; pixels past n stay (0,0,0,0) as padding.
            Parallel.For(0, n, i => { p[i] = new Color32(NearestIndex(Mathf.Log(Mathf.Max(s[i].x, 1e-20f)), cb), NearestIndex(Mathf.Log(Mathf.Max(s[i].y, 1e-20f)), cb), NearestIndex(Mathf.Log(Mathf.Max(s[i].z, 1e-20f)), cb), 255); });
            WriteTexture(z, "scales.webp", p, w, h); return cb;
        }

        private float[] ProcessColorsDirectKMeans(ZipArchive z, Vector4[] c, int w, int h, int tp, int n)
        {
            float[] d = new float[n * 3];
            Parallel.For(0, n, i => { d[i * 3] = c[i].x; d[i * 3 + 1] = c[i].y; d[i * 3 + 2] = c[i].z; });
            float[] cb = RunKMeans(d, 256, 10);
            Color32[] p = new Color32[tp];
            // Alpha is the clamped opacity scaled to a byte, e.g. 0.5 gives 127 after truncation;
            // RGB are codebook indices.
            Parallel.For(0, n, i => { float a = Mathf.Clamp01(c[i].w); p[i] = new Color32(NearestIndex(c[i].x, cb), NearestIndex(c[i].y, cb), NearestIndex(c[i].z, cb), (byte)(a * 255.0f)); });
            WriteTexture(z, "sh0.webp", p, w, h); return cb;
        }

        /// <summary>
        /// One-dimensional k-means over every value in d, returning k sorted centroids.
        /// </summary>
        private float[] RunKMeans(float[] d, int k, int it)
        {
            // Empty input yields k zeros; a fixed seed makes the initial centroids, and so the
            // codebook, repeat for the same data.
            if (d.Length == 0) return new float[k]; int n = d.Length, i, j; float[] c = new float[k]; UnityEngine.Random.InitState(42); for (i = 0; i < k; i++) c[i] = d[UnityEngine.Random.Range(0, n)];
            // Sorting is required because the nearest-centroid search stops as soon as distance
            // starts growing.
            Array.Sort(c); float[] nc = new float[k]; int[] nt = new int[k];
            for (i = 0; i < it;)
            {
                Array.Clear(nc, 0, k); Array.Clear(nt, 0, k); object l = new object();
                // Each range sums into local arrays and merges once under the lock, avoiding a
                // lock per value.
                Parallel.ForEach(Partitioner.Create(0, n), r =>
                {
                    float[] pn = new float[k]; int[] pt = new int[k];
                    for (int ii = r.Item1; ii < r.Item2; ii++)
                    {
                        float v = d[ii]; int b = 0; float m = float.MaxValue;
                        // Distances along a sorted list fall then rise, so the first increase ends
                        // the scan; ties keep the lower index.
                        for (int jj = 0; jj < k; jj++) { float df = Math.Abs(v - c[jj]); if (df < m) { m = df; b = jj; } else if (df > m) break; }
                        pn[b] += v; pt[b]++;
                    }
                    lock (l) { for (int z = 0; z < k; z++) { nc[z] += pn[z]; nt[z] += pt[z]; } }
                });
                // Clusters with no members keep their previous centroid.
                float mx = 0; for (j = 0; j < k; j++) { if (nt[j] > 0) { float nv = nc[j] / nt[j]; mx = Mathf.Max(mx, Mathf.Abs(nv - c[j])); c[j] = nv; } }
                // Stops early once no centroid moved by 1e-4 or more; the counter only advances on
                // non-converged rounds.
                Array.Sort(c); if (mx < 1e-4f) break; i++;
            }
            return c;
        }

        /// <summary>
        /// Expects c sorted ascending and at most 256 entries so the index fits in a byte.
        /// </summary>
        private byte NearestIndex(float v, float[] c)
        {
            int b = 0; float m = float.MaxValue;
            for (int i = 0; i < c.Length; i++) { float d = Math.Abs(v - c[i]); if (d < m) { m = d; b = i; } else if (d > m) break; }
            return (byte)b;
        }

        /// <summary>
        /// Positions go through sign(x)*log(|x|+1) before 16-bit quantization, giving nearby points
        /// finer steps than distant ones; e.g. x = -9 becomes -log(10), about -2.303.
        /// </summary>
        private void ProcessPositions(ZipArchive z, Vector3[] p, int w, int h, int tp, int n, out float[] mn, out float[] mx)
        {
            Vector3[] lp = new Vector3[n]; Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            for (int i = 0; i < n; i++) { float lx = Mathf.Sign(p[i].x) * Mathf.Log(Mathf.Abs(p[i].x) + 1f); float ly = Mathf.Sign(p[i].y) * Mathf.Log(Mathf.Abs(p[i].y) + 1f); float lz = Mathf.Sign(p[i].z) * Mathf.Log(Mathf.Abs(p[i].z) + 1f); lp[i] = new Vector3(lx, ly, lz); min = Vector3.Min(min, lp[i]); max = Vector3.Max(max, lp[i]); }
            mn = new[] { min.x, min.y, min.z }; mx = new[] { max.x, max.y, max.z };
            // A flat axis would divide by zero, so its range becomes 1 and every value on it
            // quantizes to 0.
            float dx = max.x - min.x; if (dx < 1e-9f) dx = 1f; float dy = max.y - min.y; if (dy < 1e-9f) dy = 1f; float dz = max.z - min.z; if (dz < 1e-9f) dz = 1f;
            Color32[] l = new Color32[tp], hi = new Color32[tp];
            // The 16-bit value is split across two images, e.g. 40000 (0x9C40) stores 0x40 in
            // means_l and 0x9C in means_u.
            Parallel.For(0, n, i => { int vx = Mathf.Clamp(Mathf.RoundToInt(65535f * (lp[i].x - min.x) / dx), 0, 65535); int vy = Mathf.Clamp(Mathf.RoundToInt(65535f * (lp[i].y - min.y) / dy), 0, 65535); int vz = Mathf.Clamp(Mathf.RoundToInt(65535f * (lp[i].z - min.z) / dz), 0, 65535); l[i] = new Color32((byte)(vx & 0xff), (byte)(vy & 0xff), (byte)(vz & 0xff), 255); hi[i] = new Color32((byte)(vx >> 8), (byte)(vy >> 8), (byte)(vz >> 8), 255); });
            WriteTexture(z, "means_l.webp", l, w, h); WriteTexture(z, "means_u.webp", hi, w, h);
        }

        /// <summary>
        /// Smallest-three encoding: the largest-magnitude component is dropped and rebuilt from the
        /// other three being unit length.
        /// </summary>
        private void ProcessRotations(ZipArchive z, Vector4[] r, int w, int h, int tp, int n)
        {
            Color32[] p = new Color32[tp]; float s2 = Mathf.Sqrt(2f);
            Parallel.For(0, n, i =>
            {
                Quaternion q = new Quaternion(r[i].x, r[i].y, r[i].z, r[i].w).normalized; float[] pt = { q.x, q.y, q.z, q.w };
                int mc = 0; float mmax = Mathf.Abs(pt[0]); for (int c = 1; c < 4; c++) { if (Mathf.Abs(pt[c]) > mmax) { mmax = Mathf.Abs(pt[c]); mc = c; } }
                // Flipping the sign makes the dropped component positive, which is valid since q
                // and -q are the same rotation; the remaining components lie within ±1/sqrt(2), so
                // multiplying by sqrt(2) maps them to ±1.
                if (pt[mc] < 0) for (int c = 0; c < 4; c++) pt[c] *= -1f; for (int c = 0; c < 4; c++) pt[c] *= s2;
                int[] t = mc == 0 ? new[] { 1, 2, 3 } : (mc == 1 ? new[] { 0, 2, 3 } : (mc == 2 ? new[] { 0, 1, 3 } : new[] { 0, 1, 2 }));
                // Alpha 252 + mc records which component was dropped; identity (0,0,0,1) gives RGB
                // 127 each and alpha 255.
                p[i] = new Color32((byte)Mathf.Clamp(255f * (pt[t[0]] * 0.5f + 0.5f), 0, 255), (byte)Mathf.Clamp(255f * (pt[t[1]] * 0.5f + 0.5f), 0, 255), (byte)Mathf.Clamp(255f * (pt[t[2]] * 0.5f + 0.5f), 0, 255), (byte)(252 + mc));
            });
            WriteTexture(z, "quats.webp", p, w, h);
        }

        /// <summary>
        /// Returns a permutation that orders splats along a Z-order curve so spatially close splats
        /// sit near each other in the images.
        /// </summary>
        private int[] GenerateMortonIndices(Vector3[] p, int n)
        {
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            for (int i = 0; i < n; i++) { min = Vector3.Min(min, p[i]); max = Vector3.Max(max, p[i]); }
            // A minimum size keeps a flat axis from dividing by zero.
            Vector3 size = max - min; size.x = Mathf.Max(size.x, 1e-5f); size.y = Mathf.Max(size.y, 1e-5f); size.z = Mathf.Max(size.z, 1e-5f);
            // Each axis is scaled to 0..1023, 10 bits, giving a 30-bit interleaved code.
            MortonIndex[] idx = new MortonIndex[n]; Parallel.For(0, n, i => { idx[i].i = i; idx[i].c = EncodeMorton3((uint)Mathf.Clamp((p[i].x - min.x) / size.x * 1023.0f, 0, 1023), (uint)Mathf.Clamp((p[i].y - min.y) / size.y * 1023.0f, 0, 1023), (uint)Mathf.Clamp((p[i].z - min.z) / size.z * 1023.0f, 0, 1023)); }); Array.Sort(idx);
            int[] r = new int[n]; for (int i = 0; i < n; i++) r[i] = idx[i].i; return r;
        }

        private ulong EncodeMorton3(uint x, uint y, uint z) => ExpandBits(x) | (ExpandBits(y) << 1) | (ExpandBits(z) << 2);
        /// <summary>
        /// Spreads the 10 low bits of a so consecutive bits land three positions apart, leaving
        /// room for the other two axes.
        /// </summary>
        private ulong ExpandBits(uint a) { ulong x = (a & 1023u) | (ulong)((a & 1023u) << 16); x &= 0x30000FF; x = (x | (x << 8)) & 0x300F00F; x = (x | (x << 4)) & 0x30C30C3; return (x | (x << 2)) & 0x9249249; }
        /// <summary>
        /// Gather: result i is source element idx[i].
        /// </summary>
        private T[] Reorder<T>(T[] s, int[] idx) { T[] r = new T[idx.Length]; for (int i = 0; i < idx.Length; i++) r[i] = s[idx[i]]; return r; }
        // Splat i is pixel i from the top-left of the image; the texture keeps the bottom row first
        private void WriteTexture(ZipArchive z, string n, Color32[] p, int w, int h) { Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false, true); Color32[] f = new Color32[p.Length]; for (int y = 0; y < h; y++) Array.Copy(p, y * w, f, (h - 1 - y) * w, w); t.SetPixels32(f); t.Apply(); byte[] d = t.EncodeToPNG(); UnityEngine.Object.DestroyImmediate(t); WriteEntry(z, n, d); }
        /// <summary>
        /// Each call adds a new entry, so calling it twice with one name gives two entries with
        /// that name in the zip.
        /// </summary>
        private void WriteEntry(ZipArchive z, string n, byte[] d) { using (var s = z.CreateEntry(n).Open()) s.Write(d, 0, d.Length); }
    }
}
