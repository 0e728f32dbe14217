/*
 * Checks two Windows-facing helpers. OpenCapturesFolder creates the capture folder under
 * InstallLocation, and its listing is captured by pointing file descriptor 1 at a file. The file
 * dialogs answer relative to the current directory. The xUnit collection keeps these tests from
 * running in parallel with others in CurrentFolder, since one of them changes the process working
 * directory.
 */
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

// The captures folder through explorer.exe's stand-in and the file dialogs through comdlg32.dll's stand-in.
[Collection("CurrentFolder")]
public class WindowsTests : SceneTest
{
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int to);

    [Fact]
    public void OpenCapturesFolderListsItInExplorer()
    {
        PlayerPrefs.SetString("InstallLocation", Dir);
        Build();
        string capture = Path.Combine(Dir, "BraneniaScanModules", "capture"), shown = Path.Combine(Dir, "explorer.txt");
        using (var f = File.Create(shown))
        {
            // Saves the real stdout, points descriptor 1 at the file for both calls and restores
            // it in finally so later output still reaches the console.
            int stdout = dup(1);
            dup2((int)f.SafeFileHandle.DangerousGetHandle(), 1);
            try
            {
                Run("send TabContent OpenCapturesFolder");
                Assert.True(Directory.Exists(capture));
                // An empty zip is added between the calls so the second listing can show it; the
                // wait below allows up to 5 seconds.
                File.WriteAllText(Path.Combine(capture, "scan_001.zip"), "");
                Run("send TabContent OpenCapturesFolder");
            }
            finally { dup2(stdout, 1); }
        }
        Assert.True(Until(() => File.ReadAllText(shown).Contains("scan_001.zip"), 5f));
        Assert.StartsWith("[explorer] " + capture + "\n", File.ReadAllText(shown));
    }

    [Fact]
    public void FileDialogsAnswerInCurrentFolder()
    {
        string cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Dir);
        try
        {
            string here = Directory.GetCurrentDirectory();
            // SaveFile answers with the default name and extension in the current folder. OpenFile
            // gives null with no match, and once b.ply and a.ply exist it returns a.ply, ignoring
            // 0.txt; neither call changes the working directory.
            Assert.Equal(Path.Combine(here, "scan.obnelin"), WindowsFileBrowser.SaveFile("Save", "scan", "obnelin", "Obnelin\0*.obnelin\0"));
            Assert.Null(WindowsFileBrowser.OpenFile("Open", "ply", "PLY\0*.ply\0"));
            foreach (var name in new[] { "b.ply", "a.ply", "0.txt" }) File.WriteAllText(name, "");
            Assert.Equal(Path.Combine(here, "a.ply"), WindowsFileBrowser.OpenFile("Open", "ply", "PLY\0*.ply\0"));
            Assert.Equal(here, Directory.GetCurrentDirectory());
        }
        finally { Directory.SetCurrentDirectory(cwd); }
    }
}
