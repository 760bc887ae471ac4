using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// One card laid out: its role and tag, its bond, its rates, its effects and
/// story skills, each as a row with what it does and whether it is on. The rows
/// come from <see cref="CardView"/>.
/// </summary>
public partial class CareerCardSheet : VBoxContainer
{
    public CardView Card = null!;
    public ContentPack Pack = null!;
    public CareerContent? Content;
    public string BondText = "";

    public readonly List<Control> Rows = new();

    public IReadOnlyList<StoryHint>? Given;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 4);

        var card = Card;

        // What makes this card what it is: its role for an own card, its tag,
        // and the bond it is at.
        var line = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("h_separation", 8);
        line.AddThemeConstantOverride("v_separation", 2);
        AddChild(line);
        // Only an own card gets a role chip, and only that chip joins Rows; the tag and bond
        // labels do not.
        if (card.Own)
        {
            var role = CareerCardLook.RoleChip(card.Role, 21);
            role.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(role);
            Rows.Add(role);
        }
        // The tag chip needs career content, so without Content the header shows just the role and
        // bond.
        if (CareerCardLook.ShowsTag(card) && Content is not null)
        {
            var tag = CareerCardLook.TagChip(card, Content, 17);
            tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(tag);
        }
        var bond = CareerTheme.Text(BondText, CareerTheme.LabelSemi, 18, CareerTheme.Muted);
        bond.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bond.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(bond);

        // The lines under it say what the tag and the boost mean.
        if (Content is not null)
        {
            var tag = CareerCardLook.TagLine(card, Content);
            if (tag is not null) AddChild(Words(tag, CareerTheme.Muted));
        }
        var boost = CareerCardLook.BoostLine(card);
        if (boost is not null) AddChild(Words(boost, CareerTheme.Ink));

        // The card's rates, then its effects and story skills.
        Row(CardEffects.TrainingName, CardView.Percent(card.TrainingH), CardEffects.TrainingTip, on: true, from: 0);
        Row(CardEffects.BondTrainingName, CardView.Percent(card.BondTrainingH), CardEffects.BondTrainingTip, on: true, from: 0);
        Row(CardEffects.StartName, card.StartGauge.ToString(), CardEffects.StartTip, on: true, from: 0);
        var raised = CareerCardLook.RaisedLine(card, Pack);
        // Evolved effects are left out of these rows. A raised effect takes the raised note and a
        // perk takes the perk note; an effect that is both shows only the raised note.
        foreach (var e in card.Effects.Where(e => !e.Evolved))
            Row(e.Name, e.Text, e.Perk ? e.Tip + " " + GameText.Get("career.card.perk-tip") : e.Tip, e.On, e.From, note: e.Raised ? raised : e.Perk ? GameText.Get("career.card.perk") : null);

        var names = CareerCardLook.Names(Pack);
        foreach (var s in card.Story)
            Row(names(s.Skill), $"+{s.Levels}", CareerCardLook.StoryRowTip(s, card, names, Given), on: s.On, from: s.From, gold: s.Gold);

        // What the card adds as it grows.
        if (Content is not null)
            foreach (var text in CareerCardLook.Growth(card, Content, Pack, Given is { Count: > 0 }))
                AddChild(Words(text, CareerTheme.Ink));

        // The skills this card can hint at; tap to see what a hint is.
        var hints = CareerTheme.Text(GameText.Format("career.sheet.hints",
            new KeywordArgs().Set("skills", string.Join(", ", card.Hints.Select(h => CareerCardLook.SkillName(Pack, h))), Tone.Plain)),
            CareerTheme.LabelSemi, 17, CareerTheme.Muted);
        hints.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Pass rather than Ignore lets the label take the touch for its tooltip while the event
        // still reaches the containers above it.
        hints.MouseFilter = MouseFilterEnum.Pass;
        hints.TooltipText = GameText.Get("career.sheet.hints-tip");
        CareerRankLook.TapShows(hints);
        AddChild(hints);
    }

    /// <summary>
    /// A line of flowing words with its key words highlighted.
    /// </summary>
    static Control Words(string markup, Color ink)
    {
        var label = KeywordLine.Of(markup, CareerTheme.LabelSemi, CareerTheme.Size(17), ink);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return label;
    }

    /// <summary>
    /// One row of the sheet — touch it and its tooltip says what it is, whether
    /// or not it is switched on.
    /// </summary>
    void Row(string name, string value, string tip, bool on, int from, bool gold = false, string? note = null)
    {
        // Each row's tooltip is built once here from the name and tip given; a gold row uses its
        // own text key, so the tip wording can differ from a plain row.
        var panel = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Pass,
            TooltipText = gold
                ? GameText.Format("career.sheet.row-gold-tip", new KeywordArgs().Set("name", name, Tone.Plain).Set("tip", tip, Tone.Plain))
                : GameText.Format("career.sheet.row-tip", new KeywordArgs().Set("name", name, Tone.Plain).Set("tip", tip, Tone.Plain)),
            MouseDefaultCursorShape = CursorShape.Help,
        };
        // A gold row that is on gets a lit gold field with dark ink; otherwise
        // the row keeps the recessed panel.
        bool lit = gold && on;
        panel.AddThemeStyleboxOverride("panel", lit
            ? CareerTheme.Box(CareerCardLook.Gold, CareerCardLook.GoldDeep, 10, 3, false, 6)
            : CareerTheme.Box(CareerTheme.Inset, null, 10, 3, false, 6));
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        panel.AddChild(row);
        // Ink has three states: dark gold ink on a lit row, normal ink on an on row, and muted ink
        // on an off row, so an off gold row reads as dimmed.
        var ink = lit ? CareerCardLook.GoldInk : on ? CareerTheme.Ink : CareerTheme.Muted;
        if (gold)
            row.AddChild(new CareerGoldStar
            {
                Fill = lit ? CareerCardLook.GoldDeep : CareerCardLook.Gold,
                CustomMinimumSize = new Vector2(20, 20),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            });
        var label = CareerTheme.Text(name, CareerTheme.LabelSemi, 20, ink);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        if (note is not null)
        {
            // The name and its note share a wrapping flow, so they stay apart
            // when the panel is too narrow to hold them on one line.
            var texts = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            texts.AddThemeConstantOverride("h_separation", 6);
            // The negative vertical gap pulls a wrapped note up under the name, so two stacked
            // lines take less height than two separate labels would.
            texts.AddThemeConstantOverride("v_separation", -2);
            row.AddChild(texts);
            texts.AddChild(label);
            var noted = CareerTheme.Text(note, CareerTheme.LabelSemi, 16, CareerTheme.Muted);
            noted.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            texts.AddChild(noted);
        }
        else
        {
            // The name wraps onto as many lines as it needs; a one-pixel minimum
            // lets the row shrink it instead of growing wider.
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // Without this width, an autowrapped label can demand its full text width and push the
            // value off the row.
            label.CustomMinimumSize = new Vector2(1, 0);
            row.AddChild(label);
        }
        // A row whose bond has not been reached yet shows the bond it starts at.
        if (!on && from > 1)
        {
            var key = CareerTheme.Chip(
                GameText.Format("career.sheet.bond-chip", new KeywordArgs().Set("from", from.ToString(CultureInfo.InvariantCulture), Tone.Plain)),
                CareerTheme.FrameMid, 15, CareerTheme.Ink);
            key.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(key);
        }
        var num = CareerTheme.Text(value, CareerTheme.Data, 21, ink);
        num.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(num);
        CareerRankLook.TapShows(panel);       // a touch or click runs the row's tooltip on the spot
        AddChild(CareerRankLook.Tall(panel));
        // Rows holds the panel, not the wrapper from Tall, so anything that reads Rows gets the
        // panel that has the tooltip.
        Rows.Add(panel);
    }
}

/// <summary>
/// A five-point star in a flat colour, outlined in the gold ink. Shapes come out
/// of the shared <see cref="CareerCardLook.Star"/>.
/// </summary>
public partial class CareerGoldStar : Control
{
    public Color Fill = CareerCardLook.Gold;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        float r = Mathf.Min(Size.X, Size.Y) / 2;
        // The centre is nudged down by 6% of the radius. A radius of 10 moves it 0.6 pixels.
        var center = Size / 2 + new Vector2(0, r * 0.06f);
        DrawColoredPolygon(CareerCardLook.Star(center, r), CareerCardLook.GoldInk);
        // The inner star at 74% of the radius sits on the outer one drawn in gold ink, so the ink
        // shows as an outline about a quarter of the radius wide.
        DrawColoredPolygon(CareerCardLook.Star(center, r * 0.74f), Fill);
    }
}
