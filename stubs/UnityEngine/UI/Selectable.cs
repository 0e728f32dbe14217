// Stand-in for UnityEngine.UI.Selectable / Button / Slider (UnityEngine.UI): interactable state, a clamped value.
using System;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's Slider, the clamped value raises no change event.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
    }

    public class Slider : Selectable
    {
        float val;
        public float minValue = 0f, maxValue = 1f;
        public float value
        {
            get => val;
            set => val = Math.Clamp(value, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue));
        }
    }
}
