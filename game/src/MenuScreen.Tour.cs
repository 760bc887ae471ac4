using Godot;

namespace TorsaTec.Game;

public partial class MenuScreen : Node
{
    /// <summary>The ring of Chansey's Home tour, read off the page on screen: a page anchored to a
    /// tab rings that tab, the start page Home's go pill, the trainer page the trainer chip, and the
    /// pages about a tab's inside the open page.</summary>
    Rect2? FeatureFrame()
    {
        var page = GetChildren().OfType<ChanseyLine>().FirstOrDefault(l => l.Key == "home")?.Current;
        if (page == null) return null;
        var values = page.Values ?? new Dictionary<string, string>();
        foreach (var (key, _) in MenuTabs.All)
            if (values.ContainsKey(key) && _tabs != null) return _tabs.TabScreenRect(MenuTabs.Index(key));
        if (values.ContainsKey("start")) return ChanseyLine.At((_pages.Count > 0 ? _pages[0] as HomePage : null)?.GoButton);
        if (page.Text == GameText.Get("guide.home.trainer")) return ChanseyLine.At(_chip);
        return ChanseyLine.At(_pageHolder);
    }

    /// <summary>A touch on the tour's ring, handed on to the tab under it as a tap would be.</summary>
    void Anchor(Vector2 at)
    {
        for (int i = 0; i < MenuTabs.All.Length; i++)
            if (_tabs.TabScreenRect(i).HasPoint(at) && i != _tab) { MenuSound.Play("tab"); ShowTab(i, true); }
    }

    /// <summary>The values of a tour page anchored to a tab: the tab's key, filled with its label.</summary>
    static Dictionary<string, string> Anchored(string tab) => new() { [tab] = TabLabel(tab) };

    /// <summary>A tab's label as the bar draws it.</summary>
    static string TabLabel(string tab) => MenuTabs.Shown(tab).ToUpperInvariant();
}
