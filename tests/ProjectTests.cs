/*
 * Drives the built scene through typed input lines to check first-run setup, project loading, the
 * image timeline, COLMAP editing, collider export, scan splitting and camera controls. Each test
 * writes its fixtures under the per-test folder from SceneTest: Scan lays out COLMAP text files
 * plus noise images, while Zip and Serve provide a module archive over HTTP. Run sends a command
 * and steps one frame, and Until keeps stepping until a condition holds. Work started by a command
 * is therefore awaited with Until before its results are checked. Loaded and Open wait for the
 * scan list's loading bar to hide before returning the loader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// First-run setup, opening a scan project and what the loaded project offers.
public class ProjectTests : SceneTest
{
    /// <summary>
    /// Project folder that Scan writes into and Open loads; it sits inside the per-test folder, so
    /// Dispose removes it.
    /// </summary>
    string Root => Path.Combine(Dir, "proj");
    /// <summary>
    /// Collider file that export writes into each scan folder; tests check whether it exists to see
    /// which scans were exported.
    /// </summary>
    static string Glb(string scan) => Path.Combine(scan, "scan_collider.glb");
    static GameObject[] Frusts => GameObject.FindGameObjectsWithTag("Frust");
    /// <summary>
    /// Counts captured log messages that contain the text; ToArray copies the log list before
    /// counting.
    /// </summary>
    static int Logged(string text) => EngineHost.Logs.ToArray().Count(l => l.message.Contains(text));

    // A COLMAP scan: one PINHOLE camera, a pose per image, point 1 seen by every image and one more point seen by each image alone.
    string Scan(string name, params string[] images)
    {
        string d = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        // COLMAP camera line: id 1, PINHOLE model, 64x48, focal lengths 50 and 50, principal point
        // (32, 24).
        File.WriteAllText(Path.Combine(d, "cameras.txt"), "# cameras\n1 PINHOLE 64 48 50 50 32 24\n");
        var img = new StringBuilder("# images\n");
        // Point 1 sits at the origin, red, with error 0.1, and its track lists every image with 2D
        // index 0; for three images the line ends " 1 0 2 0 3 0".
        var pts = new StringBuilder("# points\n1 0 0 0 255 0 0 0.1" + string.Concat(images.Select((_, i) => $" {i + 1} 0")) + "\n");
        for (int i = 0; i < images.Length; i++)
        {
            // Image line: id i+1, identity quaternion 1 0 0 0, translation (i, 0, 0), camera 1,
            // then the name; the next line is one 2D observation at (10, 10) of point 1, which is
            // why every track uses 2D index 0.
            img.Append($"{i + 1} 1 0 0 0 {i} 0 0 1 {images[i]}\n10 10 1\n");
            // Point i+2 lies at (i, 1, 2), green, seen only by image i+1; with a.png, b.tga and
            // c.jpg this gives points 2, 3 and 4, four points in all.
            pts.Append($"{i + 2} {i} 1 2 0 255 0 0.1 {i + 1} 0\n");
            File.WriteAllBytes(Path.Combine(d, images[i]), Image(images[i]));
        }
        File.WriteAllText(Path.Combine(d, "images.txt"), img.ToString());
        File.WriteAllText(Path.Combine(d, "points3D.txt"), pts.ToString());
        return d;
    }

    // Noise images, 4:3: PNG 64x48, TGA 40x30 (raw 24-bit), JPG 80x60.
    static byte[] Image(string name)
    {
        // Width picks the format's size and h keeps 4:3: 64 gives 48, 40 gives 30 and 80 gives 60.
        int w = name.EndsWith(".tga") ? 40 : name.EndsWith(".jpg") ? 80 : 64, h = w * 3 / 4;
        var r = new System.Random(w);
        var px = Enumerable.Range(0, w * h).Select(_ => new Color32((byte)r.Next(256), (byte)r.Next(256), (byte)r.Next(256), 255)).ToArray();
        if (name.EndsWith(".tga"))
        {
            var b = new byte[18 + px.Length * 3];
            // TGA header fields: image type 2 (uncompressed true colour), width and height in the
            // low bytes of their 16-bit fields, 24 bits per pixel; the high bytes stay 0 because
            // both sizes are under 256.
            b[2] = 2; b[12] = (byte)w; b[14] = (byte)h; b[16] = 24;
            // Pixels follow the 18-byte header as blue, green, red triples.
            for (int i = 0; i < px.Length; i++) { b[18 + 3 * i] = px[i].b; b[19 + 3 * i] = px[i].g; b[20 + 3 * i] = px[i].r; }
            return b;
        }
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.SetPixels32(px);
        return name.EndsWith(".jpg") ? t.EncodeToJPG() : t.EncodeToPNG();
    }

    /// <summary>
    /// Sends the input line, then steps until the scan list's loading bar is hidden, failing the
    /// test if Until times out; the loader is looked up only after loading has finished.
    /// </summary>
    static ColmapLoader Loaded(string inputLine)
    {
        Run(inputLine);
        var bar = Find<QuestWatcherUI>("ScanList").loadingBar.gameObject;
        Assert.True(Until(() => !bar.activeSelf));
        return Find<ColmapLoader>("Loader");
    }

    ColmapLoader Open() => Loaded("send Loader LoadProjectFolder " + Root);

    /// <summary>
    /// A thumbnail counts as selected when its StrokeFrame child is at full scale; names come out
    /// in timeline order, comma-separated, so a whole selection can be compared as one string.
    /// </summary>
    static string Selected(ColmapLoader l) => string.Join(",", l.scrollContent.Cast<Transform>().Where(t => t.Find("StrokeFrame").localScale == Vector3.one).Select(t => t.name));

    // Serves one file on 127.0.0.1, answering 206 to ranges when asked to, else 200 with the whole file; keeps the status codes sent.
    static HttpListener Serve(byte[] file, bool ranges, List<int> codes, out string url)
    {
        var server = Serve(c =>
        {
            string range = c.Request.Headers["Range"];
            int from = 0, to = file.Length - 1;
            if (ranges && range != null)
            {
                // Substring(6) drops the "bytes=" prefix: for "bytes=0-99" on a 1000-byte file,
                // from is 0, to is 99 and Content-Range reads "bytes 0-99/1000".
                var r = range.Substring(6).Split('-');
                // The end is clamped to the last byte, so a range reaching past the end returns
                // only the bytes that exist.
                from = int.Parse(r[0]); to = Math.Min(to, int.Parse(r[1]));
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", $"bytes {from}-{to}/{file.Length}");
            }
            // The code is recorded before the body is written: 206 after a range, otherwise the
            // response's default 200; the lock is needed because each request is answered on its
            // own task.
            lock (codes) codes.Add(c.Response.StatusCode);
            // The length counts from..to inclusive; without a range that is the whole file.
            c.Response.ContentLength64 = to - from + 1;
            c.Response.OutputStream.Write(file, from, to - from + 1);
            c.Response.Close();
        }, out url);
        // The listener answers every path under its prefix, so this suffix only names the
        // download.
        url += "module.zip";
        return server;
    }

    static byte[] Zip(params string[] entries)
    {
        // leaveOpen keeps the stream readable after the archive is disposed; disposing the archive
        // writes its central directory, so ToArray must come after the using block.
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var e in entries)
                using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write(new string('x', 500) + e);
        return ms.ToArray();
    }

    /// <summary>
    /// With ranges the server honours Range and the archive is well formed; without, it sends
    /// whole-file 200 replies and the archive also holds ../evil.txt, whose path leads out of the
    /// extraction folder.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Setup_MovesCapturesDownloadsUnzipsAndOpensProject(bool ranges)
    {
        string data = EngineHost.PersistentDataPath, install = Path.Combine(Dir, "install"), mods = Path.Combine(install, "BraneniaScanModules");
        // A capture left in persistent data, which setup is expected to move under mods.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "capture", "scan1")).FullName, "f.bin"), "x");
        var codes = new List<int>();
        using var server = Serve(ranges ? Zip("tool/readme.txt") : Zip("tool/readme.txt", "../evil.txt"), ranges, codes, out string url);
        // The module URL and the folder name tools are passed to Build, and the archive's contents
        // are expected under mods/tools.
        Build("--module", url, "tools");
        var setup = Find<WindowsContentManager>("Setup");
        Assert.Equal(Vector3.one, setup.transform.localScale);
        Run("set InstallLocation TMP_InputField.text " + install);
        Run("send Setup OnClickStart");
        // Setup hides its window by scaling it to zero once it ends, whether it succeeded or
        // failed.
        Assert.True(Until(() => setup.transform.localScale == Vector3.zero));
        // tool/readme.txt, the first entry, is extracted in both cases, so it stays on disk even
        // when a later entry is refused.
        Assert.True(File.Exists(Path.Combine(mods, "tools", "tool", "readme.txt")));
        Assert.Equal(ranges, codes.Contains(206));
        if (ranges) Assert.Equal("Process Finished !", setup.statusText.text);
        else Assert.StartsWith("Error: Archive entry is outside the extraction folder", setup.statusText.text);
        Assert.False(File.Exists(Path.Combine(mods, "evil.txt")));
        // tools.zip is gone after a successful extraction and left in place after the error.
        Assert.Equal(!ranges, File.Exists(Path.Combine(mods, "tools.zip")));
        Assert.True(File.Exists(Path.Combine(mods, "capture", "scan1", "f.bin")));
        Assert.False(Directory.Exists(Path.Combine(data, "capture")));
        Assert.Equal("scan1", Find<TMP_Text>("ScanList").text);
        string project = Path.Combine(mods, "currentProject");
        Assert.Equal(project, Find<ColmapLoader>("Loader").currentProjectRoot);

        // A reset and second build act as a new launch; the saved PlayerPrefs keep the window
        // hidden and restore the install location and project path.
        EngineHost.Reset();
        EngineHost.PersistentDataPath = data;
        Build();
        Assert.Equal(Vector3.zero, Find<WindowsContentManager>("Setup").transform.localScale);
        Assert.Equal(install, Find<TMP_InputField>("InstallLocation").text);
        Assert.Equal(project, Find<ProjectManager>("Project").currentProjectPath);
        Assert.Equal(project, Find<ColmapLoader>("Loader").currentProjectRoot);
        Run("send Setup ResetSetup");
        // ResetSetup removes both saved keys, so the next launch would show setup again.
        Assert.False(PlayerPrefs.HasKey("FirstSetupDone") || PlayerPrefs.HasKey("InstallLocation"));
    }

    [Fact]
    public void OpenProject_LoadsFramesTimelinePosesPointsStatsAndCollider()
    {
        string a = Scan("scanA", "a.png", "b.tga", "c.jpg");
        string raw = Directory.CreateDirectory(Path.Combine(Root, "scanB")).FullName;
        // scanB holds only a raw capture: an ASCII tag, then two frames, each an int byte count
        // followed by 640x480x4 zero bytes.
        using (var w = new BinaryWriter(File.Create(Path.Combine(raw, "quest_scan.rawscan"))))
        {
            w.Write(Encoding.ASCII.GetBytes("HYPER_RAW_V1"));
            for (int f = 0; f < 2; f++) { w.Write(640 * 480 * 4); w.Write(new byte[640 * 480 * 4]); }
        }
        Build();
        var l = Open();
        // Opening the project converts each raw frame to frame_0000N.png beside the capture.
        Assert.True(File.Exists(Path.Combine(raw, "frame_00001.png")) && File.Exists(Path.Combine(raw, "frame_00002.png")));
        Assert.Equal("a.png,b.tga,c.jpg,frame_00001.png,frame_00002.png", string.Join(",", l.scrollContent.Cast<Transform>().Select(t => t.name)));
        // Every source is 4:3 (64x48, 40x30, 80x60, 640x480) and every thumbnail comes out 120x90.
        Assert.All(l.scrollContent.Cast<Transform>(), t => Assert.Equal((120, 90), (t.GetComponent<RawImage>().texture.width, t.GetComponent<RawImage>().texture.height)));
        // globalTimeline is private, so it is read through reflection.
        var entries = (List<ColmapLoader.TimelineEntry>)typeof(ColmapLoader).GetField("globalTimeline", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(l);
        // Entry 0 is a noise image with non-zero sharpness; entry 3 is an all-black raw frame
        // whose sharpness is 0.
        Assert.True(entries[0].sharpness > 0 && entries[3].sharpness == 0);
        // scanA has four points (point 1 plus one per image); scanB has no points3D.txt and counts
        // 0.
        Assert.Equal(new[] { 4, 0 }, l.loadedScans.Select(s => s.pointCount));
        Assert.Equal(l.loadedScans[0].bounds, l.pointCloudBounds);
        // (1, -1, 2) is the file's point at (1, 1, 2) with y negated, and the origin is point 1.
        Assert.True(l.pointCloudBounds.Contains(new Vector3(1, -1, 2)) && l.pointCloudBounds.Contains(Vector3.zero));
        // One frustum per posed image; scanB's frames have no poses and get none.
        Assert.Equal(new[] { "a.png", "b.tga", "c.jpg" }, Frusts.Select(f => f.name));
        Assert.Equal("Images: 5\nPoints: 4", Find<TMP_Text>("Stats").text);
        var cam = Find<Transform>("Main Camera");
        Vector3 toCenter = l.pointCloudBounds.center - cam.position;
        // The camera must face the bounds centre from far enough that the bounds' half-diagonal is
        // at most half the distance to it.
        Assert.True(Vector3.Distance(cam.forward, toCenter.normalized) < 1e-4f && l.pointCloudBounds.extents.magnitude / toCenter.magnitude <= 0.5001f);

        // Collider export runs after loading: one success is logged for scanA and a no-points
        // message for scanB, whose .glb is never written.
        Assert.True(Until(() => Logged("Export Succès") == 1 && Logged("Aucun point trouvé pour scanB") == 1));
        Assert.False(File.Exists(Glb(raw)));
        byte[] g = File.ReadAllBytes(Glb(a));
        // Reads a little-endian uint at a byte offset of the GLB file.
        uint U(long at) => BitConverter.ToUInt32(g, (int)at);
        // GLB header: magic, version 2 and a total length equal to the file size, then the first
        // chunk's type at offset 16.
        Assert.Equal((0x46546C67u, 2u, (uint)g.Length, 0x4E4F534Au), (U(0), U(4), U(8), U(16)));
        // json is the first chunk's length at offset 12; the second chunk's length follows the
        // 12-byte header, the 8-byte chunk header and json bytes, at 20+json.
        uint json = U(12), bin = U(20 + json);
        // The first chunk is padded to 4 bytes, the second chunk's type sits at 24+json, and
        // 12+8+json+8+bin = 28+json+bin must equal the file length, so nothing follows the binary
        // chunk.
        Assert.Equal((0u, 0x004E4942u, g.Length), (json % 4, U(24 + json), (int)(28 + json + bin)));
    }

    [Fact]
    public void Timeline_ClickShiftCtrlSelectAllAndHoverPreview()
    {
        Scan("scanA", "a.png", "b.tga", "c.jpg");
        Build();
        var l = Open();
        Run("click a.png");
        Assert.Equal("a.png", Selected(l));
        // Shift selects the range from the last clicked image through c.jpg.
        Run("click c.jpg shift");
        Assert.Equal("a.png,b.tga,c.jpg", Selected(l));
        // Ctrl toggles b.tga out and leaves the others selected.
        Run("click b.tga ctrl");
        Assert.Equal("a.png,c.jpg", Selected(l));
        // Selecting b.tga alone first makes the following check show that Ctrl+A selects every
        // image.
        Run("click b.tga");
        Run("key LeftControl A");
        Assert.Equal("a.png,b.tga,c.jpg", Selected(l));

        var preview = l.showDatasetSample.GetComponent<RawImage>();
        Run("enter c.jpg");
        // Hovering loads the full 80-pixel-wide image, not the 120-wide thumbnail, into the
        // preview, which turns white once the texture is in.
        Assert.True(Until(() => preview.texture != null && preview.texture.width == 80 && preview.color == Color.white));
        Assert.Equal(0.7f, l.showDatasetSample.parent.localScale.x);
        Run("exit c.jpg");
        // Leaving hides the preview panel by scaling it to zero and clears its texture.
        Assert.Equal(Vector3.zero, l.showDatasetSample.parent.localScale);
        Assert.Null(preview.texture);
    }

    [Fact]
    public void DeleteKey_RemovesSelectedImagesFromColmapFilesAndReloads()
    {
        string a = Scan("scanA", "a.png", "b.tga", "c.jpg");
        Build();
        var l = Open();
        // b.tga is image 2, the only image that sees point 3.
        Run("click b.tga");
        Run("key Delete");
        Assert.True(Until(() => Frusts.Length == 2 && l.scrollContent.childCount == 2));
        // Exactly one backup folder is made, holding the files as they were before the edit.
        string backup = Assert.Single(Directory.GetDirectories(Path.Combine(a, "_refine_backups")));
        Assert.Contains("b.tga", File.ReadAllText(Path.Combine(backup, "images.txt")));
        Assert.Equal(4, ColmapLoader.LoadPoints(Path.Combine(backup, "points3D.txt")).Item1.Count);
        Assert.DoesNotContain("b.tga", File.ReadAllText(Path.Combine(a, "images.txt")));
        string[] points = File.ReadAllLines(Path.Combine(a, "points3D.txt")).Where(x => !x.StartsWith("#")).ToArray();
        // Point 1's track loses image 2, point 3 is dropped, and points 2 and 4 keep their ids and
        // tracks; c.jpg keeps image id 3.
        Assert.Equal(new[] { "1 0 0 0 255 0 0 0.1 1 0 3 0", "2 0 1 2 0 255 0 0.1 1 0", "4 2 1 2 0 255 0 0.1 3 0" }, points);
        Assert.False(File.Exists(Path.Combine(a, "b.tga")));
        Assert.Equal(3, l.loadedScans[0].pointCount);
        Assert.Equal(2, l.GetAllImagesPaths().Count);
    }

    [Fact]
    public void ExportColliders_OnlyScansWithASelectedImage()
    {
        string a = Scan("scanA", "a.png", "b.tga"), c = Scan("scanC", "c.jpg");
        Build();
        Open();
        // Opening exports a collider for each of the two scans, so two successes are logged before
        // both files are deleted.
        Assert.True(Until(() => Logged("Export Succès") == 2));
        File.Delete(Glb(a));
        File.Delete(Glb(c));
        Run("click c.jpg");
        // Only scans with a selected image are exported, and c.jpg selects scanC alone.
        Run("send Loader ExportSelectedScansColliders");
        Assert.True(Until(() => Logged("Export Succès") == 3));
        Assert.True(File.Exists(Glb(c)));
        Assert.False(File.Exists(Glb(a)));
    }

    [Fact]
    public void SplitScans_WritesPartsRemovesOriginalAndLoadsParts()
    {
        string a = Scan("scanA", "a.png", "b.tga", "c.jpg");
        Build();
        // The project path is set directly and loaded through ProjectManager rather than
        // LoadProjectFolder.
        Run("set Project ProjectManager.currentProjectPath " + Root);
        var l = Loaded("send Project RefreshScansInProject");
        var bar = Find<QuestWatcherUI>("ScanList").loadingBar.gameObject;
        // Splits each loaded scan into parts of two images: scanA_part1 gets a.png and b.tga,
        // scanA_part2 gets c.jpg.
        Run("send Loader SplitAllLoadedScans 2");
        Assert.True(Until(() => Logged("splittés") == 1 && !bar.activeSelf));
        Assert.False(Directory.Exists(a));
        Assert.Equal(new[] { "scanA_part1", "scanA_part2" }, l.loadedScans.Select(s => s.folderName));
        string p1 = a + "_part1", p2 = a + "_part2";
        // part1 holds its two images and its own COLMAP files; .glb files are left out because
        // collider export may write them, and ordinal sorting fixes the order.
        Assert.Equal(new[] { "a.png", "b.tga", "cameras.txt", "images.txt", "points3D.txt" }, Directory.GetFiles(p1).Select(Path.GetFileName).Where(x => !x.EndsWith(".glb")).OrderBy(x => x, StringComparer.Ordinal));
        Assert.Equal(new[] { "c.jpg" }, ColmapLoader.LoadImagesPoses(Path.Combine(p2, "images.txt"), null).Select(p => p.imageName));
        // part2 keeps point 1 with its track cut to image 3, and point 4; image ids are not
        // renumbered.
        Assert.Equal(new[] { "1 0 0 0 255 0 0 0.1 3 0", "4 2 1 2 0 255 0 0.1 3 0" }, File.ReadAllLines(Path.Combine(p2, "points3D.txt")).Where(x => !x.StartsWith("#")));
        // part1 keeps points 1, 2 and 3.
        Assert.Equal(new[] { 3, 2 }, l.loadedScans.Select(s => s.pointCount));
        Assert.Equal(3, Frusts.Length);

        // A part that fails (its image is already in a leftover part folder) keeps the original folder.
        string b = Scan("scanB", "d.png", "e.png", "f.png");
        // A leftover scanB_part1 already holding d.png makes writing scanB's first part fail.
        File.Copy(Path.Combine(b, "d.png"), Path.Combine(Directory.CreateDirectory(b + "_part1").FullName, "d.png"));
        Loaded("send Project RefreshScansInProject");
        Run("send Loader SplitAllLoadedScans 2");
        Assert.True(Until(() => Logged("splittés") == 2 && !bar.activeSelf));
        // Because a part failed, scanB keeps its image and images.txt.
        Assert.True(File.Exists(Path.Combine(b, "d.png")) && File.Exists(Path.Combine(b, "images.txt")));
    }

    [Fact]
    public void RefreshScan_ReloadThumbnails_AndImageQueries()
    {
        string a = Scan("scanA", "a.png", "b.tga"), c = Scan("scanC", "c.jpg");
        Build();
        var l = Open();
        Run("send Loader RefreshScan3D " + a);
        Assert.True(Until(() => Logged("Scan rafraîchi : scanA") == 1));
        // The refreshed scan's thumbnails are added again after scanC's, which changes the
        // timeline order.
        Assert.Equal("c.jpg,a.png,b.tga", string.Join(",", l.scrollContent.Cast<Transform>().Select(t => t.name)));
        Assert.Equal(3, Frusts.Length);
        Run("click c.jpg");
        Assert.Equal(new[] { Path.Combine(c, "c.jpg") }, l.GetSelectedImagesPaths());
        Assert.True(l.GetAllImagesPaths().SetEquals(new[] { Path.Combine(a, "a.png"), Path.Combine(a, "b.tga"), Path.Combine(c, "c.jpg") }));
        // Subset only checks that each returned name is in this set.
        Assert.Subset(l.GetValidImages(), new HashSet<string> { "a.png", "a.tga", "a.jpg", "b.tga", "b.png", "c.jpg", "c.png" });
        var thumb = GameObject.Find("b.tga").GetComponent<RawImage>();
        var old = thumb.texture;
        var tga = File.ReadAllBytes(Path.Combine(a, "b.tga"));
        tga[14] = 20; // now 40x20: its thumbnail is 180x90
        File.WriteAllBytes(Path.Combine(a, "b.tga"), tga);
        Run("send Loader ReloadThumbnailsForScan " + a);
        // Reloading replaces the texture object, so a new one shows the reload finished.
        Assert.True(Until(() => thumb.texture != old));
        Assert.Equal((180, 90), (thumb.texture.width, thumb.texture.height));
    }

    [Fact]
    public void PointSize_ReachesEveryScanMaterial()
    {
        Scan("scanA", "a.png");
        Scan("scanC", "c.jpg");
        Build();
        var l = Open();
        float[] Sizes() => l.loadedScans.Select(s => s.materialInstance.GetFloat("_PointSize")).ToArray();
        // A size of 5 reaches every scan's material as 0.5.
        Run("send Loader setPointSize 5");
        Assert.Equal(new[] { 0.5f, 0.5f }, Sizes());
        // The first toggle sets every material to 0; the second sets 0.01 rather than the earlier
        // 0.5.
        Run("send Loader setPointSizeShow");
        Assert.Equal(new[] { 0f, 0f }, Sizes());
        Run("send Loader setPointSizeShow");
        Assert.Equal(new[] { 0.01f, 0.01f }, Sizes());
    }

    [Fact]
    public void Frustums_SliderRescalesAndHoverHighlights()
    {
        Scan("scanA", "a.png", "b.tga", "c.jpg");
        Build();
        Open();
        var frusts = Frusts;
        // Distance from the frustum's origin to line vertex 8, used as a measure of how far the
        // frustum is drawn.
        float Far(GameObject f) => Vector3.Distance(f.GetComponent<LineRenderer>().GetPosition(8), f.transform.position);
        float before = Far(frusts[2]);
        Run("set CamerasSlider SliderManager.mainSlider.value 1");
        // OnValueChange is sent after setting the value so the new scale is applied.
        Run("send CamerasSlider OnValueChange");
        Assert.All(frusts, f => Assert.Equal(1f, f.GetComponent<CameraFrustumDrawer>().frustumScale));
        // Scale 1 doubles the drawn distance, so the frustums were drawn at half that scale
        // before; compared to 3 decimals.
        Assert.Equal(before * 2, Far(frusts[2]), 3);
        float Alpha(int i) => frusts[i].GetComponent<LineRenderer>().material.color.a;
        Run("enter b.tga");
        // The hovered frustum's alpha rises to 0.6 while the others stay at 0.2.
        Assert.Equal((0.2f, 0.6f, 0.2f), (Alpha(0), Alpha(1), Alpha(2)));
        Run("exit b.tga");
        Assert.Equal(0.2f, Alpha(1));
    }

    [Fact]
    public void Camera_OrbitsPansAndScrollsAroundThePointCloudCentre()
    {
        Scan("scanA", "a.png");
        Build();
        var center = Open().pointCloudBounds.center;
        var cam = Find<Transform>("Main Camera");
        // Sets the orbit speed, drags 20 pixels with the left button, checks the camera kept its
        // distance and faces the centre, and returns the angle turned in degrees.
        float Orbit(string speed)
        {
            Run("set OrbitSpeed SliderManager.mainSlider.value " + speed);
            Vector3 before = cam.position - center;
            Run("mouse left 20 0");
            Vector3 after = cam.position - center;
            Assert.Equal(before.magnitude, after.magnitude, 3);
            Assert.True(Vector3.Distance(cam.forward, -after.normalized) < 1e-4f);
            return MathF.Acos(Vector3.Dot(before.normalized, after.normalized)) * Mathf.Rad2Deg;
        }
        float angle = Orbit("0.5");
        // Speed 0.5 with a 20-pixel drag turns 10 degrees and speed 1 turns 20, so the angle
        // scales with speed.
        Assert.Equal(10f, angle, 1);
        Assert.Equal(2 * angle, Orbit("1"), 1);
        Vector3 from = cam.position;
        Run("mouse right 2 0"); // PanSpeed 1: 2 m sideways, the centre with it
        Assert.Equal(2f, (cam.position - from).magnitude, 3);
        // The pan carries the orbit centre by the same offset, so later distances are measured
        // from the moved centre.
        center += cam.position - from;
        float distance = (cam.position - center).magnitude;
        Run("mouse scroll 1");
        // One scroll step moves the camera 1 m nearer the centre.
        Assert.Equal(distance - 1f, (cam.position - center).magnitude, 3);
    }

    [Fact]
    public void ScanList_ListsCapturesAfterTheyAreMoved()
    {
        // Created as s2 then s1; the list still shows s1 first.
        foreach (var s in new[] { "s2", "s1" }) Directory.CreateDirectory(Path.Combine(EngineHost.PersistentDataPath, "capture", s));
        Build();
        // Before setup the captures in persistent data are not listed.
        Assert.Equal("", Find<TMP_Text>("ScanList").text);
        Run("set InstallLocation TMP_InputField.text " + Path.Combine(Dir, "install"));
        Run("send Setup OnClickStart");
        // Once setup moves them under the install folder, both names are listed, one per line.
        Assert.True(Until(() => Find<TMP_Text>("ScanList").text == "s1\ns2"));
        Assert.True(Directory.Exists(Path.Combine(Dir, "install", "BraneniaScanModules", "capture", "s2")));
    }

    [Fact]
    public void SetupErrors_UnreachableServerShownInStatus()
    {
        // FreePort gives a port nothing listens on, so the download cannot connect.
        Build("--module", $"http://127.0.0.1:{FreePort()}/m.zip", "tools");
        var setup = Find<WindowsContentManager>("Setup");
        Run("set InstallLocation TMP_InputField.text " + Path.Combine(Dir, "install"));
        Run("send Setup OnClickStart");
        // The window still closes on failure, with the error in the status text.
        Assert.True(Until(() => setup.transform.localScale == Vector3.zero));
        Assert.StartsWith("Error: ", setup.statusText.text);
        Assert.Contains(EngineHost.Logs, x => x.type == LogType.Error);
        Assert.False(Directory.Exists(Path.Combine(Dir, "install", "BraneniaScanModules", "tools")));
    }

    [Fact]
    public void LoaderErrors_EmptyScanNoImagesTxtBadClickMissingFolder()
    {
        // A folder with no COLMAP files is not loaded as a scan.
        Directory.CreateDirectory(Path.Combine(Root, "empty"));
        File.Delete(Path.Combine(Scan("noImagesTxt", "a.png", "c.jpg"), "images.txt"));
        Build();
        var l = Open();
        Assert.Equal(new[] { "noImagesTxt" }, l.loadedScans.Select(s => s.folderName));
        // Its points still load: point 1 plus one for each of its two images.
        Assert.Equal(3, l.loadedScans[0].pointCount);
        // Without images.txt there are no poses, hence no frustums, though both images are still
        // listed.
        Assert.Empty(Frusts);
        Assert.Equal(2, l.GetAllImagesPaths().Count);
        // Index 7 is past the timeline's end and -1 before its start; with or without modifiers
        // neither selects anything.
        Run("send Loader OnImageClicked 7 false false");
        Run("send Loader OnImageClicked -1 true true");
        Assert.Empty(l.GetSelectedImagesPaths());
        // Loading a missing folder logs an exception naming it and leaves no scans loaded.
        Run("send Loader LoadProjectFolder " + Path.Combine(Dir, "missing"));
        Run("wait 0.1");
        Assert.Contains(EngineHost.Logs, x => x.type == LogType.Exception && x.message.Contains("missing"));
        Assert.Empty(l.loadedScans);
    }
}
