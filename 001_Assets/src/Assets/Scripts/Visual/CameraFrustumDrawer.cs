/*
 * Draws a camera's viewing volume as a white wireframe with a LineRenderer, from COLMAP intrinsics
 * and the cameraPose transform. Start reads the scale from a UI slider, creates the renderer and
 * draws once, so intrinsic and cameraPose must be assigned before Start. Update redraws only when
 * this object's transform has moved, and RefreshFrustum redraws on demand.
 */
using UnityEngine;

public class CameraFrustumDrawer : MonoBehaviour
{
    public ColmapLoader.CameraIntrinsic intrinsic;
    public Transform cameraPose;

    public float nearPlane = 0.1f; // origine du volume visuel
    public float farPlane = 0.5f;  // fin du volume visuel
    [Range(0.1f, 10f)]
    public float frustumScale = 0.5f;

    /// <summary>
    /// When true, rays point along local +z; otherwise along -z.
    /// </summary>
    public bool invertForward = true;

    private LineRenderer lineRenderer;

    void Start()
    {
        // Overrides the inspector value and needs an object named TabContent carrying
        // TabsBehaviour at Start.
        frustumScale = GameObject.Find("TabContent").GetComponent<TabsBehaviour>().camerasSlider.mainSlider.value;

        lineRenderer = gameObject.AddComponent<LineRenderer>();
        lineRenderer.widthMultiplier = 0.0023f;
        lineRenderer.material = new Material(Shader.Find("Sprites/Default"));
        lineRenderer.useWorldSpace = true;
        lineRenderer.material.color = new Color(1, 1, 1, 0.2f);


        DrawFrustum();
    }

    public void SetHighlight(bool highlighted)
    {
        // Switches between 0.6 and the 0.2 alpha set in Start; Start must have run first.
        lineRenderer.material.color = highlighted ? new Color(1, 1, 1, 0.6f) : new Color(1, 1, 1, 0.2f);
    }

    void Update()
    {
        // The flag is cleared after drawing, so a later frame redraws only after a new change.
        if(transform.hasChanged)
        {
            DrawFrustum();
            transform.hasChanged = false;
        }
    }

    public void RefreshFrustum()
    {
        DrawFrustum();
    }

    private void DrawFrustum()
    {
        // Without at least three parameters there is no focal length and principal point, so
        // nothing is drawn.
        if (intrinsic == null || intrinsic.paramsArray == null || intrinsic.paramsArray.Length < 3)
        {
            return;
        }

        float fx, fy, cx, cy;

        string model = intrinsic.model;
        switch (model)
        {
            // Parameter layout is f, cx, cy.
            case "SIMPLE_PINHOLE":
                fx = fy = intrinsic.paramsArray[0];
                cx = intrinsic.paramsArray[1];
                cy = intrinsic.paramsArray[2];
                break;
            // Parameter layout is fx, fy, cx, cy.
            case "PINHOLE":
                fx = intrinsic.paramsArray[0];
                fy = intrinsic.paramsArray[1];
                cx = intrinsic.paramsArray[2];
                cy = intrinsic.paramsArray[3];
                break;
            // Distortion terms after cx, cy are ignored; only the pinhole part shapes the frustum.
            case "SIMPLE_RADIAL":
            case "RADIAL":
                fx = fy = intrinsic.paramsArray[0];
                cx = intrinsic.paramsArray[1];
                cy = intrinsic.paramsArray[2];
                break;
            case "OPENCV":
            case "OPENCV_FISHEYE":
            case "FULL_OPENCV":
                fx = intrinsic.paramsArray[0];
                fy = intrinsic.paramsArray[1];
                cx = intrinsic.paramsArray[2];
                cy = intrinsic.paramsArray[3];
                break;
            default:
                fx = fy = intrinsic.paramsArray[0];
                cx = intrinsic.paramsArray.Length > 1 ? intrinsic.paramsArray[1] : intrinsic.width / 2f;
                cy = intrinsic.paramsArray.Length > 2 ? intrinsic.paramsArray[2] : intrinsic.height / 2f;
                break;
        }

        int width = intrinsic.width;
        int height = intrinsic.height;

        Vector2[] pixelCorners = new Vector2[]
        {
        new Vector2(0, 0),
        new Vector2(width, 0),
        new Vector2(width, height),
        new Vector2(0, height)
        };

        Vector3[] nearPoints = new Vector3[4];
        Vector3[] farPoints = new Vector3[4];

        // Sign of the local z component of every corner ray.
        float zSign = invertForward ? 1f : -1f;

        for (int i = 0; i < 4; i++)
        {
            // Back-projects a pixel corner to the plane z = 1; e.g. with cx 500 and fx 1000, the
            // left edge gives x = -0.5.
            float x = (pixelCorners[i].x - cx) / fx;
            float y = (pixelCorners[i].y - cy) / fy;
            Vector3 rayLocal = new Vector3(x, y, zSign);

            // Normalizing makes near and far distances run along each ray, not along the optical
            // axis.
            Vector3 dir = rayLocal.normalized;

            // nearPlane and farPlane are both scaled by frustumScale before going to world space.
            nearPoints[i] = cameraPose.TransformPoint(dir * nearPlane * frustumScale);
            farPoints[i] = cameraPose.TransformPoint(dir * farPlane * frustumScale);
        }

        // Holds 24 positions: the near loop, the far loop, then a near-to-far pair per corner, all
        // joined in order as one line strip.
        Vector3[] linesSegments = new Vector3[8 * 3];
        int k = 0;

        linesSegments[k++] = nearPoints[0];
        linesSegments[k++] = nearPoints[1];
        linesSegments[k++] = nearPoints[1];
        linesSegments[k++] = nearPoints[2];
        linesSegments[k++] = nearPoints[2];
        linesSegments[k++] = nearPoints[3];
        linesSegments[k++] = nearPoints[3];
        linesSegments[k++] = nearPoints[0];

        linesSegments[k++] = farPoints[0];
        linesSegments[k++] = farPoints[1];
        linesSegments[k++] = farPoints[1];
        linesSegments[k++] = farPoints[2];
        linesSegments[k++] = farPoints[2];
        linesSegments[k++] = farPoints[3];
        linesSegments[k++] = farPoints[3];
        linesSegments[k++] = farPoints[0];

        for (int i = 0; i < 4; i++)
        {
            linesSegments[k++] = nearPoints[i];
            linesSegments[k++] = farPoints[i];
        }

        lineRenderer.positionCount = linesSegments.Length;
        lineRenderer.SetPositions(linesSegments);
    }
}
