// Stand-in for Modern UI Pack's SliderManager / ButtonManager / ProgressBar (Michsky.MUIP): the state those widgets keep.
using UnityEngine;
using UnityEngine.UI;

namespace Michsky.MUIP
{
    public class SliderManager : MonoBehaviour
    {
        public Slider mainSlider;
        void Awake() { if (mainSlider == null) mainSlider = GetComponent<Slider>() ?? gameObject.AddComponent<Slider>(); }
    }

    public class ButtonManager : MonoBehaviour
    {
        public Sprite buttonIcon;
        public void SetIcon(Sprite icon) => buttonIcon = icon;
    }

    public class ProgressBar : MonoBehaviour
    {
        public float currentPercent;
        public void UpdateUI() { }
    }
}
