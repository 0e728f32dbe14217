using UnityEngine;
using UnityEngine.Events;

// GsplatUIBridge: Automates UI updates from GsplatRenderer.
// Ensure GsplatRenderer is active (Play Mode or Editor Preview) to see updates.
public class GsplatUIBridge : MonoBehaviour
{
    public Gsplat.GsplatRenderer gsplatRenderer;
    public UnityEvent<string> onSplatCountChanged;

    private uint lastCount = 0;

    /// <summary>
    /// Fires only when the count changes. Because lastCount starts at 0, nothing is sent while the
    /// renderer reports 0 splats.
    /// </summary>
    void Update()
    {
        if (gsplatRenderer != null)
        {
            uint count = gsplatRenderer.SplatCount;
            if (count != lastCount)
            {
                lastCount = count;
                // Format with commas and label
                onSplatCountChanged.Invoke(count.ToString("N0") + " Splats");
            }
        }
    }
}
