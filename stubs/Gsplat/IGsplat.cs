// Stands in for the gsplat-unity package's GPU side: what the sorter asks of a splat renderer.
namespace Gsplat
{
    public interface IGsplat
    {
        uint SplatCount { get; }
        ISorterResource SorterResource { get; }
        bool Valid { get; }
    }
}
