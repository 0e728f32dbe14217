using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;


/// <summary>
/// Forwards clicks and hover on one timeline image to the loader; index is the only identity
/// passed.
/// </summary>
public class TimelineImage : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    // Initialisation de la timeline
    public int index;
    public ColmapLoader loader;
    public RectTransform strokeFrame; // Le cadre de sélection

    void Awake()
    {
        // Sécurité pour retrouver le cadre s'il n'est pas assigné
        if (strokeFrame == null)
        {
            // Only a direct child named StrokeFrame is found; without one, SetSelected does
            // nothing.
            Transform frameChild = transform.Find("StrokeFrame");
            if (frameChild != null) strokeFrame = frameChild.GetComponent<RectTransform>();
        }
    }

    // --- LIAISON AVEC LE CLIC ---
    public void OnPointerClick(PointerEventData eventData)
    {
        // On vérifie si Shift ou Ctrl est maintenu
        bool isShiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // Modifiers are read at click time through the legacy Input class, which needs the old
        // input system enabled.
        bool isCtrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        // On transmet l'info directement à ton script central !
        loader.OnImageClicked(index, isShiftHeld, isCtrlHeld);
    }

    // Dans ton script TimelineImage
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Enter and exit pass the same index, so the loader knows which preview to close.
        loader.TogglePreview(true, index);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        loader.TogglePreview(false, index);
    }

    // --- GESTION DU SCALE (Affichage du cadre) ---
    public void SetSelected(bool selected)
    {
        if (strokeFrame != null)
        {
            // On affiche (Vector3.one) ou on cache (Vector3.zero) le cadre
            strokeFrame.localScale = selected ? Vector3.one : Vector3.zero;
        }
    }
}
