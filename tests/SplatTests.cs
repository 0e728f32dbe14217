/*
 * Writes synthetic 3D Gaussian splat PLY files and checks what RuntimePlyLoader and the Splat
 * renderer make of them, then exports to .obnelin and reads the result back with ObnelinLoader.
 * Pos lays out 80 splats over two 1 m grid cells, so the export must produce two chunks of 40, and
 * Rest gives each splat's rest coefficients distinct values. The viewer test moves the main camera
 * and steps the engine to see which chunks and LODs are drawn. Small hand-built .obnelin files
 * check the loaders' refusals.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Gsplat;
using Obnelin;
using UnityEngine;
using Xunit;

// A 3DGS PLY into the splat renderer, its .obnelin export, and the .obnelin viewer's LOD streaming.
public class SplatTests : SceneTest
{
    const int N = 80; // two 1 m cells of 40 splats

    /// <summary>
    /// Splats 0-39 fall in x 0..1 and 40-79 in x 1..2; within a cell, i%5, i/5%4 and i/20%2 give
    /// 5x4x2 = 40 distinct spots. Splat 41: x = 1 + 0.05 + 1*0.2 = 1.25, y = 0.05 + 0*0.25 = 0.05,
    /// z = 0.1 + 0*0.5 = 0.1.
    /// </summary>
    static Vector3 Pos(int i) => new Vector3(i / 40 + 0.05f + i % 5 * 0.2f, 0.05f + i / 5 % 4 * 0.25f, 0.1f + i / 20 % 2 * 0.5f);

    /// <summary>
    /// Distinct for each splat and coefficient: Rest(5, 8) = 0.08 + 0.005 = 0.085.
    /// </summary>
    static float Rest(int i, int k) => k * 0.01f + i * 0.001f;

    string WritePly(int n = N, int cut = 0)
    {
        string path = Path.Combine(Dir, "scene.ply");
        // 23 float properties per vertex: position, three DC colour terms, nine rest terms,
        // opacity, three scales and four rotation values.
        var props = new[] { "x", "y", "z", "f_dc_0", "f_dc_1", "f_dc_2" }.Concat(Enumerable.Range(0, 9).Select(k => "f_rest_" + k))
            .Concat(new[] { "opacity", "scale_0", "scale_1", "scale_2", "rot_0", "rot_1", "rot_2", "rot_3" });
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("ply\nformat binary_little_endian 1.0\nelement vertex " + n + "\n"
                + string.Concat(props.Select(p => "property float " + p + "\n")) + "end_header\n"));
            for (int i = 0; i < n; i++)
            {
                Vector3 p = Pos(i);
                // DC colour 0.1, 0.2, 0.3, opacity 0.5, scales -2, -3, -4 and rotation (1, 0, 0,
                // 0) are the same for every splat.
                foreach (float v in new[] { p.x, p.y, p.z, 0.1f, 0.2f, 0.3f }.Concat(Enumerable.Range(0, 9).Select(k => Rest(i, k)))
                    .Concat(new[] { 0.5f, -2f, -3f, -4f, 1f, 0f, 0f, 0f }))
                    w.Write(v);
            }
        }
        // cut removes that many bytes from the end, leaving the last vertex incomplete.
        if (cut > 0) using (var fs = File.OpenWrite(path)) fs.SetLength(fs.Length - cut);
        return path;
    }

    // Builds the scene with the PLY loaded and exports it through the save dialog (which proposes splat.obnelin in the current folder).
    string Export()
    {
        Build("--ply", WritePly());
        // The current folder is switched to Dir only around the export and restored in finally
        // even if it throws.
        string cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Dir);
        try { Run("send Splat ExportObnelin"); }
        finally { Directory.SetCurrentDirectory(cwd); }
        return Path.Combine(Dir, "splat.obnelin");
    }

    static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-3f;

    [Fact]
    public void PlyLoadsIntoRendererAndCountLabel()
    {
        string ply = WritePly();
        Build("--ply", ply);
        var r = Find<GsplatRenderer>("Splat");
        Assert.Equal((uint)N, r.SplatCount);
        Assert.True(r.Valid);
        Assert.Equal(Pos(41), r.GetPositions()[41]);
        // Scales come out as exp of the stored -2, -3, -4, and alpha as the sigmoid of opacity
        // 0.5.
        Assert.Equal(Mathf.Exp(-3f), r.GetScales()[7].y, 5);
        Assert.Equal(new Vector4(0.1f, 0.2f, 0.3f, 1f / (1f + Mathf.Exp(-0.5f))), r.GetColors()[3]);
        Assert.Equal(new Vector4(1, 0, 0, 0), r.GetRotations()[9]);
        // The loaded SH array holds 45 values per splat, so 5*45+8 is splat 5's ninth rest value.
        Assert.Equal(Rest(5, 8), RuntimePlyLoader.LoadPly(ply).SHs[5 * 45 + 8]);
        Assert.Contains("SplatCount text=\"80 Splats\"", Run("show Splat"));

        // Double positions and byte colours: each property is read at its own size.
        string mixed = Path.Combine(Dir, "mixed.ply");
        using (var w = new BinaryWriter(File.Create(mixed)))
        {
            w.Write(Encoding.ASCII.GetBytes("ply\nformat binary_little_endian 1.0\nelement vertex 2\nproperty double x\nproperty double y\nproperty double z\n"
                + "property uchar red\nproperty uchar green\nproperty uchar blue\nproperty float f_dc_0\nproperty float opacity\nend_header\n"));
            // Each vertex is 35 bytes: three 8-byte doubles, three colour bytes and two floats; x
            // is 1.5 then 2.5.
            for (int i = 0; i < 2; i++) { w.Write(1.5 + i); w.Write(2.5); w.Write(3.5); w.Write(new byte[] { 10, 20, 30 }); w.Write(0.25f); w.Write(0f); }
        }
        var m = RuntimePlyLoader.LoadPly(mixed);
        Assert.Equal(new Vector3(2.5f, 2.5f, 3.5f), m.Positions[1]);
        // Colour comes from f_dc_0 with the other channels at 0, opacity 0 gives alpha 0.5, and
        // the uchar colours do not appear.
        Assert.Equal(new Vector4(0.25f, 0, 0, 0.5f), m.Colors[1]);
    }

    [Fact]
    public void ExportWritesChunkedLodFile()
    {
        string file = Export();
        Assert.Contains(EngineHost.Logs, l => l.message.Contains("Export Success V2! " + file));
        // 20-byte header, 44 bytes per chunk entry, and per chunk a 4-byte LOD count, three 8-byte
        // LOD entries and 40 splats of 28 bytes: 20 + 88 + 2 x 1148 = 2404.
        Assert.Equal(20 + 2 * 44 + 2 * (4 + 3 * 8 + 40 * 28), new FileInfo(file).Length);
        var f = ObnelinLoader.ParseHeader(file);
        Assert.Equal((0x544C5053u, 2u, (uint)N, 2u, 1f), (f.header.magic, f.header.version, f.header.totalSplatCount, f.header.chunkCount, f.header.gridSize));
        for (int c = 0; c < 2; c++)
        {
            var info = f.chunks[c];
            Assert.Equal((c, 0, 0, 40u), (info.x, info.y, info.z, info.splatCount));
            // Chunk c's bounds lie inside grid cell c, as Pos places them.
            Assert.True(info.boundsMinX >= c && info.boundsMaxX < c + 1 && info.boundsMaxY < 1 && info.boundsMaxZ < 1);
            var chunk = ObnelinLoader.LoadChunk(file, info);
            // Each chunk carries three LODs of 40, 20 and 10 splats.
            Assert.Equal(new uint[] { 40, 20, 10 }, chunk.lodInfos.Select(l => l.splatCount));
            ObnelinLoader.UnpackToArrays(chunk.data, 40, out var pos, out var col, out var scl, out var rot);
            var expected = Enumerable.Range(c * 40, 40).Select(Pos).ToList();
            // Positions are accepted in any order, each matched to an expected position within 1
            // mm.
            Assert.All(pos, p => Assert.Contains(expected, e => Near(e, p)));
            Assert.Equal(40, pos.Distinct().Count());
            // Scale and colour survive packing to within 0.001.
            Assert.Equal(Mathf.Exp(-2f), scl[0].x, 3);
            Assert.Equal(0.2f, col[0].y, 3);
        }
    }

    [Fact]
    public void ViewerStreamsChunksWithLodsByDistance()
    {
        string file = Export();
        var r = Find<GsplatRenderer>("Splat");
        var vis = Find<ObnelinVisualizer>("Splat");
        Run("set Splat ObnelinVisualizer.filePath " + file);
        Run("send Splat LoadFile");
        Assert.Equal((N, 2), (vis.totalSplats, vis.chunkCount));
        // GetPositions holds all 80 loaded positions while SplatCount counts only those drawn.
        Assert.Equal(N, r.GetPositions().Length);
        Assert.Equal(20u, r.SplatCount); // camera ~10 m away: LOD 2, 10 of each chunk's 40
        Assert.Contains("\"20 Splats\"", Run("show Splat"));

        var cam = Camera.main.transform;
        // About 3 m in front of the cells, both chunks are drawn at LOD 0.
        cam.position = new Vector3(1, 0.5f, -3);
        EngineHost.Step();
        Assert.Equal((uint)N, r.SplatCount); // LOD 0
        var all = Enumerable.Range(0, N).Select(Pos).ToList();
        Assert.All(r.GetPositions(), p => Assert.Contains(all, e => Near(e, p)));

        cam.position = new Vector3(1, 0.5f, -8);
        EngineHost.Step();
        Assert.Equal(40u, r.SplatCount); // LOD 1

        Run("set Splat ObnelinVisualizer.manualLOD true");
        Run("set Splat ObnelinVisualizer.forcedLOD 2");
        cam.position = new Vector3(1, 0.5f, -3);
        EngineHost.Step();
        Assert.Equal(20u, r.SplatCount);

        cam.rotation = Quaternion.Euler(0, 180, 0); // turned away without moving: nothing in view
        EngineHost.Step();
        // Turned away from the cells, no chunk is in view even with the LOD forced.
        Assert.Equal(0u, r.SplatCount);
        cam.rotation = Quaternion.identity;

        cam.position = new Vector3(1, 0.5f, -100);
        EngineHost.Step();
        // At 100 m neither chunk is drawn.
        Assert.Equal(0u, r.SplatCount);
        Assert.Equal(0, vis.visibleSplatCount);

        Run("set Splat ObnelinVisualizer.dynamicStreaming false"); // every chunk loaded up front, even 100 m away
        Run("send Splat LoadFile");
        Assert.Equal(20u, r.SplatCount); // forced LOD 2 of both
    }

    // A one-chunk .obnelin file: header, chunk table, one LOD, one 28-byte splat.
    string Obn(uint magic = 0x544C5053, uint version = 2, uint chunks = 1, uint splats = 1, uint lods = 1)
    {
        string path = Path.Combine(Dir, "t.obnelin");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // Header: magic, version, total splat count 1, chunk count, then grid size 1 as a
            // float: 20 bytes.
            foreach (uint v in new[] { magic, version, 1u, chunks }) w.Write(v);
            w.Write(1f);
            // Chunk entry: nine zero ints for grid position and bounds, then its splat count and
            // offset 64, which is right after the 20-byte header and this 44-byte entry.
            for (int i = 0; i < 9; i++) w.Write(0);
            w.Write(splats); w.Write(64u);
            // LOD count, one LOD entry of 1 and 0, then the single 28-byte splat.
            w.Write(lods); w.Write(1u); w.Write(0u);
            w.Write(new byte[28]);
        }
        return path;
    }

    static string Refusal(Action a) => Assert.ThrowsAny<Exception>(a).Message;

    [Fact]
    public void LoadersRefuseBrokenFiles()
    {
        Build("--ply", Path.Combine(Dir, "missing.ply"));
        Assert.Contains(EngineHost.Logs, l => l.type == LogType.Error && l.message.Contains("missing.ply"));
        Assert.Equal(0u, Find<GsplatRenderer>("Splat").SplatCount);
        // A PLY with no vertices and one cut 4 bytes short both load as null.
        Assert.Null(RuntimePlyLoader.LoadPly(WritePly(0)));
        Assert.Null(RuntimePlyLoader.LoadPly(WritePly(N, 4)));

        // A well-formed file loads one chunk whose data holds exactly one element.
        Assert.Single(ObnelinLoader.LoadChunk(Obn(), ObnelinLoader.ParseHeader(Obn()).chunks[0]).data);
        Assert.Contains("Magic", Refusal(() => ObnelinLoader.ParseHeader(Obn(magic: 1))));
        Assert.Contains("Version 3", Refusal(() => ObnelinLoader.ParseHeader(Obn(version: 3))));
        // The file holds only one chunk entry, and a count of 9 is refused.
        Assert.Contains("Chunk count 9", Refusal(() => ObnelinLoader.ParseHeader(Obn(chunks: 9))));
        Assert.Contains("splat counts", Refusal(() => ObnelinLoader.ParseHeader(Obn(splats: 99))));
        string path = Obn(splats: 3);
        var chunk = ObnelinLoader.ParseHeader(path).chunks[0];
        Assert.Contains("Chunk splat count 3", Refusal(() => ObnelinLoader.LoadChunk(path, chunk)));
        // 999 is past the end of the 104-byte file, and loading the chunk is refused.
        chunk.fileOffset = 999;
        Assert.Contains("offset", Refusal(() => ObnelinLoader.LoadChunk(path, chunk)));
        path = Obn(lods: 0);
        // A chunk with no LODs is refused when loaded.
        Assert.Contains("LOD count 0", Refusal(() => ObnelinLoader.LoadChunk(path, ObnelinLoader.ParseHeader(path).chunks[0])));
    }
}
