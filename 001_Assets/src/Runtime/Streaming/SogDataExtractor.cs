using System.IO.Compression;
using UnityEngine;

namespace Gsplat.Streaming
{
    /// <summary>
    /// Data extracted from SOG file
    /// </summary>
    public class SogExtractedData
    {
        public float[] means;
        public float[] scale;
        public float[] quat;
        public float[] sh0;
        public float[] shN;
        public int shNBands;
    }
}
