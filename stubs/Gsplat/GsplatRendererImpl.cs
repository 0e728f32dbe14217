// Stands in for the gsplat-unity package's GPU side: the splat buffers as plain records; Render records what it would draw.
using UnityEngine;

namespace Gsplat
{
    /// <summary>
    /// Allocates the splat buffers, the SH one only for nonzero bands; Dispose releases and clears
    /// them.
    /// </summary>
    public class GsplatRendererImpl
    {
        public GraphicsBuffer PositionBuffer { get; private set; }
        public GraphicsBuffer ScaleBuffer { get; private set; }
        public GraphicsBuffer RotationBuffer { get; private set; }
        public GraphicsBuffer ColorBuffer { get; private set; }
        public GraphicsBuffer SHBuffer { get; private set; }
        public ISorterResource SorterResource { get; } = new GsplatSorter.Resource();
        public uint RenderedCount { get; private set; }
        public int RenderCalls { get; private set; }

        public GsplatRendererImpl(uint splatCount, byte shBands)
        {
            int n = (int)splatCount;
            PositionBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 12);
            ScaleBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 12);
            RotationBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 16);
            ColorBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 16);
            if (shBands > 0)
                SHBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, GsplatUtils.SHBandsToCoefficientCount(shBands) * n, 12);
        }

        /// <summary>
        /// Ignores transform, bounds, layer and shading arguments, which the package's renderer
        /// uses to draw.
        /// </summary>
        public void Render(uint splatCount, Transform transform, Bounds localBounds, int layer,
            bool gammaToLinear = false, int shDegree = 3)
        {
            RenderedCount = splatCount;
            RenderCalls++;
        }

        public void Dispose()
        {
            PositionBuffer?.Release();
            ScaleBuffer?.Release();
            RotationBuffer?.Release();
            ColorBuffer?.Release();
            SHBuffer?.Release();
            PositionBuffer = ScaleBuffer = RotationBuffer = ColorBuffer = SHBuffer = null;
        }
    }
}
