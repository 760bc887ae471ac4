using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using static Godot.Control;

namespace TorsaTec.Game;

/// <summary>What the terminal's wild meadow card and its pages agree on: how long a wild stays,
/// the encounter tier's colour, a caught beast's portrait-badge, and the bag shown as honest
/// sprites with counts. One meaning for badge, colour and "is it still here", wherever it shows.</summary>
public static class CareerWildLook
{
    /// <summary>The encounter tier's colour: common grass green, uncommon sky, rare violet, and the
    /// shiny gem above all of them.</summary>
    public static Color Tier(string rarity, bool shiny = false) => shiny ? CareerTheme.Gem : rarity switch
    {
        "rare" => new Color("9b5cf6"),
        "uncommon" => new Color("1fa5c9"),
        _ => new Color("5aa83c"),
    };

    /// <summary>Upper case has been the terminal's house style for headings and names; the sprite's
    /// own label in the game's list table can override the base per-ball name.</summary>
    public static string BallName(string name, string key = null) => BallLabel(name, key).ToUpperInvariant();
    /// <summary>
    /// With no key the given name is used as is; with one, the content table may replace it and
    /// falls back to the name.
    /// </summary>
    public static string BallLabel(string name, string key = null) =>
        (key == null ? name : GameText.Content(CareerKeys.Ball(key), name)).Replace("Poke Ball", "Poké Ball");
    public static string TierName(string name, string key) => GameText.Content(CareerKeys.WildTier(key), name);

    /// <summary>Falls back to the plain ball whenever the thrown ball is missing.</summary>
    public static string BallKey(string key) => key ?? "poke";

    /// <summary>The grass says how long it stays in words, and the last turn reads as the last.</summary>
    public static string Stay(int turnsLeft) => turnsLeft > 1
        ? GameText.Format("wild.stay", turnsLeft)
        : GameText.Get("wild.stay.last");
    public static string Lv(int level) => GameText.Format("wild.lv",
        CareerTheme.Args(("level", level.ToString())));

    /// <summary>A chase's odds in the terminal's own vocabulary — the number is the preview's, nothing is guessed here.</summary>
    public static string Chance(ChasePreview c) => $"{c.Chance}%";

    /// <summary>The wild meadow card: every catch as a face, the pokémon on the tier's colour with
    /// a dark-gem shiny badge, hover for what it is and where from. One tile past the last of the
    /// page's fit becomes a plus-more tile, so the card never grows a third row.</summary>
    public static Control Catches(CareerRun run, IReadOnlyList<WildCatch> catches, int perRow = 11, int rows = 2)
    {
        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 6);
        var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        head.AddThemeConstantOverride("separation", 12);
        column.AddChild(head);
        head.AddChild(CareerTheme.Text(GameText.Get("wild.caught.title"), CareerTheme.Label, 15, CareerTheme.Muted));
        // Met and caught are reported separately; zero met gets its own wording rather than "of
        // 0".
        int seen = run.Met;
        head.AddChild(CareerTheme.Text(catches.Count == 0 ? GameText.Get("wild.caught.none") : $"{catches.Count}", CareerTheme.Data, 20));
        var meta = CareerTheme.Text(seen == 0 ? GameText.Get("wild.caught.none-met")
            : GameText.Format("wild.caught.of-met", CareerTheme.Args(("n", seen.ToString()))),
            CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        meta.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(meta);
        // With nothing caught the header alone is returned, so no empty flow row takes up space.
        if (catches.Count == 0) return column;

        var faces = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        faces.AddThemeConstantOverride("h_separation", 8);
        faces.AddThemeConstantOverride("v_separation", 6);
        column.AddChild(faces);
        int room = perRow * rows;
        // When the catches overflow, one slot is given up to the plus tile: with 11 per row and 2
        // rows, 30 catches show 21 faces and "+9", filling exactly 22 slots.
        int more = catches.Count > room ? room - 1 : catches.Count;
        foreach (var c in catches.Take(more))
        {
            var species = run.Pack.FindSpecies(c.Species);
            var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Pass };
            box.AddThemeConstantOverride("separation", 3);
            box.TooltipText = CareerVisitLook.Tooltip(run, c);
            // Only the "egg" origin counts as hatched; any other value is treated as a wild catch.
            bool hatched = c.How == "egg";
            box.AddChild(new CareerWildFace
            {
                Portrait = species != null ? CareerArt.Portrait(species, c.Shiny) : null,
                Frame = hatched ? (c.Shiny ? CareerTheme.Gem : CareerEggLook.Hatched) : Tier(CareerVisitLook.Rarity(run, c), c.Shiny),
                Shiny = c.Shiny,
                Face = 52,
            });
            // A hatched catch is labelled as an egg in place of its level.
            var label = CareerTheme.Text(hatched ? GameText.Get("egg.cap") : Lv(c.Level), CareerTheme.Data, 15, CareerTheme.Muted);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            box.AddChild(label);
            faces.AddChild(box);
        }
        // Only true when the overflow branch was taken, since otherwise more equals the count.
        if (more < catches.Count)
        {
            var plus = CareerTheme.Text($"+{catches.Count - more}", CareerTheme.Data, 22, CareerTheme.Muted);
            plus.CustomMinimumSize = new Vector2(56, 56);
            plus.HorizontalAlignment = HorizontalAlignment.Center;
            plus.VerticalAlignment = VerticalAlignment.Center;
            faces.AddChild(plus);
        }
        return column;
    }

    /// <summary>The bag as it is entered: each kind as its actual sprite with its count. An empty
    /// kind stays on the card faded, so knowing it exists is what tells you to go back to a shop.</summary>
    public static Control Balls(IReadOnlyList<BallCount> balls, int icon = 20, int size = 18, int gap = 10)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", gap);
        foreach (var b in balls)
        {
            var cell = new HBoxContainer();
            // Pass lets the cell show its tooltip while still handing clicks to whatever holds the
            // row.
            cell.MouseFilter = MouseFilterEnum.Pass;
            // A negative count means an unlimited supply and is shown as ∞ with its own tooltip;
            // zero and above are real counts.
            cell.TooltipText = b.Count < 0
                ? GameText.Format("wild.ball.unlimited-tip", CareerTheme.Args(("ball", BallLabel(b.Name, b.Key))))
                : GameText.Format("wild.ball.count-tip", CareerTheme.Args(("ball", BallLabel(b.Name, b.Key)), ("n", b.Count.ToString())));
            cell.AddThemeConstantOverride("separation", 2);
            cell.AddChild(new CareerBallIcon { Ball = b.Key, CustomMinimumSize = new Vector2(icon, icon), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            var count = b.Count >= 0
                ? CareerTheme.Text($"×{b.Count}", CareerTheme.Data, size, b.Count == 0 ? CareerTheme.Muted : (Color?)null)
                : CareerTheme.Text("∞", CareerTheme.Label, size + 2);
            count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            cell.AddChild(count);
            // An empty kind is both muted in its count and faded as a whole cell, yet stays on the
            // row.
            if (b.Count == 0) cell.Modulate = new Color(1, 1, 1, 0.55f);
            row.AddChild(cell);
        }
        return row;
    }
}
