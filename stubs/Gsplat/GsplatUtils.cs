// Stands in for the gsplat-unity package's GPU side: its helper for SH coefficient counts.
namespace Gsplat
{
    public static class GsplatUtils
    {
        public static int SHBandsToCoefficientCount(byte shBands) => (shBands + 1) * (shBands + 1) - 1;
    }
}
