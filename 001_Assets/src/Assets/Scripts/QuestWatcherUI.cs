/*
 * Writes the names of the folders under the install location's capture folder into this object's
 * TMP text, sorted and one per line, and can hide the loading bar.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

public class QuestWatcherUI : MonoBehaviour
{
    public Michsky.MUIP.ProgressBar loadingBar;

    public void HideLoadingBar()
    {
        loadingBar.gameObject.SetActive(false);
    }

    public void ListQuestFolders()
    {
        string captureFolder = Path.Combine(PlayerPrefs.GetString("InstallLocation", Application.persistentDataPath), "BraneniaScanModules", "capture");
        // A missing capture folder gives an empty array, so the text is cleared.
        string[] scans = Directory.Exists(captureFolder) ? Directory.GetDirectories(captureFolder).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        GetComponent<TMP_Text>().text = string.Join("\n", scans);
    }
}
