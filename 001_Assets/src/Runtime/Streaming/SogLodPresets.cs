namespace Gsplat.Streaming
{
    /// <summary>
    /// LOD preset configurations
    /// </summary>
    public enum SogStreamingPreset
    {
        /// <summary>
        /// Each name matches the SogLodPresets config of the same name.
        /// </summary>
        DesktopMax,     // Widest LOD range for desktop
        Desktop,        // Standard LOD for desktop
        MobileMax,      // Narrow LOD range for mobile (higher quality)
        Mobile          // Aggressive LOD for mobile
    }
}
