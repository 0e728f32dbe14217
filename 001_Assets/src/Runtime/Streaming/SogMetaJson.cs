/*
 * Serializable classes mirror a SOG meta.json and are filled by SogMetaJsonParser. List order
 * matters: SogDataExtractor reads means.files[0]/[1] as low/high bytes, shN.files[0]/[1] as
 * centroids/labels, and count sizes every output array.
 */
using System;
using System.Collections.Generic;

namespace Gsplat.Streaming
{
    [Serializable]
    public class SogMetaJson
    {
        public int version;
        public int count;
        public bool antialias;
        public SogMeans means;
        public SogScales scales;
        public SogQuats quats;
        public SogSh0 sh0;
        public SogShN shN;
    }

    [Serializable]
    public class SogMeans
    {
        public List<float> mins;
        public List<float> maxs;
        public List<string> files;
    }

    [Serializable]
    public class SogScales
    {
        public List<float> codebook;
        public List<string> files;
    }

    [Serializable]
    public class SogQuats
    {
        public List<string> files;
    }

    [Serializable]
    public class SogSh0
    {
        public List<float> codebook;
        public List<string> files;
    }

    [Serializable]
    public class SogShN
    {
        public int count;
        public int bands;
        public List<float> codebook;
        public List<string> files;
    }
}
