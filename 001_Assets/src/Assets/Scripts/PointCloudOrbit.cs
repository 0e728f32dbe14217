/*
 * Frames the ColmapLoader's point cloud and then orbits, pans and zooms around a stored centre
 * from mouse input, reading its speeds from TabsBehaviour sliders each frame.
 */
using UnityEngine;

public class PointCloudOrbit : MonoBehaviour
{
    private Vector3 center;

    public void ResetCam()
    {
        Bounds bounds = FindObjectOfType<ColmapLoader>().pointCloudBounds;
        float halfFov = GetComponent<Camera>().fieldOfView * 0.5f * Mathf.Deg2Rad;
        // The distance makes a sphere of radius extents.magnitude fit the vertical view: with a
        // 60° field of view and a radius of 5, sin 30° = 0.5 gives 10.
        float distance = bounds.extents.magnitude / Mathf.Sin(halfFov);
        center = bounds.center;
        transform.position = center - transform.forward * distance;
    }

    // Left button: orbit around the point cloud's centre; right button: pan camera and centre; wheel: closer or further.
    void Update()
    {
        bool orbit = Input.GetMouseButton(0), pan = Input.GetMouseButton(1);
        float x = Input.GetAxis("Mouse X"), y = Input.GetAxis("Mouse Y"), scroll = Input.GetAxis("Mouse ScrollWheel");
        if (!orbit && !pan && scroll == 0f) return;
        TabsBehaviour tabs = GameObject.Find("TabContent").GetComponent<TabsBehaviour>();
        if (orbit)
        {
            float speed = tabs.OrbitSpeed.mainSlider.value;
            Quaternion turn = Quaternion.AngleAxis(x * speed, Vector3.up) * Quaternion.AngleAxis(-y * speed, transform.right);
            // The offset from the centre and the camera's rotation turn by the same amount, so the
            // camera stays aimed at the same point.
            transform.position = center + turn * (transform.position - center);
            transform.rotation = turn * transform.rotation;
        }
        if (pan)
        {
            Vector3 move = (transform.right * x + transform.up * y) * tabs.panSpeed.mainSlider.value;
            transform.position += move;
            // The centre moves with the pan, so later orbits turn around the new point.
            center += move;
        }
        // A zoom step larger than the remaining distance carries the camera past the centre.
        transform.position += (center - transform.position).normalized * scroll;
    }
}
