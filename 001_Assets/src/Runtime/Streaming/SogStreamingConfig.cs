/*
 * Holds streaming and LOD tuning values, along with four static preset instances that share the
 * same distance thresholds but differ in LOD range, concurrent loads and cache size. The presets
 * are readonly fields holding mutable objects, so a change made to a preset's fields through any
 * reference is seen by every user of that preset.
 */
using System;
using UnityEngine;

namespace Gsplat.Streaming
{
    [Serializable]
    public class SogStreamingConfig
    {
        /// <summary>
        /// The presets pair this with lodRangeMax as DesktopMax 0–5, Desktop 0–2, MobileMax 1–2 and
        /// Mobile 2–5. These defaults match DesktopMax.
        /// </summary>
        [Tooltip("Minimum LOD range")]
        public int lodRangeMin = 0;

        [Tooltip("Enable debug visualization")]
        public bool debugVisualization = false;

        /// <summary>
        /// Five ascending thresholds, which all four presets repeat unchanged.
        /// </summary>
        [Tooltip("Distance thresholds for LOD levels")]
        public float[] lodDistances = { 15f, 30f, 80f, 250f, 300f };

        [Tooltip("Maximum LOD range")]
        public int lodRangeMax = 5;

        [Tooltip("Update distance for LOD changes")]
        public float lodUpdateDistance = 1f;

        [Tooltip("Underfill limit for LOD")]
        public int lodUnderfillLimit = 10;

        [Tooltip("Maximum concurrent chunk loads")]
        public int maxConcurrentLoads = 4;

        [Tooltip("Maximum cached chunks")]
        public int maxCachedChunks = 32;

        /// <summary>
        /// No preset sets this field, lodUpdateDistance, lodUnderfillLimit or debugVisualization,
        /// so all of them keep these initializer values.
        /// </summary>
        [Tooltip("Chunk cache time in seconds")]
        public float chunkCacheTime = 30f;
    }

    /// <summary>
    /// Predefined LOD configuration presets
    /// </summary>
    public static class SogLodPresets
    {
        /// <summary>
        /// Desktop preset with the widest LOD range and largest cache
        /// </summary>
        public static readonly SogStreamingConfig DesktopMax = new SogStreamingConfig
        {
            lodDistances = new float[] { 15f, 30f, 80f, 250f, 300f },
            lodRangeMin = 0,
            lodRangeMax = 5,
            maxConcurrentLoads = 6,
            maxCachedChunks = 64
        };

        /// <summary>
        /// Standard LOD - balanced quality and performance
        /// </summary>
        public static readonly SogStreamingConfig Desktop = new SogStreamingConfig
        {
            lodDistances = new float[] { 15f, 30f, 80f, 250f, 300f },
            lodRangeMin = 0,
            lodRangeMax = 2,
            maxConcurrentLoads = 4,
            maxCachedChunks = 32
        };

        /// <summary>
        /// Mobile preset with a narrow LOD range (higher quality)
        /// </summary>
        public static readonly SogStreamingConfig MobileMax = new SogStreamingConfig
        {
            lodDistances = new float[] { 15f, 30f, 80f, 250f, 300f },
            lodRangeMin = 1,
            lodRangeMax = 2,
            maxConcurrentLoads = 2,
            maxCachedChunks = 16
        };

        /// <summary>
        /// Mobile optimized - aggressive LOD, minimal detail
        /// </summary>
        public static readonly SogStreamingConfig Mobile = new SogStreamingConfig
        {
            lodDistances = new float[] { 15f, 30f, 80f, 250f, 300f },
            lodRangeMin = 2,
            lodRangeMax = 5,
            maxConcurrentLoads = 2,
            maxCachedChunks = 8
        };
    }
}
