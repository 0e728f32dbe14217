using UnityEngine;
using TMPro; // Nécessaire pour accéder à TextMeshPro

public class CopyToClipboard : MonoBehaviour
{
    [SerializeField]
    private TMP_Text textToCopy; // Référence au TextMeshPro contenant le texte à copier

    // Fonction appelée pour copier le texte
    public void CopyText()
    {
        // Stops with a warning so an unassigned reference never reaches the clipboard write.
        if (textToCopy == null)
        {
            Debug.LogWarning("Aucun TMP_Text assigné !");
            return;
        }

        // Copie le texte dans le presse-papiers
        GUIUtility.systemCopyBuffer = textToCopy.text;

        // Confirmation dans la console (optionnelle)
        Debug.Log("Texte copié : " + textToCopy.text);
    }
}
