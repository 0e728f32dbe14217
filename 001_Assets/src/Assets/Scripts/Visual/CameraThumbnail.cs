using UnityEngine;
using UnityEngine.EventSystems;

public class CameraThumbnail : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private int frustrum;

    public void OnPointerEnter(PointerEventData eventData)
    {
        int siblingIndex = transform.GetSiblingIndex();
        var frust = GameObject.FindGameObjectsWithTag("Frust");
        frust[siblingIndex].GetComponent<CameraFrustumDrawer>().SetHighlight(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        int siblingIndex = transform.GetSiblingIndex();
        var frust = GameObject.FindGameObjectsWithTag("Frust");
        frust[siblingIndex].GetComponent<CameraFrustumDrawer>().SetHighlight(false);
    }
}
