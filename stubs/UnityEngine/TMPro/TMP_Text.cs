// Stand-in for TextMeshPro's TMP_Text / TextMeshProUGUI / TextMeshPro / TMP_InputField (TMPro): the text state the UI would show.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        string value = "";
        public UnityEvent<string> onValueChanged { get; set; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; set; } = new UnityEvent<string>();
        public string text
        {
            get => value;
            set { value ??= ""; if (this.value == value) return; this.value = value; onValueChanged.Invoke(value); }
        }
    }
}
