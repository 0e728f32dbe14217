// Stands in for the gsplat-unity package's GPU side: the sorter keeps the registered splat renderers (no GPU sort).
using System.Collections.Generic;

namespace Gsplat
{
    public class GsplatSorter
    {
        public static GsplatSorter Instance { get; } = new GsplatSorter();
        public readonly List<IGsplat> Gsplats = new List<IGsplat>();

        public void RegisterGsplat(IGsplat gsplat)
        {
            if (!Gsplats.Contains(gsplat)) Gsplats.Add(gsplat);
        }

        public void UnregisterGsplat(IGsplat gsplat) => Gsplats.Remove(gsplat);

        internal class Resource : ISorterResource
        {
            public bool Initialized;
        }
    }
}
