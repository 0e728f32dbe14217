/*
 * Holds a last exported path and a link to an AutomaticProcessing component.
 */
using UnityEngine;

public class WindowsFolderPicker : MonoBehaviour
{
    public string _lastExportedPath;
    public AutomaticProcessing automatic;
}
