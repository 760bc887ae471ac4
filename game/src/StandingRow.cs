using System;
using System.Linq;
using Godot;
using TorsaTec.Design;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>One standing: a gym-card button with a step-slide ease and a hover window.</summary>
public partial class StandingRow : Button
{
    private int _shownRank = -1;
    private Label _rank;
    private Label _name;
    private Label _detail;
    private Label _time;
    private PanelContainer _rankChip;
    private ProgressBar _stamina;
    private EffectSlot _effect;
    private int _shownStamina = -1;
    private RacerInfo _info;
    private bool _shownFollowed;
    private StyleBoxFlat _fill;
    private bool? _shownStaminaOn;
    private Color? _shownFill;
    private Color? _shownDetailColor;
    private string _shownDetail;
    private Func<bool, bool, Control> _card;
    private SkinPortraitFx _skinFx;
    private int _placedRank = -1;

    public StandingRow() {}

    public bool Phone { get; init; }

    // The phone deck's row metrics; the tower card has its own, tighter ones below.
    private const float Height = 36;
    public const float Width = 334;
    public const float Pitch = 37;
    private float RowPitch => Phone ? Pitch : TowerPitch;

    /// <summary>The tower's own gym-card metrics: a 27-pixel card at two-pixel pitch, over a two-column 307-wide
    /// PC strip—so the card buttons and the grouped tabs underneath share one clean edge. The slots inset from the
    /// edges, so the numbers are too: 132+24+40 over 1+4+28 (with four between) leaves seven spare each way.</summary>
    private const float TowerHeight = 27;
    private const float TowerName = 132;
    private const float TowerEffect = 24;
    private const float TowerData = 40;
    public const float TowerWidth = 307;
    public const float TowerPitch = 28;

    // The eased position, and the standing being eased toward.
    private Vector2 _target;
    private bool _moving;

    /// <summary>Walks the racer's clip by the lived clock—music-locked, deterministic—over their kit and
    /// the body under it (the engine's bob rides the node). No clip, no eyes: eye travel always rests.</summary>
    public void StepSkin(double time, SkinMoments moments, string pose = null)
        => _skinFx?.Step(time, moments, pose);

    public void Setup(RacerInfo info, Color color, string[] moves = null, ItemInfo item = null,
        SignatureInfo signature = null, RacePlan plan = RacePlan.None, bool latePacing = false, bool signatureLevel = false)
    {
        _info = info;
        _card = (hint, wide) => RacerCard.Build(info, color, moves, item, signature, plan, hint, latePacing, signatureLevel, wide);
        TooltipText = Tip(info, moves, item, signature, plan);

        if (!Phone)
        {
            SetupTower(info, color);
            return;
        }

        CustomMinimumSize = new Vector2(Width, Height);
        Size = CustomMinimumSize;
        ApplyBackground();

        // The gym card's hint: a pale-gold wash where the pointer rests—the tracker, the computer picker, the move
        // summary, every row with the card behind it. The flat button reads the pressed stylebox for hover/pressed
        // by default, which is the fight-feedback state; the card rows found that; the deck windows hit it for real.
        var hover = new StyleBoxFlat { BgColor = UiTheme.WindowFill.Lerp(UiTheme.FrameLight, 0.12f) };
        AddThemeStyleboxOverride("hover", hover);
        AddThemeStyleboxOverride("hover_pressed", hover);

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.SetAnchorsPreset(LayoutPreset.FullRect);
        row.OffsetLeft = 4;
        row.OffsetRight = -4;
        row.AddThemeConstantOverride("separation", 6);
        AddChild(row);

        // The rank is the dark chip guarding the paper card from dawn.
        _rankChip = new PanelContainer { CustomMinimumSize = new Vector2(26, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        row.AddChild(_rankChip);
        _rank = new Label { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        _rank.AddThemeFontOverride("font", UiTheme.Data);
        _rank.AddThemeFontSizeOverride("font_size", Phone ? 16 : 15);
        _rankChip.AddChild(_rank);

        StyleSlot = new Control { CustomMinimumSize = new Vector2(TowerPitch, 30), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        var style = new StyleIcon { Style = info.Entry.Style, MouseFilter = MouseFilterEnum.Ignore };
        style.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        StyleSlot.AddChild(style);
        row.AddChild(StyleSlot);
        row.AddChild(new ColorRect { Color = color, CustomMinimumSize = new Vector2(4, 30), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore });
        var portrait = SpriteSet.For(info).Portrait;
        if (portrait is not null)
        {
            var icon = new TextureRect
            {
                Texture = portrait, ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(30, 30), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore,
            };
            if (info.Entry.Shiny) icon.AddChild(new ShinyMark { Position = new Vector2(17, -3), Size = new Vector2(16, 16), MouseFilter = MouseFilterEnum.Ignore });
            _skinFx = SkinPortraitFx.Attach(icon, SkinArt.Worn(info), info.Species.Sprite, info.Index * 31 + 7);
            row.AddChild(icon);
        }

        var info2 = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(128, 0), SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore,
        };
        info2.AddThemeConstantOverride("separation", -4);
        row.AddChild(info2);
        // The name leads the title line and the detail bites under it—these rows are paper, and paper wants
        // ink, not the cream the labels in here are still coded for. Re-skinning is the slice of its own.
        _name = new Label { Text = GameText.Name(info.Species), MouseFilter = MouseFilterEnum.Ignore };
        _name.AddThemeFontOverride("font", UiTheme.Label);
        _name.AddThemeFontSizeOverride("font_size", 17);
        info2.AddChild(_name);
        _name.ClipText = true;
        _name.CustomMinimumSize = new Vector2(128, 0);   // the width _skinLabel reserves; whichever of this and the shrinkable detail below is extra, the measure charges it, so they agree
        _detail = new Label { MouseFilter = MouseFilterEnum.Ignore, ClipText = true, CustomMinimumSize = new Vector2(128, 0) };
        // Two micro-sizes over the card at phone scale (13 here, 15 on the tower) for a line that betrays
        // the narration trim—a text flip at the old 13 became a sizing flip at the faithful 12.
        _detail.AddThemeFontSizeOverride("font_size", Phone ? 15 : 13);    // shipped sizes; the data face's bolder cut wants one more point of room here
        _detail.AddThemeColorOverride("font_color", UiTheme.Muted);
        info2.AddChild(_detail);

        // The residue badge is the toughest pixel budget on the row: one 30-pixel square between the name
        // block and the stamina bar, behind the same spacer the effect badge held when the bar measured
        // -30 — this is what turned that -30 into -46 and clipped the bar's plate off the card.
        _effect = new EffectSlot { CustomMinimumSize = new Vector2(30, 30), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        row.AddChild(_effect);

        _stamina = new ProgressBar { MinValue = 0, MaxValue = 100, ShowPercentage = false, CustomMinimumSize = new Vector2(44, 10), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        _fill = new StyleBoxFlat { BgColor = UiTheme.Good, BorderColor = UiTheme.FrameDark, BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1 };
        _stamina.AddThemeStyleboxOverride("fill", _fill);
        row.AddChild(_stamina);
    }

    /// <summary>The tower's standing row: the same pieces, the gym card's metrics (pitch spacing, tighter faces—the gym reads
    /// at a glance with smaller ones). The finish time, moved left of the bar, sits in a name-box tucked over the bar's right end, with the bar margined past it—four pixels at each end reads at the row's size. Its own build, not a branch in the phone one, because the two now disagree on more than their readouts.</summary>
    private void SetupTower(RacerInfo info, Color color)
    {
        CustomMinimumSize = new Vector2(TowerWidth, TowerHeight);
        Size = CustomMinimumSize;
        ApplyBackground();
        var hover = new StyleBoxFlat { BgColor = UiTheme.WindowFill.Lerp(UiTheme.FrameLight, 0.12f) };
        AddThemeStyleboxOverride("hover", hover);
        AddThemeStyleboxOverride("hover_pressed", hover);

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.SetAnchorsPreset(LayoutPreset.FullRect);
        row.OffsetLeft = 3;
        row.OffsetRight = -3;
        row.AddThemeConstantOverride("separation", 4);
        AddChild(row);

        _rankChip = new PanelContainer { CustomMinimumSize = new Vector2(22, 20), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        row.AddChild(_rankChip);
        _rank = new Label { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        _rank.AddThemeFontOverride("font", UiTheme.Data);
        _rank.AddThemeFontSizeOverride("font_size", 13);    // the rank numeral sits inside its colored chip, bigger
        _rankChip.AddChild(_rank);

        // The holder stays the chip-and-badge's box (an item reads at its full 24); the mark inside it is
        // the printed STYLE_MARK.pbmap at its true drawn size plus a point — the 20-point snap, not a
        // 1.25× scale — and one pixel of the 26 read blurred at glance range under the chip.
        StyleSlot = new Control { CustomMinimumSize = new Vector2(TowerPitch, 22), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        var style = new StyleIcon { Style = info.Entry.Style, MouseFilter = MouseFilterEnum.Ignore };
        style.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        StyleSlot.AddChild(style);
        row.AddChild(StyleSlot);
        row.AddChild(new ColorRect { Color = color, CustomMinimumSize = new Vector2(3, 22), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore });
        // The readout slots inset 4 from each end, and the portrait here is 24 wide — three of the name plate's
        // spare seven past the slot. The residue badge still pulled one more pixel out of it, measuring 284
        // at its 26 (156 under the holder, a minimum the inset expand past the 17·8 parent doesn't ignore).
        // The portrait holds at 24; the badge sits off those minimums (the shiny mark still spills past its
        // edge, over the rank chip's transparent corner — it always did, the clamp only surfaced it).
        var portrait = new TextureRect { Texture = SpriteSet.For(info).Portrait, ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(TowerEffect, TowerEffect), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        if (info.Entry.Shiny) portrait.AddChild(new ShinyMark { Position = new Vector2(13, -4), Size = new Vector2(14, 14), MouseFilter = MouseFilterEnum.Ignore });
        if (portrait.Texture is not null)
            _skinFx = SkinPortraitFx.Attach(portrait, SkinArt.Worn(info), info.Species.Sprite, info.Index * 31 + 7);
        row.AddChild(portrait);
        // The name plate keeps the flex the detail line's lifetime-out costs it, and the detail line takes
        // its width back — it's the bar's space, paid to the identity prefix ("Charmander" wants all of
        // 132 over the eleven caps of its prefix) while a bite wants only ~78. What the 128 cap hadn't been
        // paying for was sleeping in the box: the name's 17/18-pixel wobbling text is the whole point of
        // the to-minimum trim (resize_to_minimum), and full width made the whole box a pinned width, so
        // the label's wobble width never got to narrow it — the same mechanism that gave the deck panel
        // 456 real estate. The label's own 128 minimum and ClipText hold the column, so it told the widest
        // names either way. The box still blocks the bar's -46; it just doesn't pay for the wobble.
        var inner = new HBoxContainer { CustomMinimumSize = new Vector2(TowerName, 0), SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        inner.AddThemeConstantOverride("separation", 4);
        row.AddChild(inner);
        _name = new Label { Text = GameText.Name(info.Species), MouseFilter = MouseFilterEnum.Ignore, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimChar, SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        _name.AddThemeFontOverride("font", UiTheme.Label);
        _name.AddThemeFontSizeOverride("font_size", 15);    // the type face for the row's identity line, sized to read across the strip; a needs-more glyph set
        inner.AddChild(_name);
        _detail = new Label { MouseFilter = MouseFilterEnum.Ignore, Visible = false, VerticalAlignment = VerticalAlignment.Center, SizeFlagsVertical = SizeFlags.ShrinkCenter, SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimChar };
        _detail.AddThemeFontOverride("font", UiTheme.Label);
        _detail.AddThemeFontSizeOverride("font_size", 12);  // the line lifetime, the rest of the row's name-side text
        inner.AddChild(_detail);
        _effect = new EffectSlot { CustomMinimumSize = new Vector2(TowerEffect, 26), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        row.AddChild(_effect);
        var data = new Control { CustomMinimumSize = new Vector2(TowerData, 0), MouseFilter = MouseFilterEnum.Ignore };
        row.AddChild(data);
        _stamina = new ProgressBar { MinValue = 0, MaxValue = 100, ShowPercentage = false, MouseFilter = MouseFilterEnum.Ignore };
        _stamina.SetAnchorsPreset(LayoutPreset.CenterLeft);
        _stamina.AnchorRight = 1;
        _stamina.OffsetTop = -4;
        _stamina.OffsetBottom = 4;
        _fill = new StyleBoxFlat { BgColor = UiTheme.Good, BorderColor = UiTheme.FrameDark, BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1 };
        _stamina.AddThemeStyleboxOverride("fill", _fill);
        data.AddChild(_stamina);
        // The finish time hangs over the bar's right end, right-centered on its row (the name box's height) by the same anchor fill paints with, so it stays put as the bar ticks toward 100%. The parent isn't a BoxContainer, so nothing stretches it: it takes the full name-box height — anchors alone centered it on the *bar's* middle, ~236 from the row's top, past the mid-line's 193.5 — and the vertical centering is now its label's own, not a height deficit the slot's row centering would fix once.
        _time = new Label { Visible = false, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        _time.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _time.AddThemeFontOverride("font", UiTheme.Data);
        _time.AddThemeFontSizeOverride("font_size", 12);
        _time.AddThemeColorOverride("font_color", UiTheme.Readable(UiTheme.Good));
        data.AddChild(_time);
    }

    private static string Tip(RacerInfo info, string[] moves, ItemInfo item, SignatureInfo signature, RacePlan plan)
    {
        var grades = info.Grades;
        var s = info.Entry.Stats;
        var named = info.Entry.Shiny
            ? GameText.Format("race.shiny-name", new KeywordArgs().Set("racer", GameText.Name(info.Species), Tone.Plain))
            : GameText.Name(info.Species);
        return
            GameText.Format("race.row.tip.who", new KeywordArgs()
                .Set("racer", named, Tone.Plain)
                .Set("types", string.Join("/", info.Species.Types.Select(GameText.TypeName)), Tone.Plain)
                .Set("route", Hud.RouteName(info.Species.Route), Tone.Plain)) + "\n" +
            GameText.Format("race.row.tip.grades", new KeywordArgs()
                .Set("run", grades.Run.ToString(), Tone.Plain)
                .Set("swim", grades.Swim.ToString(), Tone.Plain)
                .Set("fly", grades.Fly.ToString(), Tone.Plain)
                .Set("climb", grades.Climb.ToString(), Tone.Plain)) + "\n" +
            GameText.Format("race.row.tip.stats", new KeywordArgs()
                .Set("speed", s.Speed.ToString(), Tone.Plain)
                .Set("stamina", s.Stamina.ToString(), Tone.Plain)
                .Set("power", s.Power.ToString(), Tone.Plain)
                .Set("guts", s.Guts.ToString(), Tone.Plain)
                .Set("focus", s.Focus.ToString(), Tone.Plain)) + "\n" +
            GameText.Format("race.row.tip.kit", new KeywordArgs()
                .Set("style", Hud.StyleName(info.Entry.Style), Tone.Plain)
                .Set("ability", GameText.Name(info.Ability), Tone.Plain)
                .Set("mood", Hud.MoodName(info.Mood), Tone.Plain)) + "\n" +
            (moves is { Length: > 0 }
                ? GameText.Format("race.row.tip.moves", new KeywordArgs().Set("moves", string.Join(", ", moves), Tone.Plain)) + "\n"
                : "") +
            (item is not null
                ? GameText.Format("race.row.tip.item", new KeywordArgs().Set("item", GameText.Name(item), Tone.Plain).Set("text", GameText.Tooltip(item), Tone.Plain)) + "\n"
                : "") +
            (signature is not null
                ? GameText.Format("race.row.tip.signature", new KeywordArgs().Set("name", GameText.Name(signature), Tone.Plain)) + "\n"
                : "") +
            (plan != RacePlan.None
                ? GameText.Format("race.row.tip.plan", new KeywordArgs().Set("plan", Hud.PlanName(plan), Tone.Plain)) + "\n"
                : "") +
            GameText.Get("race.row.follow");
    }

    /// <summary>The row's own slot for the breakthrough chip—the tower rank chip's seat, tight to the row's
    /// height; the live-layer newspaper places it at the same slot/pitch of its phone deck (the row's card front
    /// IS that newspaper line, the chip overlays it), so the two switch cleanly.</summary>
    public Control StyleSlot { get; private set; }

    /// <summary>Sets where this row should be and its rank; the ease point is the standing. A snap (a fresh
    /// board, a scrub) has no easing; a new lead gets its gold flash.</summary>
    public void Place(int rank, bool snap = false, Vector2? at = null)
    {
        // With no explicit point the target is rank times the skin's pitch; for example, rank 3 on
        // the phone deck sits at y = 3 × 37 = 111, and on the tower at y = 3 × 28 = 84.
        _target = at ?? new Vector2(0, rank * RowPitch);
        // A row that has never been placed (_placedRank still -1) jumps straight to its target so
        // a fresh board doesn't slide in from the origin.
        if (snap || _placedRank < 0) Position = _target;
        // The flash fires only when a row takes first from a real earlier standing; a first
        // placement at rank 0 (_placedRank -1) and a row already leading (_placedRank 0) get none.
        if (rank == 0 && _placedRank > 0)
        {
            // Channels above 1 brighten the row toward gold, and the tween brings it back to plain
            // white over 0.4 seconds.
            Modulate = new Color(1.8f, 1.6f, 0.9f);
            CreateTween().TweenProperty(this, "modulate", Colors.White, 0.4f)
                .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quad);
        }
        // The row keeps room for its standing: a row ascending past one ahead of it dips under the
        // neighbour instead of flying over its head. At full speed a three-step climb (the racer
        // journal's 137–139 reads) still reaches its standing mid-glide—its settle simply runs along
        // the level it's passing, which keeps the ahead-in-the-air reads honest.
        if (rank < _placedRank)
        {
            var deck = GetParent();
            // Skip the move when the row is already last, which saves a reorder on every placement
            // of the top-drawn row.
            if (deck is not null && GetIndex() != deck.GetChildCount() - 1)
                deck.MoveChild(this, -1);
        }
        // Record the rank after the checks above, because they compare the new rank with the
        // previous one.
        _placedRank = rank;
    }

    public override void _Process(double delta)
    {
        // The gym card easing: an exponential ease-out toward the standing, the same on both skins.
        Position = Position.Lerp(_target, 1 - Mathf.Exp(-(float)delta * 12));

        // The standing band shows while a row is in motion—hand the eased one to the live panel's wash. The
        // phone card's window passes more of its parent through (the window alpha, set in ApplyBackground);
        // the tower panels read paper almost solid, so the moving band is nearly clear, as it was.
        bool moving = Position.DistanceTo(_target) > 0.5f;
        // Restyle only when the moving state flips, so a row at rest doesn't build a new stylebox
        // every frame.
        if (moving != _moving) { _moving = moving; ApplyBackground(); }
    }

    /// <summary>The standing band on the gym card—Racer panel over the gold follow footing; the window opacity keeps the per-skin depth
    /// (phone deep in the play table, tower panel near-solid), the band draws at its MAX token directly, no tint of any kind.</summary>
    private void ApplyBackground()
    {
        // At rest the window fill is fully transparent; only a row in motion paints the solid
        // band.
        var clear = _moving ? UiTheme.WindowFill : new Color(UiTheme.WindowFill, 0);
        Color fill;
        if (!_shownFollowed) fill = clear;
        else { var g = clear.Lerp(UiTheme.Gold, 0.16f); g.A = Math.Max(clear.A, 0.3f); fill = g; }
        // The focus border: angles cut, themed gold, with the weight against the lerped frame token.
        var box = new StyleBoxFlat { BgColor = fill };
        if (_shownFollowed) { box.BorderColor = UiTheme.Gold; box.SetBorderWidthAll(2); }
        // The "pressed" style gets the same box so a clicked row keeps the standing look.
        AddThemeStyleboxOverride("normal", box);
        AddThemeStyleboxOverride("pressed", box);
    }

    /// <summary>The hover window: the racer's exact card, one level deeper than the popover.</summary>
    public override GodotObject _MakeCustomTooltip(string forText) => _card?.Invoke(true, false);

    /// <summary>The gym's tooltip body: paper panel at 94%—enough to read warm cream (the standing bands
    /// still breathe through) — around the racer's card.</summary>
    public Control CardWindow(bool hint = true, bool wide = false)
    {
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", UiTheme.Window(0.94f, 10, 8));
        // _card is set only in Setup, so calling this before Setup fails on a null delegate,
        // unlike the tooltip override above, which returns null.
        panel.AddChild(_card(hint, wide));
        return panel;
    }

    /// <summary>Marks this row's racer as someone's (labels put "(Name)" on their own standing)—and earns the
    /// fitting size: the name is centered over a 132-pixel plate, so it runs out in both ways, a point at a time.</summary>
    public void MarkRival(string name)
    {
        // This returns early if called before Setup, because the name label doesn't exist yet.
        if (_name == null) return;
        var line = GameText.Format("race.row.rival", new KeywordArgs().Set("name", name, Tone.Plain).Set("species", GameText.Name(_info.Species), Tone.Plain));
        var font = _name.GetThemeFont("font");
        var baseSize = _name.GetThemeFontSize("font_size");
        // The line takes the label's own width over from the table — the 128 it lands with in practice, the
        // 132 where its wobble has the room. The label is fixed-width widgets now (SetWidth) over its frame's
        // centering MINIMUM: it's moving to an intrinsic width, and a centered text flows outside its width,
        // so the label's width is only governored by its parent's child minimums — were a small rival line
        // to hold the label to the table's width, its frame would be less than the named-label's minimum,
        // and the centering frame would clamp between its wobble's two center points. Sized to the
        // wider of 132 (the tower's plate) and the table's, which is always the widest line it's had.
        var width = Math.Max(Phone ? 128 : TowerName, _name.Size.X);
        var size = baseSize;
        // Shrink one point at a time, at most two, while GetStringSize says the line won't fit. One
        // measure serves both checks: the final width is at size, and the fit is its width against the width—
        // so the label is told only when the line actually fits, and keeps its own width otherwise.
        while (font != null && size > baseSize - 2 && font.GetStringSize(line, HorizontalAlignment.Left, -1, size).X > width) size--;
        var fits = font != null && font.GetStringSize(line, HorizontalAlignment.Left, -1, size).X <= width;
        // If the line still doesn't fit at two points smaller, the label shows the bare rival name
        // and the font size is left unchanged.
        _name.Text = fits ? line : name;
        if (fits && size != baseSize) _name.AddThemeFontSizeOverride("font_size", size);
        // The rival line goes in front of the existing tooltip, so calling this twice stacks two
        // lines.
        TooltipText = line + "\n" + TooltipText;
    }

    /// <summary>Updates the optional status avatar, the long-form detail line, and the phone deck's outcome text.</summary>
    public void UpdateRow(RacerFrame f, bool followed, Fix finishTime, bool finished, bool stamina = true,
        RaceEffect effect = null, double tick = 0, int gain = 0, double time = 0)
    {
        // Each block below compares against the last value shown and touches the widgets only on a
        // change, because this runs every tick.
        if (f.Rank != _shownRank)
        {
            _shownRank = f.Rank;
            // Ranks are zero-based, so rank 0 shows as "1".
            _rank.Text = (f.Rank + 1).ToString();
            // The chip: the tower's live model's rank colors, rank text reading readably on the chip—
            // dark-on-gold for first, ink over the plaque colors below—or the
            // small chip's inset where the row carries it.
            Color? chip = f.Rank switch { 0 => UiTheme.First, 1 => UiTheme.Silver, 2 => UiTheme.Bronze, _ => null };
            _rankChip.AddThemeStyleboxOverride("panel", chip is { } c ? UiTheme.Box(c, c.Lightened(0.5f)) : UiTheme.Box(UiTheme.Inset, UiTheme.Inset, UiTheme.FrameMid));
            _rank.AddThemeColorOverride("font_color", chip is not null ? UiTheme.FrameDark : UiTheme.Ink);
        }
        if (followed != _shownFollowed)
        {
            // Plate + flat frame comes with the deck and stamina panes' own shiny-status decision, a step
            // past the name color this row owned.
            _shownFollowed = followed;
            ApplyBackground();
            _name.AddThemeColorOverride("font_color", followed ? UiTheme.Readable(UiTheme.Gold) : UiTheme.Ink);   // the old dark-olive hue over ink was the pale-on-pale reading
        }

        // The effect badge and the finish time share this corner; a finished row swaps them (the deck's idiom).
        bool live = !finished && stamina;
        if (live != _shownStaminaOn)
        {
            _shownStaminaOn = live;
            // The bar fades out rather than hiding, so it keeps its place in the row.
            _stamina.Modulate = new Color(1, 1, 1, live ? 1f : 0f);
        }
        // A finished row clears its effect badge and zeroes its gain.
        _effect.Show(finished ? null : effect, tick, finished ? 0 : gain, time);

        if (f.StaminaPercent != _shownStamina)
        {
            _shownStamina = f.StaminaPercent;
            _stamina.Value = f.StaminaPercent;
        }

        // Above 30% the bar is good, from 1 to 30% it warns, and at 0 or below it shows bad; for
        // example, 30 shows warn and 31 shows good.
        var bar = f.StaminaPercent > 30 ? UiTheme.Good : f.StaminaPercent > 0 ? UiTheme.Warn : UiTheme.Bad;
        if (_shownFill != bar)
        {
            _shownFill = bar;
            _fill.BgColor = bar;
        }

        // A status counts only while the racer is still running; once it has finished, the finish
        // text wins.
        bool trouble = !finished && f.Status != RacerStatus.None;
        string text;
        Color color;
        if (Phone)
        {
            text = finished ? GameText.Format("race.row.finished", new KeywordArgs().Set("time", Hud.Clock(finishTime.ToDouble()), Tone.Plain))
                 : trouble ? StatusText(f.Status, f.Action)
                 : ActionText(f.Action);
            color = finished ? UiTheme.Readable(UiTheme.Good) : trouble ? UiTheme.Readable(RacerNode.StatusColor(f.Status)) : UiTheme.Muted;
        }
        else
        {
            // The tower keeps its line empty for ordinary actions and shows only statuses and the
            // notable range from Eat to Exhausted, so the name keeps its room.
            text = finished ? "" : trouble ? StatusText(f.Status, f.Action) : Notable(f.Action) ? ActionText(f.Action) : "";
            color = trouble ? UiTheme.Readable(RacerNode.StatusColor(f.Status)) : ActionColor(f.Action);

            // This runs only when the finished state flips; the time text is written once at the
            // finish and not on every tick.
            if (_time != null && finished != _time.Visible)
            {
                _time.Visible = finished;
                // On the tower the time takes over the bar's slot, so the bar is actually hidden
                // here as well as faded out above.
                _stamina.Visible = !finished;
                if (finished) _time.Text = Hud.Clock(finishTime.ToDouble());
            }
        }
        if (text != _shownDetail)
        {
            _shownDetail = text;
            _detail.Text = text;
            if (!Phone)
            {
                // An empty line is hidden so FitLine can give the name the full width.
                _detail.Visible = text != "";
                FitLine();
            }
        }
        if (color != _shownDetailColor)
        {
            _shownDetailColor = color;
            _detail.AddThemeColorOverride("font_color", color);
        }
    }

    /// <summary>Lets the name take its own width (the estimate's exact bookend then) when the lifetime line's slot is empty, gives the honest
    /// charge an active bite costs (measured from the live label, which the deck's strings slice sits 1.6 pixels under every tick).</summary>
    private void FitLine()
    {
        // FitLine must run after the detail's visibility is set, because it reads that visibility
        // to decide how wide the name may be.
        bool bite = _detail.Visible;
        float natural = 0;
        if (bite)
        {
            var font = _name.GetThemeFont("font");
            if (font != null)
                natural = Mathf.Ceil(font.GetStringSize(_name.Text, HorizontalAlignment.Left, -1, _name.GetThemeFontSize("font_size")).X) + 1;
        }
        var parentWidth = _name.GetParentControl()?.Size.X ?? 0;
        _name.SizeFlagsHorizontal = bite ? SizeFlags.ShrinkBegin : SizeFlags.ExpandFill;   // the flag reads CustomMinimumSize, so ask for zero when bounded — the bite bounds it again next tick
        // When a detail is shown, the name is pinned to its natural width, capped by the parent's
        // width, or by 132 before the parent has been laid out; with no detail the minimum goes
        // back to zero and ExpandFill takes over.
        _name.CustomMinimumSize = new Vector2(bite ? Math.Min(natural, parentWidth > 0 ? parentWidth : TowerName) : 0, 0);
    }

    /// <summary>This row's racer kit (the build's card gets the kit again when the row's popover front—an opposition or follow card—hangs off it).</summary>
    public RacerInfo Info => _info;

    /// <summary>
    /// This relies on the enum order: every action declared from Eat through Exhausted counts as
    /// notable.
    /// </summary>
    private static bool Notable(RacerAction a) => a is >= RacerAction.Eat and <= RacerAction.Exhausted;

    private static Color ActionColor(RacerAction a) => a switch
    {
        RacerAction.Exhausted => UiTheme.Readable(UiTheme.Bad),    // stamina-out takes the higher alarm
        RacerAction.Stumble => UiTheme.Readable(UiTheme.Warn),
        RacerAction.Burst => UiTheme.Readable(UiTheme.Gold),
        _ => UiTheme.Muted,
    };

    /// <summary>
    /// Any status not listed here, including None, falls through to the confused text, so callers
    /// check for a status first.
    /// </summary>
    internal static string StatusText(RacerStatus s, RacerAction a) => s switch
    {
        RacerStatus.Poison => GameText.Get("race.row.status.poisoned"),
        RacerStatus.Burn => GameText.Get("race.row.status.burned"),
        RacerStatus.Paralysis => a == RacerAction.Stumble
            ? GameText.Get("race.row.status.cant-move")
            : GameText.Get("race.row.status.paralyzed"),
        RacerStatus.Sleep => GameText.Get("race.row.status.asleep"),
        RacerStatus.Drowsy => GameText.Get("race.row.status.drowsy"),
        RacerStatus.Frozen => GameText.Get("race.row.status.frozen"),
        _ => GameText.Get("race.row.status.confused"),
    };

    /// <summary>
    /// Any action not listed here falls through to the finished text.
    /// </summary>
    internal static string ActionText(RacerAction a) => a switch
    {
        RacerAction.Gate => GameText.Get("race.row.action.gate"),
        RacerAction.Run => GameText.Get("race.row.action.run"),
        RacerAction.Swim => GameText.Get("race.row.action.swim"),
        RacerAction.Fly => GameText.Get("race.row.action.fly"),
        RacerAction.Climb => GameText.Get("race.row.action.climb"),
        RacerAction.Wade => GameText.Get("race.row.action.wade"),
        RacerAction.Eat => GameText.Get("race.row.action.eat"),
        RacerAction.Stumble => GameText.Get("race.row.action.stumble"),
        RacerAction.Burst => GameText.Get("race.row.action.burst"),
        RacerAction.Exhausted => GameText.Get("race.row.action.exhausted"),
        _ => GameText.Get("race.row.action.finished"),
    };
}
