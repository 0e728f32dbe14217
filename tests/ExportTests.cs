/*
 * Drives the splat exporter end to end through scene commands. WritePly writes a binary PLY of 200
 * grid points, three of them invalid, and Build loads it; Run sets the exporter path and sends the
 * export messages. The first test opens the resulting zip, checks meta.json and the image headers,
 * then decodes the data back and requires exactly the 197 kept points with codebook-nearest
 * values. The second checks that automatic processing writes a .rad beside the PLY but pushes
 * nothing until ExportAndPushToQuestDirect is sent. The third checks that no file is written when
 * the renderer has no splats, there is no renderer, or no path is set.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Gsplat.Streaming;
using Newtonsoft.Json.Linq;
using Obnelin;
using UnityEngine;
using Xunit;

// SOG export of the splat renderer, then build-lod.exe and adb push to the Quest (stand-ins).
public class ExportTests : SceneTest
{
    /// <summary>
    /// Builds a 10 x 5 x 4 grid: x steps 0.1 from -0.5, y steps 0.2, z steps 0.3 from 1. For
    /// example, i = 57 gives (0.2, 0, 1.3). Points 3 and 40 then get a NaN coordinate and point 77
    /// is moved to x = 5000; these are the three the tests expect the export to drop. Grid spacing
    /// of at least 0.1 keeps the later 2e-3 position matching unambiguous.
    /// </summary>
    static Vector3[] Points()
    {
        var p = Enumerable.Range(0, 200).Select(i => new Vector3(i % 10 * 0.1f - 0.5f, i / 10 % 5 * 0.2f, i / 50 * 0.3f + 1f)).ToArray();
        p[3].x = p[40].y = float.NaN;
        p[77] = new Vector3(5000f, 0f, 0f);
        return p;
    }

    /// <summary>
    /// The header declares 14 float properties, and each vertex writes exactly 14 floats: the
    /// position plus the 11 from Values. BinaryWriter always writes little-endian, which matches
    /// the declared format. The path is returned so the call can nest inside Build.
    /// </summary>
    string WritePly(string path, Vector3[] pts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var props = new[] { "x", "y", "z", "f_dc_0", "f_dc_1", "f_dc_2", "opacity", "scale_0", "scale_1", "scale_2", "rot_0", "rot_1", "rot_2", "rot_3" };
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes($"ply\nformat binary_little_endian 1.0\nelement vertex {pts.Length}\n" + string.Concat(props.Select(p => $"property float {p}\n")) + "end_header\n"));
            for (int i = 0; i < pts.Length; i++)
                foreach (float v in new[] { pts[i].x, pts[i].y, pts[i].z }.Concat(Values(i))) w.Write(v);
        }
        return path;
    }

    // Varied colours and log scales, with repeats: f_dc_0..2, opacity, scale_0..2, rot_0..3.
    static float[] Values(int i) => new[] { i % 7 * 0.1f, i % 11 * 0.05f, i % 13 * 0.03f, 1f, -3f - i % 9 * 0.5f, -2f - i % 17 * 0.3f, -4f + i % 5 * 0.1f, 1f, 0f, 0f, 0f };

    // The value read back is the codebook entry nearest the one written.
    static void Nearest(JToken codebook, float written, float read) => Assert.True(Math.Abs(read - written) <= codebook.Min(c => Math.Abs((float)c - written)) + 1e-4f, $"{read} for {written}");

    /// <summary>
    /// In a PNG, the 8-byte signature, a 4-byte chunk length and the IHDR tag come first, so the
    /// width sits at offset 16 and the height at 20, both big-endian.
    /// </summary>
    static int BigEndianInt32(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    [Fact]
    public void ExportLodsRuntimeWritesSog()
    {
        var pts = Points();
        Build("--ply", WritePly(Path.Combine(Dir, "in.ply"), pts));
        string sog = Path.Combine(Dir, "out.sog");
        Run($"set Splat SogMultiLodExporter.path {sog}");
        Run("send Splat ExportLodsRuntime");
        // Drops the two NaN points and the outlier, leaving 197.
        var kept = pts.Where((p, i) => i != 3 && i != 40 && i != 77).ToArray();
        JObject meta;
        using (var zip = ZipFile.OpenRead(sog))
        {
            meta = JObject.Parse(new StreamReader(zip.GetEntry("meta.json").Open()).ReadToEnd());
            Assert.Equal(2, (int)meta["version"]);
            Assert.Equal(kept.Length, (int)meta["count"]);
            Assert.Equal(3, meta["means"]["mins"].Count());
            Assert.Equal(3, meta["means"]["maxs"].Count());
            Assert.Equal(256, meta["scales"]["codebook"].Count());
            Assert.Equal(256, meta["sh0"]["codebook"].Count());
            foreach (var name in new[] { "means_l", "means_u", "scales", "quats", "sh0" })
            {
                // 24 bytes are enough for the signature (bytes 1 to 3 spell PNG) and the IHDR
                // size. Despite the .webp names, each entry must hold PNG data with both sides a
                // multiple of 4 and room for every kept splat. ReadExactly throws if an entry is
                // shorter.
                var png = new byte[24];
                zip.GetEntry(name + ".webp").Open().ReadExactly(png);
                Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
                Assert.True(BigEndianInt32(png, 16) % 4 == 0 && BigEndianInt32(png, 20) % 4 == 0 && BigEndianInt32(png, 16) * BigEndianInt32(png, 20) >= kept.Length);
            }
            var means = new MemoryStream(); // splat 0 is the top-left pixel; the unused ones are last
            zip.GetEntry("means_l.webp").Open().CopyTo(means);
            byte[] px = SogWebPDecoder.Decode(means.ToArray(), out _, out _);
            // px[3] and px[^1] are the fourth and final bytes of the decoded buffer. The first
            // splat must put 255 there, and the padding after the last splat must put 0.
            Assert.Equal((255, 0), (px[3], px[^1]));
        }
        var back = SogDataExtractor.DecodeToSplatData(SogDataExtractor.ExtractFromZip(File.ReadAllBytes(sog)));
        Assert.Equal(kept.Length, back.Count);
        // Together with the equal count above, checking both directions means every kept point
        // returns and nothing else appears. The 2e-3 tolerance is far below the 0.1 grid spacing,
        // so each decoded position can match only one input.
        Assert.All(back.Positions, p => Assert.Contains(kept, k => (k - p).magnitude < 2e-3f));
        Assert.All(kept, k => Assert.Contains(back.Positions, p => (k - p).magnitude < 2e-3f));
        for (int i = 0; i < back.Count; i++)
        {
            float[] v = Values(Array.FindIndex(pts, k => (k - back.Positions[i]).magnitude < 2e-3f)), s = { back.Scales[i].x, back.Scales[i].y, back.Scales[i].z }, c = { back.Colors[i].x, back.Colors[i].y, back.Colors[i].z };
            // Values holds f_dc at 0..2 and log scales at 4..6. Decoded scales go back to log form
            // through Mathf.Log; colours are compared as read. For example, point 1 wrote scale_0
            // = -3.5, so the read log must be the scales codebook entry nearest -3.5.
            for (int k = 0; k < 3; k++) { Nearest(meta["scales"]["codebook"], v[4 + k], Mathf.Log(s[k])); Nearest(meta["sh0"]["codebook"], v[k], c[k]); }
        }
    }

    [Fact]
    public void ExportAndPushToQuestDirectSendsRad()
    {
        string train = Path.Combine(Dir, "train"), quest = Path.Combine(Dir, "quest");
        // Points the device file system at a folder under Dir; the pushed file is expected at
        // quest/sdcard/Download.
        Environment.SetEnvironmentVariable("ADB_DEVICE_DIR", quest);
        string ply = WritePly(Path.Combine(train, "splatara.ply"), Points());
        // A second, smaller PLY in the same folder. The final byte comparison with splatara.ply
        // shows the push picks that file and not this one.
        WritePly(Path.Combine(train, "a_live_cloud.ply"), Points().Take(10).ToArray());
        Build("--ply", ply);
        Run($"set TabContent WindowsFolderPicker._lastExportedPath {train}");
        Run("set TabContent AutomaticProcessing.IsAutomaticProcessing true");
        Run($"set Splat SogMultiLodExporter.path {Path.Combine(train, "auto.sog")}");
        Run("send Splat ExportLodsRuntime");
        Assert.True(Until(() => EngineHost.Logs.Any(l => l.message.StartsWith("[RAD]"))));
        Assert.True(File.Exists(Path.Combine(train, "splatara.rad")));
        // A short wait of 1f must end without the device folder appearing, so automatic export
        // alone pushes nothing.
        Assert.False(Until(() => Directory.Exists(quest), 1f));
        // Clears the exporter path. The push is then expected to write splatara.sog into the train
        // folder itself.
        Run("set Splat SogMultiLodExporter.path ");
        Run("send Splat ExportAndPushToQuestDirect");
        string rad = Path.Combine(quest, "sdcard", "Download", "splatara.rad");
        Assert.True(Until(() => File.Exists(rad)));
        Assert.True(File.Exists(Path.Combine(train, "splatara.sog")));
        // The pushed .rad must be byte-for-byte the splatara.ply written above.
        Assert.Equal(File.ReadAllBytes(ply), File.ReadAllBytes(rad));
    }

    [Fact]
    public void NothingWrittenWithoutRendererSplatsOrPath()
    {
        // No PLY is given, so the renderer has no splats even though a path is set below.
        Build();
        string sog = Path.Combine(Dir, "out.sog");
        Run($"set Splat SogMultiLodExporter.path {sog}");
        Run("send Splat ExportLodsRuntime");
        // An exporter on a fresh GameObject has no renderer at all, so calling ExportLodsRuntime
        // directly must also write nothing.
        var bare = new GameObject("Bare").AddComponent<SogMultiLodExporter>();
        bare.path = sog;
        bare.ExportLodsRuntime();
        Assert.False(File.Exists(sog));
        EngineHost.Reset();
        Build("--ply", WritePly(Path.Combine(Dir, "in.ply"), Points()));
        Run("send Splat ExportLodsRuntime");
        Run("send Splat ExportAndPushToQuestDirect");
        // The scene now has splats but no exporter path, so both messages must log this error
        // instead of writing.
        Assert.Contains(EngineHost.Logs, l => l.type == LogType.Error && l.message.Contains("Chemin d'export introuvable"));
        // Only the top level of Dir is listed; it must hold the input PLY and nothing else.
        Assert.Equal(new[] { "in.ply" }, Directory.GetFiles(Dir).Select(Path.GetFileName));
    }
}
