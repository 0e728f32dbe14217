// Stand-in for TextMeshPro's TMP_Text / TextMeshProUGUI / TextMeshPro / TMP_InputField (TMPro): the text state the UI would show.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        string value = "";
        public string text
        {
            get => value;
            set => this.value = value ?? "";
        }
    }
}
