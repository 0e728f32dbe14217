using UnityEngine;

public class PointCloudOrbit : MonoBehaviour
{
    public void ResetCam()
    {
        Bounds bounds = FindObjectOfType<ColmapLoader>().pointCloudBounds;
        float halfFov = GetComponent<Camera>().fieldOfView * 0.5f * Mathf.Deg2Rad;
        float distance = bounds.extents.magnitude / Mathf.Sin(halfFov);
        transform.position = bounds.center - transform.forward * distance;
    }
}
