/*
 * Toggles the headset object and shows the off icon while the headset is active, the on icon
 * otherwise.
 */
using UnityEngine;

public class VRBehaviour : MonoBehaviour
{
    public GameObject headset;
    public Sprite vrOn;
    public Sprite vrOff;

    public void OnClick()
    {
        headset.SetActive(!headset.activeSelf);

        if (headset.activeSelf )
        {
            GetComponent<Michsky.MUIP.ButtonManager>().SetIcon(vrOff);
        }
        else
        {
            GetComponent<Michsky.MUIP.ButtonManager>().SetIcon(vrOn);
        }
    }

    
}
