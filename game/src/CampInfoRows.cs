using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

partial class CareerCamp
{
    /// <summary>An info row as the paddock draws one: an icon, the name over its words, its chips
    /// and a chip at its end; its tip on hover.</summary>
    static Control PaddockRow(string icon, string name, string words, IReadOnlyList<CampBagRow.Chip> chips,
        CampTipText? tip = null, CampBagRow.Chip cost = null)
    {
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Pass, CustomMinimumSize = new Vector2(420, 0) };
        panel.AddThemeStyleboxOverride("panel", CareerTheme.Window(14, 10));
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        panel.AddChild(row);
        if (icon != "") row.AddChild(CareerTheme.Text(icon, CareerTheme.Display, 22));
        var text = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        text.AddChild(CareerTheme.Text(name.ToUpperInvariant(), CareerTheme.Label, 16));
        var body = CareerTheme.Text(words, CareerTheme.LabelSemi, 13, CareerTheme.Muted);
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.CustomMinimumSize = new Vector2(1, 0);
        text.AddChild(body);
        row.AddChild(text);
        foreach (var chip in cost == null ? chips : [.. chips, cost])
        {
            var c = CareerTheme.Chip(chip.Text.ToUpperInvariant(), chip.Color, 13, CareerTheme.TextOn(chip.Color));
            c.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(c);
        }
        if (tip is { } t) CampTip.Attach(panel, () => t);
        return panel;
    }

    /// <summary>The demo's cards, one at a time from the i-th, each held for its seconds over the
    /// camp; a missing card is passed over. The last stays up for then to take down.</summary>
    void ShowFor(List<Func<Control?>> cards, int i, double seconds, Action then)
    {
        Control? card = null;
        while (i < cards.Count && (card = cards[i]()) == null) i++;
        if (card == null) { then(); return; }
        _busy = true;
        _fx!.AddChild(card);
        card.Position = (GetViewportRect().Size - card.GetCombinedMinimumSize()) / 2;
        DemoAfter(seconds, () =>
        {
            if (i + 1 >= cards.Count) { then(); return; }
            card.QueueFree();
            ShowFor(cards, i + 1, seconds, then);
        });
    }
}

/// <summary>The words the camp's guide pieces show.</summary>
public static class CampGuide
{
    /// <summary>The badge on an ability's row.</summary>
    public static string AbilityBadge => GameText.Get("paddock.screen.ability");

    /// <summary>The tip on the row of the five stats' total.</summary>
    public static CampTipText FivesTip(int total) => new(GameText.Get("camp.row.fives").ToUpperInvariant(),
        GameText.Format("camp.row.fives-tip", total), null, CareerTheme.BandLabel);
}

/// <summary>A one-line info row: a glyph, a label, its value and an icon in the row's colour; its tip on hover.</summary>
public partial class TinyRow : PanelContainer
{
    public TinyRow() { }

    public TinyRow(string glyph, string label, string value, Color color, string icon, CampTipText? tip = null)
    {
        MouseFilter = MouseFilterEnum.Pass;
        AddThemeStyleboxOverride("panel", CareerTheme.Window(14, 10));
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        row.AddChild(CareerTheme.Text(glyph, CareerTheme.Display, 22, color));
        var name = CareerTheme.Text(label.ToUpperInvariant(), CareerTheme.Label, 16);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(name);
        row.AddChild(CareerTheme.Text(value, CareerTheme.Data, 18, color));
        row.AddChild(MenuStyle.IconRect(icon, color, 20));
        if (tip is { } t) CampTip.Attach(this, () => t);
    }
}

/// <summary>How an ability is marked in the camp.</summary>
public static class AbilityTip
{
    /// <summary>A hidden ability in the gem's colour, the one the racer was started with in the
    /// accent, any other muted.</summary>
    public static Color AccentColor(CareerRun run, AbilityInfo a) =>
        a.Hidden ? CareerTheme.Gem : run.Start.Ability == a.Key ? CareerTheme.Accent : CareerTheme.Muted;
}
