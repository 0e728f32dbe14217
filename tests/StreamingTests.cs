/*
 * Checks the SOG LOD streaming path end to end, the image decode helpers and how streaming
 * failures are reported. StreamsSogLods writes LodMeta into Dir, serves Dir over HTTP, builds the
 * scene pointed at that URL, then exports the four bundles through the scene's Splat object. The
 * checks poll with Until rather than asserting at once. Camera moves, the Mobile preset, a reload
 * and LoadUrl each change which LOD is visible, and a standalone asset then exercises LOD range
 * and distance overrides. Every step shares Dir and the served folder, so the metadata must exist
 * before the server starts and Build runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Gsplat;
using Gsplat.Streaming;
using Obnelin;
using UnityEngine;
using Xunit;

// SOG LOD streaming (demo, asset, LOD manager, chunk loader, renderer) and the image decode helpers.
public class StreamingTests : SceneTest
{
    // Two cells side by side; each has a 40-splat LOD 0 file and a 10-splat file for LODs 1 and 2.
    const string LodMeta = "{\"lodLevels\":3,\"filenames\":[\"a0.sog\",\"b0.sog\",\"a1.sog\",\"b1.sog\"],\"tree\":{\"bound\":{\"min\":[-2,0,0],\"max\":[2,2,1]},\"children\":["
        + "{\"bound\":{\"min\":[-2,0,0],\"max\":[0,2,1]},\"lods\":{\"0\":{\"file\":0,\"count\":40},\"1\":{\"file\":2,\"count\":10},\"2\":{\"file\":2,\"count\":10}}},"
        + "{\"bound\":{\"min\":[0,0,0],\"max\":[2,2,1]},\"lods\":{\"0\":{\"file\":1,\"count\":40},\"1\":{\"file\":3,\"count\":10},\"2\":{\"file\":3,\"count\":10}}}]}}";

    /// <summary>
    /// Lays out n points of a cell on a grid: x = cell*2 - 1.9 + (i%5)*0.4, y = (i/5%4)*0.5, z =
    /// (i/20)*0.5. For cell 0, x runs from -1.9 to -0.3; for cell 1 it runs from 0.1 to 1.7, so
    /// each cell's points stay inside its LodMeta bound. With n = 40 this gives 5x4x2 distinct
    /// points; with n = 10 it fills only the y rows 0 and 0.5 at z 0.
    /// </summary>
    static Vector3[] Cell(int cell, int n) => Enumerable.Range(0, n).Select(i => new Vector3(cell * 2 - 1.9f + i % 5 * 0.4f, i / 5 % 4 * 0.5f, i / 20 * 0.5f)).ToArray();

    static HttpListener Serve(string folder, out string url) => Serve(c =>
    {
        // AbsolutePath starts with '/', which must be trimmed, because Path.Combine discards
        // folder when its second argument is rooted.
        string file = Path.Combine(folder, c.Request.Url.AbsolutePath.TrimStart('/'));
        if (File.Exists(file)) c.Response.OutputStream.Write(File.ReadAllBytes(file));
        else c.Response.StatusCode = 404;
        // Closing the response sends it, including in the empty 404 case.
        c.Response.Close();
    }, out url);

    // The four bundles, exported from the Splat object with SogMultiLodExporter.
    static Vector3[][] Export(string folder)
    {
        var splat = GameObject.Find("Splat");
        // The order matches the LodMeta filenames array: indexes 0 and 1 are the 40-splat LOD 0
        // files of cells 0 and 1, and indexes 2 and 3 are the 10-splat files.
        var files = new[] { Cell(0, 40), Cell(1, 40), Cell(0, 10), Cell(1, 10) };
        for (int f = 0; f < files.Length; f++)
        {
            int n = files[f].Length;
            // Each pass replaces the renderer's data with only this file's splats, so the exporter
            // writes one bundle per file. Colour, scale and rotation are the same for every splat,
            // so decoded values can be checked against one expected value.
            splat.GetComponent<GsplatRenderer>().ApplyRuntimeData(new RuntimePlyLoader.SplatSceneData
            {
                SplatCount = n, Positions = files[f], Colors = Enumerable.Repeat(new Vector4(0.2f, 0.4f, 0.6f, 0.8f), n).ToArray(),
                Scales = Enumerable.Repeat(new Vector3(0.1f, 0.2f, 0.3f), n).ToArray(), Rotations = Enumerable.Repeat(new Vector4(0.1f, 0.2f, 0.3f, 0.9f), n).ToArray()
            });
            var exporter = splat.GetComponent<SogMultiLodExporter>();
            // The letter is 'a' or 'b' by parity of f and the digit is f/2, so f = 2 gives a1.sog
            // and f = 3 gives b1.sog.
            exporter.path = Path.Combine(folder, "ab"[f % 2] + (f / 2).ToString() + ".sog");
            exporter.ExportLodsRuntime();
        }
        return files;
    }

    /// <summary>
    /// True only once the asset is loaded and exactly two nodes, one per cell, are visible, all at
    /// the given LOD level.
    /// </summary>
    static bool Nodes(SogStreamableAsset asset, int lod) => asset.IsLoaded && asset.LodManager.VisibleNodes.Count == 2 && asset.LodManager.VisibleNodes.All(n => n.LodLevel == lod);

    [Fact]
    public void StreamsSogLods()
    {
        File.WriteAllText(Path.Combine(Dir, "lod-meta.json"), LodMeta);
        using var server = Serve(Dir, out string url);
        Build("--lod-meta", url + "lod-meta.json");
        var files = Export(Dir);
        var renderer = Find<StreamableGsplatRenderer>("Streaming");
        var asset = renderer.StreamableAsset;
        // From the starting camera both cells are at LOD 0: 40 + 40 = 80 splats.
        Assert.True(Until(() => renderer.SplatCount == 80 && Nodes(asset, 0)));
        Assert.Equal(80, asset.GetVisibleSplatCount());
        var decoded = asset.GetActiveSplatData();
        Assert.Equal(80, decoded.Sum(d => d.Count));
        foreach (var d in decoded)
            for (int i = 0; i < d.Count; i++)
            {
                // Each decoded position must lie within 0.002 of some exported point of either
                // cell.
                Assert.True(files[0].Concat(files[1]).Min(p => (p - d.Positions[i]).magnitude) < 0.002f);
                // Compares against the normalized input rotation by absolute dot product, since q
                // and -q describe the same rotation.
                Assert.True(Mathf.Abs(Vector4.Dot(d.Rotations[i], new Vector4(0.1f, 0.2f, 0.3f, 0.9f).normalized)) > 0.999f);
                Assert.Equal(0.8f, d.Colors[i].w, 2);
            }
        Assert.Contains("Visible Splats: 80\n", Run("gui"));

        // Far away, both cells drop to LOD 1, giving 10 + 10 = 20 splats. The Mobile preset then
        // pushes them to LOD 2, which reads the same 10-splat files, so the count stays 20.
        Camera.main.transform.position = new Vector3(0, 1, -22);
        Assert.True(Until(() => renderer.SplatCount == 20 && Nodes(asset, 1)));
        Run("send Streaming SetPreset Mobile");
        Assert.True(Until(() => Nodes(asset, 2) && asset.GetVisibleSplatCount() == 20));
        // Counts the load messages before the reload so the wait below can detect a new one.
        int loads = EngineHost.Logs.Count(l => l.message.Contains("[SogStreamableAsset] Loaded"));
        Run("gui Reload");
        Assert.True(Until(() => EngineHost.Logs.Count(l => l.message.Contains("[SogStreamableAsset] Loaded")) > loads && Nodes(asset, 2)));
        Assert.Contains("Active Nodes: 2\n", Run("gui"));
        // LoadUrl given a local file path builds a new asset instead of reusing the old one.
        Run("send Streaming LoadUrl " + Path.Combine(Dir, "lod-meta.json"));
        Assert.NotSame(asset, renderer.StreamableAsset);
        Assert.True(Until(() => renderer.SplatCount == 20 && Nodes(renderer.StreamableAsset, 2)));
        Run("send Streaming LoadUrl " + url); // the folder: its lod-meta.json is loaded
        Assert.True(Until(() => renderer.SplatCount == 20 && Nodes(renderer.StreamableAsset, 2)));

        // A standalone asset with its own config and probe camera, driven by explicit Update calls
        // instead of by the renderer.
        var file = ScriptableObject.CreateInstance<SogStreamableAsset>();
        file.CustomConfig = new SogStreamingConfig();
        file.TargetCamera = new GameObject("Probe").AddComponent<Camera>();
        file.LoadFromFile(Path.Combine(Dir, "lod-meta.json"));
        Assert.True(Until(() => file.IsLoaded));
        // The LOD range 4..5 lies beyond the three LOD levels. After a second of Update calls (the
        // Until condition never turns true), nothing is visible.
        file.SetLodRange(4, 5);
        file.PreloadAround(Vector3.zero, 5f);
        Until(() => { file.Update(); return false; }, 1f);
        Assert.Equal(0, file.GetVisibleSplatCount());
        // With the range widened to 0 and the camera at z -10, both cells show at LOD 0, 80
        // splats. With custom distances 5 and 50 and the camera at z -12, the 10-splat LODs are
        // chosen, 20 splats.
        file.SetLodRange(0, 5);
        file.TargetCamera.transform.position = new Vector3(0, 1, -10);
        file.Update();
        Assert.Equal(80, file.GetVisibleSplatCount());
        file.SetLodDistances(new[] { 5f, 50f });
        file.TargetCamera.transform.position = new Vector3(0, 1, -12);
        file.Update();
        Assert.Equal(20, file.GetVisibleSplatCount());
        // Unload clears both the loaded state and the visible count.
        file.Unload();
        Assert.False(file.IsLoaded);
        Assert.Equal(0, file.GetVisibleSplatCount());
    }

    [Fact]
    public void DecodesImages()
    {
        // Pixel i of the 3x2 texture has red i*40, and SetPixels32 fills the bottom row (indexes
        // 0..2) first.
        var tex = new Texture2D(3, 2, TextureFormat.RGBA32, false);
        tex.SetPixels32(Enumerable.Range(0, 6).Select(i => new Color32((byte)(i * 40), 7, 9, 200)).ToArray());
        byte[] png = tex.EncodeToPNG();
        byte[] rgba = SogWebPDecoder.Decode(png, out int w, out int h); // top row first: the texture's row 1, then row 0
        // Decode returns 3*2*4 = 24 bytes. Byte 16 is output pixel 4, which is output row 1,
        // column 1. That is texture row 0, column 1, index 1, whose red is 40.
        Assert.Equal((3, 2, 24, 40), (w, h, rgba.Length, (int)rgba[16]));
        byte[] pixels = Enumerable.Range(0, 24).Select(i => (byte)(i * 10)).ToArray();
        byte[] webp = Sdcb.SimdCodecs.Webp.WebpEncoder.EncodeLossless(pixels, 3, 2, Sdcb.SimdCodecs.Abstractions.PixelFormat.Rgba32);
        // A lossless WebP of top-first bytes decodes back to the same 24 bytes, so Decode gives
        // top-first order for WebP as it does for PNG.
        Assert.Equal(pixels, SogWebPDecoder.Decode(webp, out w, out h));
        // Byte 20 is the red of top-first pixel 5, the bottom row's last pixel, which the texture
        // holds at index 2.
        Assert.Equal(pixels[20], SogWebPDecoder.DecodeToTexture(webp).GetPixels32()[2].r); // bottom row first in the texture
        Assert.Equal(200, SogWebPDecoder.DecodeToColors(png, out w, out h)[5].a);
        Assert.Equal((3, 2), (SogWebPDecoder.DecodeToTexture(png).width, SogWebPDecoder.DecodeToTexture(png).height));
        // Four junk bytes and null input both yield null from the decode entry points instead of
        // throwing.
        byte[] junk = { 1, 2, 3, 4 };
        Assert.Null(SogWebPDecoder.Decode(junk, out w, out h));
        Assert.Null(SogWebPDecoder.DecodeToColors(junk, out w, out h));
        Assert.Null(SogWebPDecoder.DecodeToTexture(junk));
        Assert.Null(SogWebPDecoder.Decode(null, out w, out h));

        // Builds a 30-byte RIFF/WEBP header. The chunk tag lands at offset 12, and bytes 24..26
        // and 27..29 hold little-endian 24-bit width and height minus one: 0x027f = 639 and 0x01df
        // = 479, read back as 640x480.
        byte[] Header(string chunk)
        {
            var b = new byte[30];
            System.Text.Encoding.ASCII.GetBytes("RIFF").CopyTo(b, 0);
            System.Text.Encoding.ASCII.GetBytes("WEBP" + chunk).CopyTo(b, 8);
            b[24] = 0x7f; b[25] = 0x02; b[27] = 0xdf; b[28] = 0x01;
            return b;
        }
        Assert.True(SogWebPDecoder.GetDimensions(Header("VP8X"), out w, out h));
        Assert.Equal((640, 480), (w, h));
        // The same bytes under a VP8L or 'VP8 ' tag, a header cut to 29 bytes, and a PNG are all
        // rejected.
        Assert.False(SogWebPDecoder.GetDimensions(Header("VP8L"), out _, out _));
        Assert.False(SogWebPDecoder.GetDimensions(Header("VP8 "), out _, out _));
        Assert.False(SogWebPDecoder.GetDimensions(Header("VP8X").Take(29).ToArray(), out _, out _));
        Assert.False(SogWebPDecoder.GetDimensions(png, out _, out _));
    }

    [Fact]
    public void ReportsStreamingErrors()
    {
        File.WriteAllText(Path.Combine(Dir, "lod-meta.json"), LodMeta);
        // Only a0.sog exists, and it is not a zip, so every other bundle answers 404.
        File.WriteAllText(Path.Combine(Dir, "a0.sog"), "not a zip");
        using var server = Serve(Dir, out string url);
        // The initial URL points at a missing folder, so the demo logs a load failure.
        Build("--lod-meta", url + "missing/lod-meta.json");
        Assert.True(Until(() => EngineHost.Logs.Any(l => l.message.Contains("[SogStreamingDemo] Failed to load asset"))));
        Run("send Streaming LoadUrl " + url + "lod-meta.json");
        // The bad zip (extractor error) and the missing b0.sog are both logged as errors, and
        // nothing is rendered.
        Assert.True(Until(() => EngineHost.Logs.Any(l => l.type == LogType.Error && l.message.Contains("[SogDataExtractor]"))
            && EngineHost.Logs.Any(l => l.type == LogType.Error && l.message.Contains("b0.sog"))));
        Assert.Equal(0u, Find<StreamableGsplatRenderer>("Streaming").SplatCount);
        // Direct extractor calls return null for non-zip bytes and for null input.
        Assert.Null(SogDataExtractor.ExtractFromZip(new byte[] { 1, 2, 3 }));
        Assert.Null(SogDataExtractor.DecodeToSplatData(null));
    }
}
