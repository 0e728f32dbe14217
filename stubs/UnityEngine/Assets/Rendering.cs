// Stand-in for UnityEngine.Rendering (UnityEngine.Rendering): the rendering enums the scripts and the Gsplat stand-in name.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
