/*
 * At startup, once first setup is marked done and the currentProject folder exists under the
 * stored install location (the persistent data path when none is stored), hands that folder to the
 * ColmapLoader.
 */
using System.IO;
using UnityEngine;

public class ProjectManager : MonoBehaviour
{
    public string currentProjectPath;

    void Start()
    {
        string savedProject = Path.Combine(PlayerPrefs.GetString("InstallLocation", Application.persistentDataPath), "BraneniaScanModules", "currentProject");
        if (PlayerPrefs.GetInt("FirstSetupDone", 0) == 1 && Directory.Exists(savedProject))
        {
            currentProjectPath = savedProject;
            RefreshScansInProject();
        }
    }

    public void RefreshScansInProject()
    {
        FindObjectOfType<ColmapLoader>().LoadProjectFolder(currentProjectPath);
    }
}
