// Stand-in for TextMeshPro (TMPro): text components keep their text; nothing is drawn.
using UnityEngine.UI;

namespace TMPro
{
    public abstract partial class TMP_Text : MaskableGraphic
    {
        public string text = "";
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
