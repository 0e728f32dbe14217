/*
 * Shows the given image and point counts on this object's TMP text.
 */
using TMPro;
using UnityEngine;

public class StatsBehaviour : MonoBehaviour
{
    public void RefreshStats(int imageCount, int pointCount)
    {
        GetComponent<TMP_Text>().text = $"Images: {imageCount}\nPoints: {pointCount}";
    }
}
