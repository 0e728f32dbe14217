// Stand-in for Modern UI Pack's SliderManager / ButtonManager / ProgressBar (Michsky.MUIP): the state those widgets keep.
using TMPro;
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
        public string buttonText = "Button";
        public bool isInteractable = true;
        public void SetIcon(Sprite icon) => buttonIcon = icon;
        public void Interactable(bool value) => isInteractable = value;
    }

    public class ProgressBar : MonoBehaviour
    {
        public float currentPercent, maxValue = 100f;
        public int decimals;
        public bool isOn;
        public Image loadingBar;
        public TextMeshProUGUI textPercent;
        public void UpdateUI()
        {
            if (loadingBar != null) loadingBar.fillAmount = currentPercent / maxValue;
            if (textPercent != null) textPercent.text = currentPercent.ToString("F" + decimals) + "%";
        }
    }
}
