// Stands in for the gsplat-unity package's GPU side: a renderer's sorting resources.
namespace Gsplat
{
    public interface ISorterResource
    {
    }
}
