// Stand-in for Unity's GeometryUtility (UnityEngine): frustum planes (left, right, bottom, top, near, far; normals inward) and plane/box tests.
namespace UnityEngine
{
    /// <summary>
    /// Frustum planes are normalized sums and differences of the matrix's rows, and a box fails the
    /// test when even its farthest corner along some plane's normal is behind that plane.
    /// </summary>
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix) { var p = new Plane[6]; CalculateFrustumPlanes(worldToProjectionMatrix, p); return p; }
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] e = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++)
            {
                float len = ((Vector3)e[i]).magnitude;
                planes[i] = new Plane { normal = (Vector3)e[i] / len, distance = e[i].w / len };
            }
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, x = bounds.extents;
            foreach (var p in planes)
            {
                Vector3 n = p.normal;
                if (Vector3.Dot(n, c) + p.distance + Mathf.Abs(n.x) * x.x + Mathf.Abs(n.y) * x.y + Mathf.Abs(n.z) * x.z < 0f) return false;
            }
            return true;
        }
    }
}
