/*
 * ApplyRuntimeData stores references to the caller's splat arrays and uploads them into a
 * GsplatRendererImpl. UpdateGPUData can be called again after those arrays change; it recreates
 * the GPU side only when the splats need more room or the SH band count changes. Update draws
 * every frame while Valid holds. The component registers with GsplatSorter while enabled, and
 * OnDisable frees its GPU resources.
 */
using UnityEngine;

namespace Gsplat
{
    /// Renders splats handed over at runtime (RuntimePlyLoader, ObnelinVisualizer) through the package's GsplatRendererImpl.
    [ExecuteAlways]
    public class GsplatRenderer : MonoBehaviour, IGsplat
    {
        [Range(0, 3)] public int SHDegree = 3;
        public bool GammaToLinear;

        // Runtime data: the caller's arrays (ObnelinVisualizer writes into them by reflection)
        Vector3[] m_rtPositions;
        Vector4[] m_rtColors;
        Vector3[] m_rtScales;
        Vector4[] m_rtRotations;
        float[] m_rtSHs;
        uint m_rtSplatCount;

        GsplatRendererImpl m_renderer;
        uint m_capacity;
        byte m_shBands;
        Bounds m_bounds;

        public bool Valid => m_renderer != null && m_rtSplatCount > 0;
        public uint SplatCount => m_rtSplatCount;
        public ISorterResource SorterResource => m_renderer?.SorterResource;

        public Vector3[] GetPositions() => m_rtPositions;
        public Vector3[] GetScales() => m_rtScales;
        public Vector4[] GetRotations() => m_rtRotations;
        public Vector4[] GetColors() => m_rtColors;

        public void ApplyRuntimeData(RuntimePlyLoader.SplatSceneData data)
        {
            m_rtPositions = data.Positions;
            m_rtColors = data.Colors;
            m_rtScales = data.Scales;
            m_rtRotations = data.Rotations;
            m_rtSHs = data.SHs;
            m_rtSplatCount = (uint)data.SplatCount;
            UpdateGPUData();
        }

        public void UpdateGPUData()
        {
            if (m_rtSplatCount == 0 || m_rtPositions == null) return;
            int n = (int)m_rtSplatCount;
            // SH data is used only when the array holds at least 45 floats per splat (45000 for
            // 1000 splats); anything shorter drops to zero bands.
            byte shBands = (byte)(m_rtSHs != null && m_rtSHs.Length >= n * 45 ? 3 : 0);
            // Shrinking keeps the larger buffers and uploads only the first n entries, so
            // m_capacity can exceed the current splat count.
            if (m_renderer == null || n > m_capacity || shBands != m_shBands)
            {
                m_renderer?.Dispose();
                m_renderer = new GsplatRendererImpl(m_rtSplatCount, shBands);
                m_capacity = m_rtSplatCount;
                m_shBands = shBands;
            }
            // Scales, rotations and colors must each hold at least n entries, since all four
            // uploads copy n items.
            m_renderer.PositionBuffer.SetData(m_rtPositions, 0, 0, n);
            m_renderer.ScaleBuffer.SetData(m_rtScales, 0, 0, n);
            m_renderer.RotationBuffer.SetData(m_rtRotations, 0, 0, n);
            m_renderer.ColorBuffer.SetData(m_rtColors, 0, 0, n);
            if (shBands > 0)
                m_renderer.SHBuffer.SetData(m_rtSHs, 0, 0, n * 45);

            // The bounds start at the first position with zero size and grow to enclose the rest;
            // Render receives them each frame.
            m_bounds = new Bounds(m_rtPositions[0], Vector3.zero);
            for (int i = 1; i < n; i++) m_bounds.Encapsulate(m_rtPositions[i]);
        }

        void OnEnable()
        {
            GsplatSorter.Instance.RegisterGsplat(this);
            // OnDisable disposed the GPU side, so the data is uploaded again on enable.
            UpdateGPUData();
        }

        void OnDisable()
        {
            GsplatSorter.Instance.UnregisterGsplat(this);
            m_renderer?.Dispose();
            m_renderer = null;
        }

        void Update()
        {
            if (Valid)
                m_renderer.Render(m_rtSplatCount, transform, m_bounds, gameObject.layer, GammaToLinear, SHDegree);
        }
    }
}
