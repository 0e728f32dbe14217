using UnityEngine;
using TMPro; // si tu utilises TextMeshPro

public class DisplayVersion : MonoBehaviour
{
    // Ce script affiche la version dans ton UI
    void Awake()
    {
        // Without a TMP_Text on this object the label is left as authored.
        var text = GetComponent<TMP_Text>(); // ou Text si non TMP
        if (text != null)
        {
            text.text = "B" + Application.version;
        }
    }
}
