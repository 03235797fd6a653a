using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

// J63: the legacy customizer's buttons show one panel at a time.
public class CustomizerUiTests
{
    [Fact]
    public void EachButtonShowsOnlyItsPanel()
    {
        Player.Reset();
        var host = new GameObject("Customizer");
        host.SetActive(false);
        var switcher = host.AddComponent<PanelSwitcher>();
        string[] parts = { "chin", "nose", "lips", "hair" };
        var buttons = new Button[4];
        var panels = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            buttons[i] = new GameObject(parts[i] + "Button").AddComponent<Button>();
            panels[i] = new GameObject(parts[i] + "Panel");
            switcher.Field(parts[i] + "Button", buttons[i]).Field(parts[i] + "Panel", panels[i]);
        }
        host.SetActive(true);
        Assert.Equal(new[] { true, false, false, false }, System.Array.ConvertAll(panels, p => p.activeSelf));

        buttons[2].onClick.Invoke();
        Assert.Equal(new[] { false, false, true, false }, System.Array.ConvertAll(panels, p => p.activeSelf));
    }
}
