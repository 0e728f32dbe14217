/*
 * Copies this object's slider value into the frustum scale of every object tagged Frust, then
 * makes each one redraw its frustum.
 */
using UnityEngine;

public class SizeCamera : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }
    public void OnValueChange()
    {
        foreach (GameObject x in GameObject.FindGameObjectsWithTag("Frust"))
        {
            x.GetComponent<CameraFrustumDrawer>().frustumScale = GetComponent<Michsky.MUIP.SliderManager>().mainSlider.value;
            x.GetComponent<CameraFrustumDrawer>().RefreshFrustum();
        }
    }
}
