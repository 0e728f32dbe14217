/*
 * Runs setup: it picks a root folder, moves earlier data into it, then downloads and unpacks each
 * configured module zip there. Start shows the panel only on a first run or when the module folder
 * is missing. OnClickStart saves the root, creates the module, currentProject and capture folders,
 * and moves old captures in. For each module it then reads the remote size, downloads the zip (in
 * parallel byte ranges when the server answers a range request with 206, otherwise as one stream),
 * extracts it and deletes the zip. Progress reaches the UI only through actions queued on the
 * main-thread dispatcher. At the end the panel hides, and the project manager and scan list are
 * refreshed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class WindowsContentManager : MonoBehaviour
{
    [Header("UI")]
    public TMP_Text statusText;
    public Michsky.MUIP.ProgressBar progressBar;

    [Header("Configuration")]
    public List<ModuleData> modules = new List<ModuleData>();
    /// <summary>
    /// Parallel ranges per download; a value of 1 or less selects the single-stream path.
    /// </summary>
    public int numberOfChunks = 5;

    private string selectedPath;
    /// <summary>
    /// Created anew on each OnClickStart run, and its token goes to every download read and write
    /// in that run.
    /// </summary>
    private CancellationTokenSource cts;
    /// <summary>
    /// Running count shared across the recursive move, so the percentage covers the whole tree; it
    /// is reset before each transfer.
    /// </summary>
    private int _filesMoved;
    /// <summary>
    /// Module name shown in the download progress text, set just before each download.
    /// </summary>
    private string currentDownload = "";
    /// <summary>
    /// Optional; when set, it relists folders after each move and after setup.
    /// </summary>
    public QuestWatcherUI scanlist;

    void Start()
    {
        // Creates the dispatcher here on the main thread, so the later calls from the Task.Run
        // worker only fetch the existing instance.
        UnityMainThreadDispatcher.Instance();

        // Any stored value other than 1, including the default 0 when the key is absent, counts as
        // a first run.
        bool isFirstRun = PlayerPrefs.GetInt("FirstSetupDone", 0) != 1;
        string savedRoot = PlayerPrefs.GetString("InstallLocation", Application.persistentDataPath);
        string checkPath = Path.Combine(savedRoot, "BraneniaScanModules");

        TMP_InputField locationField = GameObject.Find("InstallLocation")?.GetComponent<TMP_InputField>();
        if (locationField != null) locationField.text = savedRoot;

        // For example, when FirstSetupDone is 1 but the module folder was deleted, the panel still
        // opens.
        if (isFirstRun || !Directory.Exists(checkPath))
        {
            transform.localScale = Vector3.one;
        }
        else
        {
            transform.localScale = Vector3.zero;
        }
    }

    /// <summary>
    /// Editor context-menu action; clearing both keys makes the next Start treat the app as a first
    /// run.
    /// </summary>
    [ContextMenu("Reset Setup (Forcer l'affichage)")]
    public void ResetSetup()
    {
        PlayerPrefs.DeleteKey("FirstSetupDone");
        PlayerPrefs.DeleteKey("InstallLocation");
        PlayerPrefs.Save();
        Debug.Log("<color=yellow>[Setup] PlayerPrefs réinitialisés ! Relancez Play.</color>");
    }

    public async void OnClickStart()
    {
        // Unlike in Start, this lookup has no null check, so the field must exist when this runs.
        string newRootFolder = GameObject.Find("InstallLocation").GetComponent<TMP_InputField>().text;
        // An empty default means no earlier root, so the move is skipped on the first setup.
        string oldRootFolder = PlayerPrefs.GetString("InstallLocation", "");

        // Vérification d'un changement de dossier racine par l'utilisateur
        if (!string.IsNullOrEmpty(oldRootFolder) && oldRootFolder != newRootFolder)
        {
            string oldFullPath = Path.Combine(oldRootFolder, "BraneniaScanModules");
            string newFullPath = Path.Combine(newRootFolder, "BraneniaScanModules");
            // The move returns at once when the old folder is missing, and it logs failures
            // instead of throwing, so the new root is saved either way.
            await CheckAndMoveDirectoryAsync(oldFullPath, newFullPath);
        }

        PlayerPrefs.SetString("InstallLocation", newRootFolder);
        PlayerPrefs.SetInt("FirstSetupDone", 1);
        PlayerPrefs.Save();

        selectedPath = Path.Combine(newRootFolder, "BraneniaScanModules");

        if (!Directory.Exists(selectedPath))
        {
            Directory.CreateDirectory(selectedPath);
        }

        string currentProj = Path.Combine(selectedPath, "currentProject");
        if (!Directory.Exists(currentProj))
        {
            Directory.CreateDirectory(currentProj);
        }

        string newCapturePath = Path.Combine(selectedPath, "capture");
        if (!Directory.Exists(newCapturePath))
        {
            Directory.CreateDirectory(newCapturePath);
        }

        // Captures kept under the persistent data path are merged into the new capture folder,
        // replacing any files of the same name.
        await CheckAndMoveDirectoryAsync(Path.Combine(Application.persistentDataPath, "capture"), newCapturePath);

        // --- DÉBUT DU TÉLÉCHARGEMENT ---
        if (modules != null && modules.Count > 0)
        {
            cts = new CancellationTokenSource();

            foreach (var module in modules)
            {
                try
                {
                    string zipFilePath = Path.Combine(selectedPath, module.folderName + ".zip");

                    // This uses Unity's object truth test, which is false for a null or destroyed
                    // reference.
                    if (statusText) statusText.text = "Checking server...";

                    long? totalSize = await GetRemoteFileSize(module.link);
                    // The size is null when the response has no Content-Length header, and that
                    // case is reported like an unreachable server.
                    if (totalSize == null) throw new Exception("Server unreachable.");

                    currentDownload = module.folderName;

                    // The zip sits beside the module folder as folderName.zip until extraction
                    // finishes.
                    await DownloadSmartAsync(module.link, zipFilePath, totalSize.Value);

                    if (statusText) statusText.text = "Extracting...";
                    await ExtractZipWithProgress(zipFilePath, Path.Combine(selectedPath, module.folderName));

                    if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                }
                catch (Exception e)
                {
                    if (statusText) statusText.text = "Error: " + e.Message;
                    Debug.LogError(e);
                    // The first failing module stops the loop, so later modules are not downloaded
                    // and the error text stays shown.
                    break;
                }
            }
        }

        // The Error prefix set in the catch keeps the failure message in place of the finish text,
        // but the panel still hides below.
        if (statusText && !statusText.text.StartsWith("Error")) statusText.text = "Process Finished !";
        transform.localScale = Vector3.zero;

        ProjectManager pm = FindObjectOfType<ProjectManager>();
        if (pm != null)
        {
            // Points the project manager at the currentProject folder created above before the
            // scans reload.
            pm.currentProjectPath = currentProj;
            pm.RefreshScansInProject();
        }
        if (scanlist != null)
            scanlist.ListQuestFolders();
    }

    private async Task CheckAndMoveDirectoryAsync(string sourcePath, string destinationPath)
    {
        // A missing source folder, as on a first setup, means there is nothing to move.
        if (!Directory.Exists(sourcePath)) return;

        try
        {
            if (statusText) statusText.text = "Preparing transfer...";
            // Files are counted once up front, so each moved file adds an equal share; for
            // example, 40 files give 2.5% each.
            int totalFiles = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories).Length;
            _filesMoved = 0;

            await Task.Run(() =>
            {
                MoveDirectoryContentsWithProgress(sourcePath, destinationPath, totalFiles);
                // Removes whatever the recursive move left behind, such as folders that still held
                // files.
                if (Directory.Exists(sourcePath))
                {
                    Directory.Delete(sourcePath, true);
                }
            });

            if (scanlist != null)
                scanlist.ListQuestFolders();
        }
        catch (Exception ex)
        {
            // Any IO error is logged and swallowed, so the caller continues as if the move had
            // finished.
            Debug.LogError("Erreur déplacement : " + ex.Message);
        }
    }

    /// <summary>
    /// Depth-first: moves this folder's files, then each subfolder into the matching destination
    /// subfolder, then deletes this folder if it is empty.
    /// </summary>
    private void MoveDirectoryContentsWithProgress(string sourceDir, string destDir, int totalFiles)
    {
        if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string fileName = Path.GetFileName(file);
            string destFile = Path.Combine(destDir, fileName);
            // File.Move throws when the target exists, so the destination copy is deleted first
            // and the source file wins.
            if (File.Exists(destFile)) File.Delete(destFile);
            File.Move(file, destFile);

            _filesMoved++;
            int currentCount = _filesMoved;

            // Skips progress when the first count was zero, which avoids a division by zero.
            if (totalFiles > 0)
            {
                // Computed per file, so each queued update carries its own value; for example,
                // file 3 of 12 gives 25%.
                float prog = (float)currentCount / totalFiles * 100f;
                UnityMainThreadDispatcher.Instance().Enqueue(() =>
                {
                    if (progressBar != null)
                    {
                        progressBar.currentPercent = prog;
                        progressBar.UpdateUI();
                    }
                    if (statusText != null) statusText.text = $"Transferring: {prog:F0}%";
                });
            }
        }

        foreach (string dir in Directory.GetDirectories(sourceDir))
        {
            MoveDirectoryContentsWithProgress(dir, Path.Combine(destDir, Path.GetFileName(dir)), totalFiles);
        }

        // Checked after the moves, so only a fully emptied folder is removed, and without
        // recursion.
        if (Directory.GetFiles(sourceDir).Length == 0 && Directory.GetDirectories(sourceDir).Length == 0)
        {
            Directory.Delete(sourceDir);
        }
    }

    private async Task DownloadSmartAsync(string url, string finalZipPath, long totalSize)
    {
        bool rangesSupported = await CheckRangeSupport(url);

        // Uses ranges only when the server honours them and more than one chunk is configured.
        if (rangesSupported && numberOfChunks > 1)
        {
            await DownloadInChunksAsync(url, finalZipPath, totalSize, numberOfChunks, cts.Token);
        }
        else
        {
            await DownloadSingleAsync(url, finalZipPath, totalSize, cts.Token);
        }
    }

    private async Task<bool> CheckRangeSupport(string url)
    {
        using (HttpClient client = new HttpClient())
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Range = new RangeHeaderValue(0, 0);
            var response = await client.SendAsync(request);
            // A 206 Partial Content reply to a request for byte 0 alone means ranges are honoured;
            // any other status, such as 200, means they are not.
            return (int)response.StatusCode == 206;
        }
    }

    private async Task DownloadInChunksAsync(string url, string finalPath, long totalSize, int chunks, CancellationToken token)
    {
        string tempFolder = finalPath + "_parts";
        // The parts folder is cleared first, so stale parts from an earlier run cannot be merged.
        if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true);
        Directory.CreateDirectory(tempFolder);

        // Integer division, with the remainder going to the last part: 1003 bytes in 5 chunks
        // gives ranges 0-199, 200-399, and so on up to 800-1002.
        long chunkSize = totalSize / chunks;
        List<Task> downloadTasks = new List<Task>();
        // One byte counter per part, summed for the overall percentage; each slot is written only
        // by its own part's task.
        long[] progress = new long[chunks];

        for (int i = 0; i < chunks; i++)
        {
            int index = i;
            long start = i * chunkSize;
            long end = (i == chunks - 1) ? totalSize - 1 : (start + chunkSize - 1);
            downloadTasks.Add(DownloadPart(url, tempFolder, start, end, index, progress, totalSize, token));
        }

        // If any part throws, the exception surfaces here and the merge is skipped.
        await Task.WhenAll(downloadTasks);

        using (FileStream finalStream = new FileStream(finalPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
        {
            // Parts are appended in index order, which is also their byte order, so the merged
            // file matches the remote one.
            for (int i = 0; i < chunks; i++)
            {
                string partPath = Path.Combine(tempFolder, $"part_{i}");
                using (FileStream partStream = new FileStream(partPath, FileMode.Open, FileAccess.Read))
                {
                    await partStream.CopyToAsync(finalStream);
                }
                // Each part is deleted once copied, so the folder is empty for the non-recursive
                // delete below.
                File.Delete(partPath);
            }
            await finalStream.FlushAsync();
        }
        Directory.Delete(tempFolder);
    }

    private async Task DownloadPart(string url, string tempFolder, long start, long end, int index, long[] progress, long totalSize, CancellationToken token)
    {
        using (HttpClient client = new HttpClient())
        {
            client.Timeout = TimeSpan.FromMinutes(60);
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Range = new RangeHeaderValue(start, end);

            // EnsureSuccessStatusCode throws on a failure status, which fails the whole download;
            // reading headers first lets the body stream in 64 KB blocks.
            using (var response = (await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)).EnsureSuccessStatusCode())
            using (var stream = await response.Content.ReadAsStreamAsync())
            using (FileStream fs = new FileStream(Path.Combine(tempFolder, $"part_{index}"), FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, read, token);
                    progress[index] += read;
                    // Queues one UI update per block, using the sum of all parts so far.
                    UpdateUIProgress(progress.Sum(), totalSize);
                }
            }
        }
    }

    private async Task DownloadSingleAsync(string url, string path, long totalSize, CancellationToken token)
    {
        using (HttpClient client = new HttpClient())
        {
            using (var response = (await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token)).EnsureSuccessStatusCode())
            using (var stream = await response.Content.ReadAsStreamAsync())
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[65536];
                int read;
                long totalRead = 0;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, read, token);
                    totalRead += read;
                    // Same block loop as the ranged path, with one running total in place of
                    // per-part counters.
                    UpdateUIProgress(totalRead, totalSize);
                }
            }
        }
    }

    private async Task<long?> GetRemoteFileSize(string url)
    {
        using (HttpClient client = new HttpClient())
        {
            var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // Only headers are awaited, so this returns the Content-Length without downloading the
            // body.
            return response.Content.Headers.ContentLength;
        }
    }

    private void UpdateUIProgress(long current, long total)
    {
        // For example, 30 MB of 120 MB gives 25%; a total of 0 yields a non-finite float, not an
        // exception.
        float percent = (float)current / total * 100f;
        // The lambda captures percent now but reads currentDownload when it runs on the main
        // thread.
        UnityMainThreadDispatcher.Instance().Enqueue(() =>
        {
            if (progressBar != null)
            {
                progressBar.currentPercent = percent;
                progressBar.UpdateUI();
            }
            if (statusText != null) statusText.text = "Downloading " + currentDownload + $" : {percent:F1}%";
        });
    }

    private async Task ExtractZipWithProgress(string zipPath, string extractPath)
    {
        if (!Directory.Exists(extractPath)) Directory.CreateDirectory(extractPath);

        await Task.Run(() =>
        {
            // The trailing separator keeps a sibling such as "data2" from passing the prefix test
            // for "data".
            string basePath = Path.GetFullPath(extractPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                int totalEntries = archive.Entries.Count;
                int currentEntry = 0;

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Resolving the full path collapses ".." segments before the containment
                    // check.
                    string destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                    // An entry that resolves outside the target folder aborts the whole extraction
                    // with an IOException.
                    if (!destinationPath.StartsWith(basePath, StringComparison.Ordinal))
                    {
                        throw new IOException("Archive entry is outside the extraction folder: " + entry.FullName);
                    }
                    // An empty Name means the entry path ends in a separator, which marks a folder
                    // entry.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }
                    else
                    {
                        // Parent folders are created because an archive may list a file without
                        // its folder entry.
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                        entry.ExtractToFile(destinationPath, true);
                    }
                    currentEntry++;
                    // For example, entry 50 of 200 gives 25%; inside the loop there is at least
                    // one entry, so the division is safe.
                    float prog = (float)currentEntry / totalEntries * 100f;
                    UnityMainThreadDispatcher.Instance().Enqueue(() =>
                    {
                        if (progressBar != null)
                        {
                            progressBar.currentPercent = prog;
                            progressBar.UpdateUI();
                        }
                        if (statusText != null) statusText.text = $"Extracting: {prog:F0}%";
                    });
                }
            }
        });
    }

    /// <summary>
    /// One inspector entry per module: the download URL, and the folder name used both for the zip
    /// file and for the extraction folder.
    /// </summary>
    [Serializable]
    public struct ModuleData
    {
        public string link;
        public string folderName;
    }
}
