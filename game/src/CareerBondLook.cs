using Godot;
using System.Linq;
using Career = TorsaTec.Career;

namespace TorsaTec.Game;

/// How a career's grown bonds are shown once the run is over.
public static class CareerBondLook
{
    /// The bond's growth in words: the species' name and both figures, worded
    /// apart when the bond sits at the ceiling.
    public static string Words(TorsaTec.Sim.ContentPack pack, Career.BondGrowth bond)
    {
        var words = new KeywordArgs()
            .Set("name", GameText.SpeciesName(pack, bond.Species), Tone.Plain)
            .Set("from", bond.From.ToString(), Tone.Plain)
            .Set("to", bond.To.ToString(), Tone.Plain);
        // Four wordings: grew or held, each with a ceiling variant.
        return bond.Grew
            ? GameText.Format(bond.AtTop ? "bond.growth-top" : "bond.growth", words)
            : GameText.Format(bond.AtTop ? "bond.same-top" : "bond.same", words);
    }

    /// The haul's bonds as chips that carry their own picture, laid out in
    /// rows that do not shear apart inside narrow gameplay columns.
    public static Control Row(
        Career.CareerRun run, Career.CareerHaul haul, bool kept)
    {
        // Nothing is shown for a discarded run or a haul with no bonds; callers get null.
        if (!kept || haul.Bonds.Count == 0) return null;
        var rules = run.Content.Partners.Grows;
        var result = run.Result();
        // The per-bond growth this result earns under the partner rules, shown as the row's
        // headline figure.
        int next = rules.For(result, true);
        // Capped only when the run is completed and every goal is cleared.
        bool atCap = result.Completed
            && !(result.GoalsCleared < result.Goals);
        // Every bond of a haul shares the row's rule, so the why is said once,
        // on its own line.
        var box = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = GameText.Format("bond.row.tip", rules.Career, new KeywordArgs()
                .Set("every", rules.EveryGoal.ToString(), Tone.Plain)
                .Set("list", string.Join(", ",
                    haul.Bonds.Select(bond => Words(run.Pack, bond))), Tone.Plain)),
        };
        // The row's tooltip lists every bond's wording, so the tiles repeat none of the row's
        // rule.
        box.AddThemeConstantOverride("separation", 10);
        var words = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(90, 0),
        };
        // Negative separation pulls the three text lines tighter than their line height.
        words.AddThemeConstantOverride("separation", -2);
        words.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        box.AddChild(words);
        words.AddChild(CareerTheme.Text(
            GameText.Get("bond.row.title"), CareerTheme.Label, 15, CareerTheme.Muted));
        words.AddChild(CareerTheme.Text(
            GameText.Format("bond.row.each", new KeywordArgs().Set("n", next.ToString(), Tone.Plain)),
            CareerTheme.Data, 18, CareerTheme.Readable(CareerTheme.Accent)));
        words.AddChild(CareerTheme.Text(
            GameText.Get(atCap ? "bond.row.why-every" : "bond.row.why-career"),
            CareerTheme.LabelSemi, 12, CareerTheme.Muted));
        // Each bond as its own mini-card: a face, the name at card weight, and
        // the figures set apart, legible at a glance.
        foreach (var bond in haul.Bonds)
            box.AddChild(Tile(run, bond));
        return box;
    }

    /// One bond as a mini-card: portrait, name, and figures — from ▶ to when
    /// it grew, the figure alone when it held, a top chip at the ceiling.
    static Control Tile(Career.CareerRun run, Career.BondGrowth bond)
    {
        // Species may be missing from the pack; the tile then falls back to the raw id, no
        // portrait and the default stat's frame colour.
        var species = run.Pack.FindSpecies(bond.Species);
        var box = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Pass,
            CustomMinimumSize = new Vector2(136, 0),
            TooltipText = bond.AtTop
                ? GameText.Format("bond.tile.top-tip", new KeywordArgs()
                    .Set("words", Words(run.Pack, bond), Tone.Plain)
                    .Set("top", bond.Top.ToString(), Tone.Plain))
                : Words(run.Pack, bond),
        };
        box.AddThemeConstantOverride("separation", 6);
        var stat = species != null
            ? run.Content.Rules.Facilities[run.Content.Specialty(species)].Stat
            : default;
        box.AddChild(new CareerLogFace
        {
            Art = species != null ? CareerArt.Portrait(species) : null,
            Frame = CareerTheme.StatColors[(int)stat],
            Side = 42,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        var words = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        words.AddThemeConstantOverride("separation", -3);
        box.AddChild(words);
        var nameLabel = CareerTheme.Text(
            (species != null ? CareerSetupText.Name(species, CareerTheme.Label) : bond.Species)
                .ToUpperInvariant(),
            CareerTheme.Label, 15);
        // Shrinks the name from 15 toward 11 to fit 88 units, keeping tiles an even width.
        CareerTheme.Fit(nameLabel, 88, 15, 11);
        words.AddChild(nameLabel);
        var figures = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        figures.AddThemeConstantOverride("separation", 4);
        words.AddChild(figures);
        // Light skins use their own first colour so the grown figure stays readable.
        var gem = CareerTheme.Readable(
            CareerTheme.Skin.Light ? CareerTheme.Skin.First : CareerTheme.Gem);
        if (bond.Grew)
        {
            // The arrow sits in its own column between the figures.
            figures.AddChild(Mid(CareerTheme.Text(bond.From.ToString(),
                CareerTheme.Data, 19, CareerTheme.Muted)));
            figures.AddChild(Mid(CareerTheme.Text("▶",
                CareerTheme.Label, 13, CareerTheme.Muted)));
            figures.AddChild(Mid(CareerTheme.Text(bond.To.ToString(),
                CareerTheme.Data, 24, gem)));
        }
        else
            figures.AddChild(Mid(CareerTheme.Text(bond.To.ToString(),
                CareerTheme.Data, 24, CareerTheme.Ink)));
        if (bond.AtTop)
            figures.AddChild(Mid(CareerTheme.Chip(GameText.Get("bond.top"), CareerTheme.Gem, 12,
                new Color("1f2a44"), 5)));
        return box;
    }

    /// <summary>
    /// Centres a figure vertically so text of sizes 13 to 24 lines up on one axis.
    /// </summary>
    static Control Mid(Control control)
    {
        control.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return control;
    }
}
