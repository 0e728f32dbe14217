/*
 * Switches a panel between pages by showing one child page and making its matching tab button
 * non-interactable. Separately, it shows or hides named UI groups by setting their scale to one or
 * zero. Pages under this object and buttons under the object named Tabs are picked with the same
 * child index, so both hierarchies must keep the same order. Children named Stroke are left
 * untouched. The captures opener builds its path from the install location stored in PlayerPrefs,
 * creating the folder if needed.
 */
using System.Diagnostics;
using static UnityEngine.UI.Slider;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class TabsBehaviour : MonoBehaviour
{

    public Michsky.MUIP.SliderManager pointsSize;
    public Michsky.MUIP.SliderManager panSpeed;
    public Michsky.MUIP.SliderManager OrbitSpeed;
    public Michsky.MUIP.SliderManager camerasSlider;
    // Start is called before the first frame update
    void Start()
    {
        // Opening tabs 5, then 3, then 1 briefly activates pages 5 and 3 before leaving only page
        // 1 shown.
        OpenTab(5);
        OpenTab(3);
        OpenTab(1);
    }

    public void ShowScanList(bool isShown)
    {
        // Scale zero hides the object while it stays active, so it can still be found by name
        // later.
        if (isShown)
        {
            GameObject.Find("ScanList").transform.localScale = Vector3.one;
        }
        else
        {
            GameObject.Find("ScanList").transform.localScale = Vector3.zero;
        }

    }
    public void ShowMaskList(bool isShown)
    {
        if (isShown)
        {
            GameObject.Find("MaskOptions").transform.localScale = Vector3.one;
        }
        else
        {
            GameObject.Find("MaskOptions").transform.localScale = Vector3.zero;
        }
    }

    public void OpenTab(int tab)
    {
        // Collapse sets the panel's scale to zero, so opening a tab first restores it.
        transform.localScale = Vector3.one;
        foreach (Transform child in transform)
        {
            if (child.name != "Stroke")
            {
                child.gameObject.SetActive(false);
            }
        }
        // Indexes count every child, including Stroke, so the tab number must match the page's
        // real child position.
        transform.GetChild(tab).gameObject.SetActive(true);
        foreach (Transform child in GameObject.Find("Tabs").transform)
        {
            if (child.name != "Stroke")
            {
                child.GetComponent<UnityEngine.UI.Button>().interactable = true;
            }
        }
        // The open tab's button is disabled to mark it, and every other button is re-enabled just
        // above.
        GameObject.Find("Tabs").transform.GetChild(tab).GetComponent<UnityEngine.UI.Button>().interactable = false;
    }

    public void Collapse()
    {
        foreach (Transform child in GameObject.Find("Tabs").transform)
        {
            if (child.name != "Stroke")
            {
                child.GetComponent<UnityEngine.UI.Button>().interactable = true;
            }
        }
        // Re-enables every tab button so that none stays marked as open while the panel is hidden.
        transform.localScale = Vector3.zero;
    }

    public void OpenCapturesFolder()
    {
        // PlayerPrefs returns an empty string for an unset key, which makes this a relative path.
        string captureFolderPath = Path.Combine(PlayerPrefs.GetString("InstallLocation"), "BraneniaScanModules/capture");


        if (!Directory.Exists(captureFolderPath))
        {
            Directory.CreateDirectory(captureFolderPath);
        }

        OpenFolder(captureFolderPath);
    }

    /// <summary>
    /// Converts slashes to backslashes and strips double quotes before quoting the path as
    /// Explorer's argument, then disposes the returned process handle.
    /// </summary>
    private void OpenFolder(string path)
    {
        // Convertir les slashes en backslashes pour Windows Explorer
        path = path.Replace("/", "\\");

        // Utiliser Process.Start pour ouvrir Explorer
        Process.Start("explorer.exe", "\"" + path.Replace("\"", "") + "\"")?.Dispose();
    }
}
