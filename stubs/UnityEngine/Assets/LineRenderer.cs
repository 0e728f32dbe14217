// Stand-in for UnityEngine.LineRenderer (UnityEngine): a plain record of the positions and style it would draw.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class LineRenderer : Component
    {
        /// <summary>
        /// Starts with no positions here, while a LineRenderer added in Unity starts with two.
        /// </summary>
        List<Vector3> points = new List<Vector3>();
        public Material material;
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f, startWidth = 1f, endWidth = 1f;
        public int positionCount
        {
            get => points.Count;
            set { if (value < points.Count) points.RemoveRange(value, points.Count - value); while (points.Count < value) points.Add(default); }
        }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, points.Count); i++) points[i] = positions[i]; }
    }
}
