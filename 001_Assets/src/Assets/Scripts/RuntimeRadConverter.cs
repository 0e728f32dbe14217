/*
 * Converts a file to a .rad file beside it with an external tool run off the main thread, then
 * optionally copies the result to questFolder with adb. Each step counts only when its process
 * exits with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class RuntimeRadConverter : MonoBehaviour
{
    public string buildLodExe = "build-lod.exe";
    public string adbExe = "adb";
    public string questFolder = "/sdcard/Download/";

    [HideInInspector]
    public bool forcePushToQuest;

    public async void StartConversion(string inputPath)
    {
        string radPath = Path.ChangeExtension(inputPath, ".rad");
        // The flag is read before the first await, so changing it during the conversion does not
        // affect this run.
        bool push = forcePushToQuest;
        // Nothing is pushed if the tool cannot start, exits non-zero, or leaves no .rad file.
        if (!await Task.Run(() => Run(buildLodExe, $"\"{inputPath}\" \"{radPath}\"")) || !File.Exists(radPath)) return;
        Debug.Log($"[RAD] Conversion terminée : {radPath}");
        if (push && await Task.Run(() => Run(adbExe, $"push \"{radPath}\" \"{questFolder}\"")))
            Debug.Log($"[RAD] Envoyé au Quest : {questFolder}{Path.GetFileName(radPath)}");
    }

    private static bool Run(string exe, string args)
    {
        try
        {
            using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is read to the end before the wait, so a full error pipe cannot
                // block the child while this thread waits for it to exit.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) Debug.LogError($"[RAD] {exe} a échoué ({p.ExitCode}) : {err.Trim()}");
                return p.ExitCode == 0;
            }
        }
        catch (Exception e) { Debug.LogError($"[RAD] {exe} : {e.Message}"); return false; }
    }
}
