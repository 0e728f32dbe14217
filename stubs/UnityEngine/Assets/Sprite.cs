// Stand-in for UnityEngine.Sprite (UnityEngine): a plain record (name).
namespace UnityEngine
{
    public class Sprite : Object { }
}
