// Stand-in for UnityEngine.UI.Selectable / Button / Slider (UnityEngine.UI): interactable state, onClick, a clamped value with onValueChanged.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float val;
        public float minValue = 0f, maxValue = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float value
        {
            get => val;
            set { value = Math.Clamp(value, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue)); if (value == val) return; val = value; onValueChanged.Invoke(value); }
        }
    }
}
