/*
 * Draws a polyline through a list of transforms with a LineRenderer, starting from a path that
 * traces a unit cube's edges. Update pushes each transform's world position to the renderer every
 * frame, so moved or inserted transforms reshape the line. TryInsertPointAt splices a new child
 * transform after the nearest segment's start when a queried position lies within detectionMargin
 * of that segment.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class DynamicBoxDrawer : MonoBehaviour
{
    public List<Transform> linePoints = new List<Transform>();
    public float detectionMargin = 0.05f;

    LineRenderer lineRenderer;

    void Start()
    {
        lineRenderer = GetComponent<LineRenderer>();
        lineRenderer.startWidth = 0.02f;
        lineRenderer.endWidth = 0.02f;

        CreateFullWireframeBox();
    }

    void Update()
    {
        lineRenderer.positionCount = linePoints.Count;
        for (int i = 0; i < linePoints.Count; i++)
        {
            if (linePoints[i] != null)
                lineRenderer.SetPosition(i, linePoints[i].position);
        }
    }

    void CreateFullWireframeBox()
    {
        Transform[] cubeCorners = new Transform[8];
        Vector3[] cornerPositions =
        {
            new Vector3(0,0,0), new Vector3(1,0,0), new Vector3(1,0,1), new Vector3(0,0,1),
            new Vector3(0,1,0), new Vector3(1,1,0), new Vector3(1,1,1), new Vector3(0,1,1)
        };

        for (int i = 0; i < 8; i++)
        {
            GameObject cornerObj = new GameObject("Corner_" + i);
            cornerObj.transform.parent = this.transform;
            // Set in world space after parenting, so the cube spans the origin to (1,1,1) wherever
            // this object sits.
            cornerObj.transform.position = cornerPositions[i];
            cubeCorners[i] = cornerObj.transform;
        }

        // 17 indices covering all 12 edges as one continuous line; some edges repeat, and the
        // doubled 0 gives a zero-length segment.
        int[] cubeEdges = {
            0,1,2,3,0,   // base
            0,4,5,1,     // montée
            5,6,2,       // arête
            6,7,3,       // arête
            7,4          // fermeture
        };

        foreach (int idx in cubeEdges)
            linePoints.Add(cubeCorners[idx]);
    }

    public void TryInsertPointAt(Vector3 worldPos)
    {
        int insertIndex = -1;
        Vector3 closestPoint = Vector3.zero;
        float minDist = float.MaxValue;

        for (int i = 0; i < linePoints.Count - 1; i++)
        {
            Vector3 A = linePoints[i].position;
            Vector3 B = linePoints[i + 1].position;

            Vector3 projected = GetClosestPointOnSegment(A, B, worldPos);
            float dist = Vector3.Distance(worldPos, projected);

            if (dist <= detectionMargin && dist < minDist)
            {
                minDist = dist;
                insertIndex = i;
                closestPoint = projected;
            }
        }

        if (insertIndex != -1)
        {
            GameObject newPoint = new GameObject("NewPoint_" + linePoints.Count);
            newPoint.transform.parent = this.transform;
            newPoint.transform.position = closestPoint;

            // Example: for segment (0,0,0)-(1,0,0), the query (0.5,0.03,0) projects to (0.5,0,0)
            // at distance 0.03 ≤ 0.05, so the new point lands between the two ends.
            linePoints.Insert(insertIndex + 1, newPoint.transform);
        }
    }

    Vector3 GetClosestPointOnSegment(Vector3 A, Vector3 B, Vector3 P)
    {
        Vector3 AP = P - A;
        Vector3 AB = B - A;
        float magAB = AB.sqrMagnitude;
        if (magAB == 0f) return A;

        // t is the position along AB clamped to [0,1], which keeps the result on the segment.
        float t = Mathf.Clamp01(Vector3.Dot(AP, AB) / magAB);
        return A + AB * t;
    }
    
}
