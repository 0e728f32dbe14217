// Stand-in for Unity's Camera (UnityEngine): perspective parameters and matrices, Camera.main.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The lens values are fixed and read-only in this stub, while Unity's Camera lets scripts
        /// set them.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public float aspect { get; } = 16f / 9f;
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; } = 1000f;
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public static Camera main
        {
            get
            {
                foreach (var g in Scene.All)
                    if (g.tag == "MainCamera" && g.activeInHierarchy)
                        foreach (var c in g.comps) if (c is Camera cam) return cam;
                return null;
            }
        }
    }
}
