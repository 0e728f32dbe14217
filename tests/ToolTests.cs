/*
 * Drives the scene's tools through Run commands and checks what they change. The tools are the tab
 * panel, the VR rig toggle, the version label copy and the wireframe box, plus the COLMAP text
 * tools: txt-to-bin conversion, outlier filter, subset renumbering and robust alignment. It also
 * covers the BPE tokenizer and the tools' error logs. Each test builds the scene, writes its input
 * files under Dir, sends one command and reads back the files or objects produced. Numbers are
 * written with invariant formatting, and WriteScan, RefCentre and RefPoint build synthetic scans
 * of one reference world for the aligner.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ToolTests : SceneTest
{
    /// <summary>
    /// Looks up the named child of TabContent and reads activeSelf, its own flag, regardless of
    /// whether its parents are active.
    /// </summary>
    static bool Shown(string name) => GameObject.Find("TabContent").transform.Find(name).gameObject.activeSelf;
    static bool Enabled(string tab) => Find<Button>(tab).interactable;
    static bool Logged(LogType type, string text) => EngineHost.Logs.Any(l => l.type == type && l.message.Contains(text));
    /// <summary>
    /// Formats numbers with the invariant culture so the COLMAP text always uses '.' decimals.
    /// </summary>
    static string Inv(FormattableString s) => FormattableString.Invariant(s);

    [Fact]
    public void TabsOpenCollapseAndScalePanels()
    {
        Build();
        // After Build, the first tab's content and the Stroke panel are shown, and the other tabs
        // are hidden.
        Assert.True(Shown("Tab1Content") && Shown("Stroke") && !Shown("Tab3Content") && !Shown("Tab5Content"));
        Run("send TabContent OpenTab 2");
        // Opening tab 2 shows only Tab2Content of the six, leaves Stroke visible and disables only
        // the Tab2 button.
        Assert.Equal(new[] { false, false, true, false, false, false }, Enumerable.Range(0, 6).Select(i => Shown("Tab" + i + "Content")));
        Assert.True(Shown("Stroke"));
        Assert.Contains("Tab2 not-interactable", Run("show Tabs"));
        Assert.Equal(new[] { true, true, false, true, true, true }, Enumerable.Range(0, 6).Select(i => Enabled("Tab" + i)));
        // Collapse hides the panel by scaling it to zero rather than deactivating it, and it
        // re-enables every tab button.
        Run("send TabContent Collapse");
        Assert.Equal(Vector3.zero, GameObject.Find("TabContent").transform.localScale);
        Assert.True(Enumerable.Range(0, 6).All(i => Enabled("Tab" + i)));
        // The scan and mask lists also toggle by scale, one or zero, independently of each other.
        Run("send TabContent ShowScanList false");
        Run("send TabContent ShowMaskList true");
        Assert.Equal(Vector3.zero, GameObject.Find("ScanList").transform.localScale);
        Assert.Equal(Vector3.one, GameObject.Find("MaskOptions").transform.localScale);
        Run("send TabContent ShowScanList true");
        Run("send TabContent ShowMaskList false");
        Assert.Equal(Vector3.one, GameObject.Find("ScanList").transform.localScale);
        Assert.Equal(Vector3.zero, GameObject.Find("MaskOptions").transform.localScale);
    }

    [Fact]
    public void VRToggleAndRigUpDown()
    {
        Build();
        var rig = Find<VRBehaviour>("VRButton").headset;
        var icon = Find<Michsky.MUIP.ButtonManager>("VRButton");
        // The first click activates the headset rig and switches the icon to the 'VR off' sprite;
        // a second click reverses both.
        Run("send VRButton OnClick");
        Assert.True(rig.activeSelf);
        Assert.Equal("VR off", icon.buttonIcon.name);
        // Two Ups and one Down are a net single step, and the rig and the VRUpDown object move
        // together to y 0.15.
        Run("send VRUpDown Up");
        Run("send VRUpDown Up");
        Run("send VRUpDown Down");
        Assert.Equal(0.15f, rig.transform.position.y, 5);
        Assert.Equal(0.15f, GameObject.Find("VRUpDown").transform.position.y, 5);
        Run("send VRButton OnClick");
        Assert.False(rig.activeSelf);
        Assert.Equal("VR on", icon.buttonIcon.name);
    }

    [Fact]
    public void VersionLabelIsCopiedToClipboard()
    {
        Build();
        // The label shows the application version prefixed with B, and CopyText puts that same
        // text on the clipboard.
        Assert.Contains("text=\"B" + Application.version + "\"", Run("show DisplayVersion"));
        Run("send CopyToClipboard CopyText");
        Assert.Equal("B" + Application.version, GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void WireframeBoxFollowsCornersAndInsertsNearEdge()
    {
        Build();
        var line = Find<LineRenderer>("DynamicBoxDrawer");
        // The line has 17 points. Point 10 follows the Corner_6 object, and the move is picked up
        // after one engine step.
        Assert.Equal(17, line.positionCount);
        Assert.Equal(new Vector3(1, 1, 1), line.GetPosition(10));
        GameObject.Find("Corner_6").transform.position = new Vector3(2, 2, 2);
        EngineHost.Step();
        Assert.Equal(new Vector3(2, 2, 2), line.GetPosition(10));
        // A point 0.03 from the box edge is snapped onto it at (0.5,0,0) and inserted as point 1,
        // giving 18 points. At 0.2 away nothing is inserted, so the snap distance lies between the
        // two.
        Run("send DynamicBoxDrawer TryInsertPointAt 0.5,0.03,0");
        Assert.Equal(18, line.positionCount);
        Assert.Equal(new Vector3(0.5f, 0, 0), line.GetPosition(1));
        Run("send DynamicBoxDrawer TryInsertPointAt 0.5,0.2,0");
        Assert.Equal(18, line.positionCount);
    }

    [Fact]
    public void ColmapTxtIsWrittenAsBin()
    {
        Build();
        // One PINHOLE camera. Image 1 has two 2D points, the second untracked (-1), and image 2
        // has an empty points line; lines starting with # are comments.
        File.WriteAllText(Path.Combine(Dir, "cameras.txt"), "# Camera list\n1 PINHOLE 640 480 500.5 501.5 320 240\n");
        File.WriteAllText(Path.Combine(Dir, "images.txt"), "# Image list\n1 0.9 0.1 0.2 0.3 0.5 -0.25 2 1 a.jpg\n10.5 20.5 1 30.5 40.5 -1\n2 1 0 0 0 1 2 3 1 b.jpg\n\n");
        File.WriteAllText(Path.Combine(Dir, "points3D.txt"), "# 3D point list\n1 0.5 1.5 2.5 255 128 0 0.25 1 0 2 3\n");
        Run("send ColmapTxtToBin ConvertColmapTxtToBin " + Dir);
        Func<BinaryReader, int, double[]> doubles = (r, n) => Enumerable.Range(0, n).Select(_ => r.ReadDouble()).ToArray();
        // Layout of cameras.bin: a count, then the id, model id (1 for PINHOLE), width and height
        // as 64-bit values, and the four intrinsics as doubles.
        using (var r = new BinaryReader(File.OpenRead(Path.Combine(Dir, "cameras.bin"))))
        {
            Assert.Equal((1UL, 1, 1, 640UL, 480UL), (r.ReadUInt64(), r.ReadInt32(), r.ReadInt32(), r.ReadUInt64(), r.ReadUInt64()));
            Assert.Equal(new[] { 500.5, 501.5, 320, 240 }, doubles(r, 4));
            // Each reader must end exactly at the file's end, so nothing is written beyond these
            // fields.
            Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
        }
        // Layout of images.bin: a count, then per image its id, qw qx qy qz tx ty tz, camera id,
        // zero-terminated name and 2D point count. Each point follows as x, y and a 64-bit 3D
        // point id, and image 2's empty line gives a count of 0.
        using (var r = new BinaryReader(File.OpenRead(Path.Combine(Dir, "images.bin"))))
        {
            // Reads bytes up to the terminating zero.
            Func<string> name = () => { var b = new StringBuilder(); for (char c; (c = (char)r.ReadByte()) != 0;) b.Append(c); return b.ToString(); };
            Assert.Equal((2UL, 1), (r.ReadUInt64(), r.ReadInt32()));
            Assert.Equal(new[] { 0.9, 0.1, 0.2, 0.3, 0.5, -0.25, 2 }, doubles(r, 7));
            Assert.Equal((1, "a.jpg", 2UL), (r.ReadInt32(), name(), r.ReadUInt64()));
            Assert.Equal((10.5, 20.5, 1L, 30.5, 40.5, -1L), (r.ReadDouble(), r.ReadDouble(), r.ReadInt64(), r.ReadDouble(), r.ReadDouble(), r.ReadInt64()));
            Assert.Equal(2, r.ReadInt32());
            Assert.Equal(new double[] { 1, 0, 0, 0, 1, 2, 3 }, doubles(r, 7));
            Assert.Equal((1, "b.jpg", 0UL), (r.ReadInt32(), name(), r.ReadUInt64()));
            Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
        }
        // Layout of points3D.bin: a count, then the id, xyz doubles, RGB bytes, error and track
        // length 2, followed by the (image id, 2D index) pairs (1,0) and (2,3).
        using (var r = new BinaryReader(File.OpenRead(Path.Combine(Dir, "points3D.bin"))))
        {
            Assert.Equal((1UL, 1L), (r.ReadUInt64(), r.ReadInt64()));
            Assert.Equal(new[] { 0.5, 1.5, 2.5 }, doubles(r, 3));
            Assert.Equal(new byte[] { 255, 128, 0 }, r.ReadBytes(3));
            Assert.Equal((0.25, 2UL), (r.ReadDouble(), r.ReadUInt64()));
            Assert.Equal(new[] { 1, 0, 2, 3 }, Enumerable.Range(0, 4).Select(_ => r.ReadInt32()));
            Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
        }
    }

    [Fact]
    public void SorFilterRemovesFarPoint()
    {
        Build();
        // Builds 27 points on a 3x3x3 grid with 0.1 spacing and ids 1..27, plus point 28 at
        // (5,5,5), far from the rest.
        var points = Enumerable.Range(0, 27).Select(i => Inv($"{i + 1} {i % 3 * 0.1} {i / 3 % 3 * 0.1} {i / 9 * 0.1} 10 20 30 0.5 1 {i}")).ToList();
        string input = Path.Combine(Dir, "points3D.txt"), output = Path.Combine(Dir, "clean.txt");
        File.WriteAllLines(input, new[] { "# 3D point list" }.Concat(points).Append("28 5 5 5 10 20 30 0.5 1 27"));
        Run("set ColmapSORFilter ColmapSORFilter.inputPoints3D " + input);
        Run("set ColmapSORFilter ColmapSORFilter.outputPoints3D " + output);
        Run("send ColmapSORFilter ApplyFilter");
        var lines = File.ReadAllLines(output);
        Assert.StartsWith("# 3D point list", lines[0]);
        // The filter writes three header lines, the first keeping the original comment, then
        // copies the 27 kept lines unchanged and drops point 28.
        Assert.Equal(points, lines.Skip(3));
    }

    [Fact]
    public void SubsetIsRenumbered()
    {
        Build();
        // Five images with ids 1..5, tz equal to the id and names b.jpg to f.jpg, each followed by
        // one 2D point line.
        File.WriteAllLines(Path.Combine(Dir, "images.txt"), new[] { "# Image list" }.Concat(Enumerable.Range(1, 5).SelectMany(i => new[] { i + " 1 0 0 0 0 0 " + i + " 1 " + (char)('a' + i) + ".jpg", "1.5 2.5 -1" })));
        // Keeping ids 2..4 yields c, d and e renumbered 1..3, with tz still 2..4 and each 2D point
        // line written back empty. The result goes to data/temp under the folder.
        Run("send ColmapSubsetExtractorRenumber ExtractSubset " + Dir + " 2 4");
        var lines = File.ReadAllLines(Path.Combine(Dir, "data", "temp", "images.txt")).Where(l => !l.StartsWith("#"));
        Assert.Equal(new[] { "1 1 0 0 0 0 0 2 1 c.jpg", "", "2 1 0 0 0 0 0 3 1 d.jpg", "", "3 1 0 0 0 0 0 4 1 e.jpg", "" }, lines);
    }

    /// <summary>
    /// Reference camera centres lie on a circle of radius 3, rising 0.4 per index, and RefPoint
    /// gives eight scene points for j 1..8.
    /// </summary>
    static Vector3 RefCentre(int i) => new Vector3(3 * Mathf.Cos(i), 0.4f * i, 3 * Mathf.Sin(i));
    static Vector3 RefPoint(int j) => new Vector3(j % 3 - 1, j / 3 * 0.5f, j * 7 % 5 * 0.3f);

    // A scan of the reference world seen through toScan (world -> scan coordinates) and turn (scan -> world rotation).
    static void WriteScan(string dir, Func<Vector3, Vector3> toScan, Quaternion turn, Vector3 wrong)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "cameras.txt"), "1 PINHOLE 640 480 500 500 320 240\n");
        var images = new StringBuilder("# Image list\n");
        // COLMAP stores world-to-camera poses, so t = -(q * centre), with the centre in scan
        // coordinates. Composing with turn, which maps scan back to world, makes q act on scan
        // coordinates as the Euler rotation acts on world ones. Image 6's centre is shifted by
        // wrong to make it an outlier.
        for (int i = 1; i <= 6; i++)
        {
            Quaternion q = Quaternion.Euler(10 * i, 50 * i, 5 * i) * turn;
            Vector3 t = -(q * (toScan(RefCentre(i)) + (i == 6 ? wrong : Vector3.zero)));
            images.Append(Inv($"{i} {q.w} {q.x} {q.y} {q.z} {t.x} {t.y} {t.z} 1 img{i}.jpg\n1.5 2.5 -1\n"));
        }
        File.WriteAllText(Path.Combine(dir, "images.txt"), images.ToString());
        // Writes the eight reference points mapped into scan coordinates, with a fixed colour,
        // error and track.
        File.WriteAllLines(Path.Combine(dir, "points3D.txt"), Enumerable.Range(1, 8).Select(j => { var p = toScan(RefPoint(j)); return Inv($"{j} {p.x} {p.y} {p.z} 200 100 50 0.1 1 0"); }));
    }

    /// <summary>
    /// Skips the leading id and parses the next seven fields: qw qx qy qz tx ty tz for an image
    /// line, or x y z and the following values for a point line.
    /// </summary>
    static float[] Numbers(string line) => line.Split(' ').Skip(1).Take(7).Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void AlignerBringsSourceOntoReference()
    {
        Build();
        string refDir = Path.Combine(Dir, "ref"), src = Path.Combine(Dir, "src"), output = Path.Combine(Dir, "aligned");
        Quaternion turn = Quaternion.Euler(20, -35, 60);
        WriteScan(refDir, p => p, Quaternion.identity, Vector3.zero);
        // The source scan is the reference world shifted by (1,-2,3), rotated by the inverse of
        // turn and scaled by 1/2.5. Camera 6 is moved 2 units in the source frame, which is 5
        // units in the reference.
        WriteScan(src, p => Quaternion.Inverse(turn) * (p - new Vector3(1, -2, 3)) / 2.5f, turn, new Vector3(2, 0, 0));
        Run("set ColmapAlignerRobust ColmapAlignerRobust.refColmapFolder " + refDir);
        Run("set ColmapAlignerRobust ColmapAlignerRobust.srcColmapFolder " + src);
        Run("set ColmapAlignerRobust ColmapAlignerRobust.outputFolder " + output);
        Run("send ColmapAlignerRobust AlignAndExport");
        var images = File.ReadAllLines(Path.Combine(output, "images.txt")).Where(l => l.EndsWith(".jpg")).Select(Numbers).ToArray();
        // Only cameras 1..5 are checked, each recovered centre within 0.002 of its reference, and
        // the output lines are taken in input order.
        for (int i = 1; i <= 5; i++)
        {
            var n = images[i - 1];
            // Unity's Quaternion takes x, y, z, w while COLMAP lists w first. The centre is -t
            // turned by the inverse rotation.
            Vector3 centre = Quaternion.Inverse(new Quaternion(n[1], n[2], n[3], n[0])) * -new Vector3(n[4], n[5], n[6]);
            Assert.True(Vector3.Distance(RefCentre(i), centre) < 2e-3f, $"camera {i} at {centre}");
        }
        var points = File.ReadAllLines(Path.Combine(output, "points3D.txt")).Select(Numbers).ToArray();
        for (int j = 1; j <= 8; j++)
            Assert.True(Vector3.Distance(RefPoint(j), new Vector3(points[j - 1][0], points[j - 1][1], points[j - 1][2])) < 2e-3f, $"point {j}");
        // cameras.txt is copied through unchanged.
        Assert.Equal(File.ReadAllText(Path.Combine(src, "cameras.txt")), File.ReadAllText(Path.Combine(output, "cameras.txt")));
    }

    [Fact]
    public void TokenizerMergesByRankAndPads()
    {
        // Merge ranks follow line order after the version header: 'p h' 0, 'o t' 1, 'ot o</w>' 2,
        // 'ph oto</w>' 3 and 't o</w>' 4.
        string vocab = Path.Combine(Dir, "vocab.json"), merges = Path.Combine(Dir, "merges.txt");
        File.WriteAllText(vocab, "{\"a</w>\": 320, \"!</w>\": 256, \"photo</w>\": 1125, \"ph\": 2, \"ph</w>\": 9, \"o</w>\": 3, \"to</w>\": 4}");
        File.WriteAllText(merges, "#version: 0.2\np h\no t\not o</w>\nph oto</w>\nt o</w>\n");
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { Program.Main(new[] { "--tokenize", vocab, merges, "A photo! pho" }); }
        finally { Console.SetOut(console); }
        // 'photo' starts as p h o t o</w>. p h becomes ph, then 'o t' (rank 1) beats 't o</w>'
        // (rank 4), so ph ot o</w> becomes oto</w> and then photo</w> = 1125. 'A' lowercases to
        // a</w> = 320, '!' becomes !</w> = 256, and 'pho' stops at ph = 2 plus o</w> = 3. The
        // start and end ids 49406 and 49407 wrap these, and zeros pad the result to 77 ids on the
        // last console line.
        Assert.Equal(string.Join(" ", new[] { 49406, 320, 1125, 256, 2, 3, 49407 }.Concat(new int[70])), output.ToString().Trim().Split('\n').Last());
    }

    [Fact]
    public void ToolErrorsAreLogged()
    {
        Build();
        // With the version label destroyed, CopyText finds no text component and logs a warning.
        UnityEngine.Object.Destroy(GameObject.Find("DisplayVersion"));
        EngineHost.Step();
        Run("send CopyToClipboard CopyText");
        Assert.True(Logged(LogType.Warning, "Aucun TMP_Text"));
        // Each tool failure is logged as an error: a missing filter input file, a folder without
        // images.txt, and a source folder sharing no images with the reference.
        Run("set ColmapSORFilter ColmapSORFilter.inputPoints3D " + Path.Combine(Dir, "missing.txt"));
        Run("send ColmapSORFilter ApplyFilter");
        Assert.True(Logged(LogType.Error, "missing.txt"));
        Run("send ColmapSubsetExtractorRenumber ExtractSubset " + Dir + " 1 3");
        Assert.True(Logged(LogType.Error, "images.txt introuvable"));
        WriteScan(Path.Combine(Dir, "ref"), p => p, Quaternion.identity, Vector3.zero);
        Run("set ColmapAlignerRobust ColmapAlignerRobust.refColmapFolder " + Path.Combine(Dir, "ref"));
        Run("set ColmapAlignerRobust ColmapAlignerRobust.srcColmapFolder " + Dir);
        Run("send ColmapAlignerRobust AlignAndExport");
        Assert.True(Logged(LogType.Error, "Pas assez d'images communes"));
        // An uninitialised tokenizer returns 77 zero ids and logs an error instead of throwing.
        Assert.Equal(new int[77], new SimpleBPETokenizer().Encode("a photo"));
        Assert.True(Logged(LogType.Error, "Tokenizer non initialisé"));
    }
}
