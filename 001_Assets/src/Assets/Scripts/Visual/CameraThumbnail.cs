using UnityEngine;
using UnityEngine.EventSystems;

public class CameraThumbnail : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private int frustrum;

    public void OnPointerEnter(PointerEventData eventData)
    {
        Highlight(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Highlight(false);
    }

    // The frustum of this image, if it has one (raw frames have none)
    private void Highlight(bool on)
    {
        // Pairs by GameObject name, so the frustum must be tagged "Frust" and carry this
        // thumbnail's name.
        var frust = System.Array.Find(GameObject.FindGameObjectsWithTag("Frust"), f => f.name == name);
        if (frust != null) frust.GetComponent<CameraFrustumDrawer>().SetHighlight(on);
    }
}
