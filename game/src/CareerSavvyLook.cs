using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Savvy on the chart: the colour and the word for one field's band, and the
/// plain-words tooltip. <see cref="CareerRankLook.Wrap"/> runs over the chip's
/// tooltip, because it carries more words than fit on one line.
/// </summary>
public static class CareerSavvyLook
{
    /// <summary>The chip's tint: the band's place among the rules' bands, spread
    /// over four swatches from good to bad.</summary>
    public static Color Color(SavvyRules rules, FieldSavvy s)
    {
        int count = Math.Max(1, rules?.Bands.Length ?? 1);
        // A band not found in the rules gives -1, clamped to the first, best swatch.
        int band = Math.Max(0, Array.IndexOf(rules?.Bands ?? Array.Empty<SavvyBand>(), s.Band));
        Color[] palette = { CareerTheme.Good, new Color("3f9fe0"), CareerTheme.Warn, CareerTheme.Bad };
        // The band index is scaled onto the four swatches: with 3 bands they get swatches 0, 1 and
        // 3. No rules or a single band gives the first swatch.
        if (count > 1) return palette[Math.Min(palette.Length - 1, band * (palette.Length - 1) / (count - 1))];
        return palette[0];
    }

    /// <summary>The chip's word: the field's band, upper-cased.</summary>
    public static string ChipText(FieldSavvy s)
    {
        return GameText.Format("savvy.chip", CareerTheme.Args(("band", CareerShown.Shown(s.Band).ToUpperInvariant())));
    }

    public static string Tooltip(CareerRun run, FieldSavvy s)
    {
        SavvyTuning t = run.Pack.Tuning.Savvy;
        RaceRules rules = run.Content.Scenario.Rules;
        // Savvy is on a 0 to 1000 scale; the miss is how far the field's mean sits below the top.
        int miss = 1000 - s.Mean;
        // Waste appears to be in hundredths of a point per 1000 of miss, rounded to the nearest
        // whole: Waste 300 with miss 400 gives (120000 + 5000) / 10000, which is 12.
        int drift = (t.Waste * miss + 5000) / 10000;
        // Rounded to the nearest whole: SpurtMargin 50 with miss 400 gives (20000 + 500) / 1000,
        // which is 20.
        int rail = (t.SpurtMargin * miss + 500) / 1000;
        List<string> parts = new() { GameText.Format("savvy.part.waste", CareerTheme.Args(("n", drift.ToString()))),
            GameText.Format("savvy.part.spurt", CareerTheme.Args(("n", rail.ToString()))) };
        // The chance falls linearly from 100 at full savvy to Look at zero: Look 40 with miss 500
        // gives 100 - 60 * 500 / 1000, which is 70.
        if (rules.Racecraft) parts.Add(GameText.Format("savvy.part.look", CareerTheme.Args(("n", (100 - (100 - t.Look) * miss / 1000).ToString()))));
        if (rules.Defending) parts.Add(GameText.Format("savvy.part.cover", CareerTheme.Args(("n", (100 - (100 - t.Cover) * miss / 1000).ToString()))));
        if (rules.RaceReading) parts.Add(GameText.Format("savvy.part.read", CareerTheme.Args(("n", (100 - (100 - t.Read) * miss / 1000).ToString()))));
        // The rail clause is shown only under racecraft and when the weakest runner sits below the
        // rail threshold; it reads "none" if even the strongest is below it.
        string railClause = rules.Racecraft && s.Low < t.Rail
            ? s.High < t.Rail ? " " + GameText.Format("savvy.tip.rail-none", CareerTheme.Args(("n", Grouped(t.Rail)))) : " " + GameText.Format("savvy.tip.rail-some", CareerTheme.Args(("n", Grouped(t.Rail))))
            : "";
        // A mean of 1000 or more means nothing is lost, so the per-part costs are replaced by one
        // line.
        string here = s.Mean >= 1000
            ? GameText.Get("savvy.tip.all-seasoned")
            : GameText.Format("savvy.tip.here", CareerTheme.Args(("parts", GameText.List(parts, false)))) + railClause;
        string head = GameText.Format("savvy.tip.head", CareerTheme.Args(
            ("chip", ChipText(s)), ("mean", Grouped(s.Mean)), ("top", Grouped(1000)),
            ("low", Grouped(s.Low)), ("high", Grouped(s.High))));
        string what = GameText.Format(rules.Racecraft ? "savvy.tip.what-racecraft" : "savvy.tip.what",
            CareerTheme.Args(("top", Grouped(1000)), ("here", here)));
        SavvyRules horizon = run.Content.Scenario.Savvy;
        string bands = horizon is not null
            ? string.Join(", ", horizon.Bands.Select(b => GameText.Format("savvy.tip.band-from", CareerTheme.Args(("band", CareerShown.Shown(b)), ("from", Grouped(b.From))))))
            : "";
        string grow = bands.Length > 0
            ? GameText.Format("savvy.tip.grow-bands", CareerTheme.Args(("bands", bands)))
            : GameText.Get("savvy.tip.grow");
        return $"{head}\n{what}\n{grow}";
    }

    /// <summary>The chip: the band's word on its tint, with the wrapped tooltip.</summary>
    public static PanelContainer Chip(CareerRun run, FieldSavvy s, int size = 16)
    {
        Color c = Color(run.Content.Scenario.Savvy, s);
        PanelContainer chip = new() { MouseFilter = Control.MouseFilterEnum.Stop, TooltipText = CareerRankLook.Wrap(Tooltip(run, s), 62) };
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(c, CareerTheme.WindowFill, 11, 2, true, 6));
        Label t = CareerTheme.Text(ChipText(s), CareerTheme.Label, size, CareerTheme.TextOn(c));
        t.HorizontalAlignment = HorizontalAlignment.Center;
        chip.AddChild(t);
        return chip;
    }

    /// <summary>The chip inside a band that reaches <paramref name="reach"/> pixels
    /// up and 6 to each side. The band takes the mouse, carries the chip's tooltip,
    /// and shows it on a tap; the chip itself ignores the mouse.</summary>
    public static MarginContainer Touch(CareerRun run, FieldSavvy s, int reach = 14)
    {
        PanelContainer chip = Chip(run, s, 16);
        // The chip ignores the mouse so hover and taps land on the band, which carries the same
        // tooltip over a larger area.
        chip.MouseFilter = Control.MouseFilterEnum.Ignore;
        MarginContainer band = new()
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = chip.TooltipText,
            MouseDefaultCursorShape = Control.CursorShape.Help,
        };
        foreach ((string side, int pad) in new[] { ("left", 6), ("right", 6), ("top", reach), ("bottom", 0) })
        {
            band.AddThemeConstantOverride("margin_" + side, pad);
        }
        band.AddChild(chip);
        // A tap on the band shows its tooltip.
        CareerRankLook.TapShows(band);
        return band;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    internal static string Grouped(int n) => n.ToString("#,0", Inv);
}
