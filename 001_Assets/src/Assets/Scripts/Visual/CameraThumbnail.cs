using UnityEngine;
using UnityEngine.EventSystems;

public class CameraThumbnail : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private int frustrum;

    public void OnPointerEnter(PointerEventData eventData)
    {
        var frust = System.Array.Find(GameObject.FindGameObjectsWithTag("Frust"), f => f.name == name); // the frustum of this image, if it has one
        if (frust != null) frust.GetComponent<CameraFrustumDrawer>().SetHighlight(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        var frust = System.Array.Find(GameObject.FindGameObjectsWithTag("Frust"), f => f.name == name); // the frustum of this image, if it has one
        if (frust != null) frust.GetComponent<CameraFrustumDrawer>().SetHighlight(false);
    }
}
