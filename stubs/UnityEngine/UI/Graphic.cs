// Stand-in for UnityEngine.UI.Graphic / MaskableGraphic / RawImage (UnityEngine.UI): the state a UI element would draw; the GameObject gets a RectTransform.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public class MaskableGraphic : Graphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }
}
