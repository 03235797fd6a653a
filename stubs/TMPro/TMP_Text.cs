// Stand-in for TMPro: TMP_Text and TextMeshProUGUI keeping their text and colour (SetText formats like TMP); nothing is drawn.
using System.Globalization;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;

        public void SetText(string sourceText, float arg0)
        {
            text = string.Format(CultureInfo.InvariantCulture, sourceText, arg0);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
