/*
 * A modal overlay that lays out one goal check. It shows a header with the race and today's
 * placement, five stat bars comparing the player's numbers with the rivals' average, and status
 * lines for stamina, focus moves and two fixed notes. The caller must set Check, and optionally
 * Stamina, StaminaChecking, Racer and TrainAt, before the node enters the tree, because _Ready
 * reads them once and builds everything then. A click on the dim backdrop, the Back button,
 * ui_cancel and Escape all end in Close, which fades the overlay out, frees it and raises Closed.
 * CampCheckIcon draws the disc-and-mark bullet at the start of each status line.
 */
using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// The goal check: the maths that decide tomorrow's race — the five numbers against the five to
/// beat, placement and field-wide moves, built out of the goal card's own pieces.
/// </summary>
/// <remarks>
/// TrainAt points a short number at the right facility.
/// </remarks>
public partial class CampGoalWindow : Control
{
    /// <summary>
    /// Read only in _Ready. Mine and Rivals are indexed 0 to 4, one entry per bar, with the same
    /// index used for StatColors and StatShort.
    /// </summary>
    public required GoalCheck Check;

    /// <summary>The card's stamina check, handed over so the window doesn't rerun it.</summary>
    public StaminaCheck? Stamina;

    /// <summary>True while those jobs still run, so the window doesn't claim "fine" before it knows.</summary>
    public bool StaminaChecking;

    /// <summary>
    /// Filled into the stamina lines as the "racer" keyword.
    /// </summary>
    public string Racer = "";
    /// <summary>
    /// Set on the first Close so a backdrop click and an Escape in the same fade start only one
    /// tween and raise Closed once.
    /// </summary>
    private bool _closing;

    /// <summary>The least stat whose training facility would help, if the career has that facility yet.</summary>
    public Func<int, string?> TrainAt = _ => null;

    /// <summary>
    /// Raised from the fade-out callback, right after QueueFree is requested.
    /// </summary>
    public event Action? Closed;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        // The full-screen dim rect stops mouse input so nothing behind the overlay can be clicked
        // while it is open.
        var dim = CampLayout.Bleed(new ColorRect
        {
            Color = new Color(0.03f, 0.05f, 0.14f, 0.62f),
            MouseFilter = MouseFilterEnum.Stop,
        });
        // Closes on the release of the left button, not the press.
        dim.GuiInput += e => { if (e is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }) Close(); };
        AddChild(dim);

        var frame = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        var box = CareerTheme.Box(CareerTheme.WindowFill, radius: 12);
        box.BorderWidthBottom = 5;
        box.BorderColor = CampGoalCard.Gold;
        frame.AddThemeStyleboxOverride("panel", box);
        AddChild(frame);

        // The column is wider on phone (760 against 700), which is later scaled down to fit if
        // needed.
        var col = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(CareerTheme.Phone ? 760 : 700, 0),
        };
        col.AddThemeConstantOverride("separation", 12);
        frame.AddChild(col);

        // Subject row: what's being checked and against whom, rank tile to the right like the card.
        var subject = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        subject.AddThemeConstantOverride("separation", 16);
        col.AddChild(subject);

        var names = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        names.AddThemeConstantOverride("separation", 2);
        subject.AddChild(names);
        // TurnsAway goes to Format twice: as its count argument and as the invariant-culture "n"
        // keyword.
        names.AddChild(CareerTheme.Text(
            GameText.Format("camp.goal.window.sub", Check.TurnsAway,
                new KeywordArgs().Set("n", Check.TurnsAway.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToUpperInvariant(),
            CareerTheme.Label, 13, CareerTheme.Readable(CampGoalCard.Gold)));
        names.AddChild(CareerTheme.Text(CareerShown.Shown(Check.Race).ToUpperInvariant(), CareerTheme.Display, 24));
        names.AddChild(CareerTheme.Text(
            GameText.Format("camp.goal.needs", new KeywordArgs().Set("need", CareerText.Cap(Check.Race.NeedText))),
            CareerTheme.LabelSemi, 15, CareerTheme.Muted));

        var rank = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.End };
        rank.AddThemeConstantOverride("separation", 0);
        subject.AddChild(rank);
        var rk = CareerTheme.Text(GameText.Get("camp.goal.today").ToUpperInvariant(), CareerTheme.Label, 14, CareerTheme.Muted);
        rk.HorizontalAlignment = HorizontalAlignment.Right;
        rank.AddChild(rk);
        var rv = CareerTheme.Text(Rank().ToUpperInvariant(), CareerTheme.Display, 30);
        rv.HorizontalAlignment = HorizontalAlignment.Right;
        rank.AddChild(rv);

        var lead = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        lead.AddThemeConstantOverride("separation", 14);
        col.AddChild(lead);
        // The "against" header always fills n with the fixed value 3.
        var head = CareerTheme.Text(GameText.Format("camp.goal.against", new KeywordArgs().Set("n", 3.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToUpperInvariant(), CareerTheme.Label, 13, CareerTheme.Muted);
        head.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        lead.AddChild(head);
        var swTile = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        swTile.AddThemeConstantOverride("separation", 6);
        swTile.AddChild(new ColorRect { Color = CareerTheme.Ink, CustomMinimumSize = new Vector2(3, 14), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore });
        swTile.AddChild(CareerTheme.Text(GameText.Get("camp.goal.their-average").ToUpperInvariant(), CareerTheme.Label, 13, CareerTheme.Muted));
        lead.AddChild(swTile);

        // The scale starts at 1 so an all-zero check still gives a positive scale. Every bar
        // shares the one maximum, so lengths compare across rows; for example, a largest stat of
        // 55 on either side makes 55 the common maximum.
        var max = 1;
        for (var i = 0; i < 5; i++) max = Math.Max(max, Math.Max(Check.Mine[i], Check.Rivals[i]));
        for (var i = 0; i < 5; i++) col.AddChild(Bar(i, max));

        var checks = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        checks.AddThemeConstantOverride("separation", 6);
        col.AddChild(checks);
        // With a finished stamina check, a short result shows a No line with Early as m and the
        // facility from TrainAt(1); otherwise it shows a Yes line. While the check is still
        // running, an Info line is shown. With neither, no stamina line appears.
        if (Stamina is { } sc)
            checks.AddChild(sc.Short
                ? Line(CampCheckIcon.Kind.No, GameText.Get("camp.goal.check.stamina-short"),
                    new KeywordArgs().Set("racer", Racer, Tone.Plain).Set("m", sc.Early.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Bad).Set("facility", TrainAt(1) ?? "", Tone.Plain))
                : Line(CampCheckIcon.Kind.Yes, GameText.Get("camp.goal.check.stamina-ok"), new KeywordArgs().Set("racer", Racer, Tone.Plain)));
        else if (StaminaChecking)
            checks.AddChild(Line(CampCheckIcon.Kind.Info, GameText.Get("camp.goal.checking"), null));
        // A negative MovesReady leaves out the focus line entirely.
        if (Check.MovesReady >= 0)
        {
            // "fired" is FiredUp divided by ten and rounded with Math.Round's default to-even
            // rule. For example, 47 becomes 5, but 45 becomes 4. A null from TrainAt(4) becomes an
            // empty facility.
            var focusArgs = new KeywordArgs()
                .Set("ready", Check.MovesReady.ToString(System.Globalization.CultureInfo.InvariantCulture), Check.FocusShort ? Tone.Bad : Tone.Plain)
                .Set("fired", Math.Round(Check.FiredUp / 10.0).ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain)
                .Set("facility", TrainAt(4) ?? "", Tone.Plain);
            checks.AddChild(Check.FocusShort
                ? Line(CampCheckIcon.Kind.No, GameText.Get("camp.goal.check.focus-short"), focusArgs)
                : Line(CampCheckIcon.Kind.Yes, GameText.Get("camp.goal.check.focus-ok"), focusArgs));
        }
        checks.AddChild(Line(CampCheckIcon.Kind.Info, GameText.Get("camp.goal.check.betting"), null));
        checks.AddChild(Line(CampCheckIcon.Kind.Info, GameText.Get("camp.goal.check.same"), null));

        var foot = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End, MouseFilter = MouseFilterEnum.Ignore };
        col.AddChild(foot);
        var back = new Button { Text = GameText.Get("camp.sheet.back").ToUpperInvariant(), CustomMinimumSize = new Vector2(0, CareerTheme.Tap(44)) };
        back.AddThemeFontOverride("font", CareerTheme.Label);
        back.AddThemeFontSizeOverride("font_size", CareerTheme.Size(17));
        back.Pressed += Close;
        foot.AddChild(back);

        // Deferred so the containers have laid out their new children before the minimum size is
        // read. The scale is capped at 1 and leaves 12 pixels on each side. For example, an
        // 800-high frame in a 720-high area gives (720 - 24) / 800 = 0.87, then centred.
        Callable.From(() =>
        {
            var area = CampLayout.ScreenIn(this);
            var size = frame.GetCombinedMinimumSize();
            frame.Size = size;
            var s = Math.Min(1f, Math.Min((area.Size.X - 24) / size.X, (area.Size.Y - 24) / size.Y));
            frame.Scale = new Vector2(s, s);
            frame.Position = area.Position + (area.Size - size * s) / 2;
            back.GrabFocus();
        }).CallDeferred();
        // Starts fully transparent and fades in over 0.14 seconds.
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate:a", 1f, 0.14);
    }

    /// <summary>
    /// A Favourite of 2 or more is shown as an ordinal; 1 or less uses the rank-first text.
    /// </summary>
    private string Rank() => Check.Favourite > 1 ? GameText.Format("camp.goal.rank", new KeywordArgs().Set("rank", GameText.Ordinal(Check.Favourite))) : GameText.Get("camp.goal.rank-first");

    /// <summary>
    /// Builds one row: colour chip, bar, the player's value, then the signed gap to the rivals.
    /// </summary>
    private Control Bar(int stat, int top)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 12);
        var c = CareerTheme.StatColors[stat];
        // The facility's own color for this stat, its short name read from it on every screen.
        var tag = CareerTheme.Chip(CareerTheme.StatShort[stat], c, 15, Colors.White, padX: 8, font: CareerTheme.Display);
        tag.CustomMinimumSize = new Vector2(58, 0);
        tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(tag);
        var mine = Check.Mine[stat];
        var theirs = Check.Rivals[stat];
        // Top is padded by 6% and rounded up so the longest bar stops short of the end. For
        // example, a top of 55 gives ceil(58.3) = 59.
        row.AddChild(new CampGoalBar
        {
            Mine = mine,
            Theirs = theirs,
            Top = (int)Math.Ceiling(top * 1.06),
            Color = c,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(220, 26),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });
        var mineL = CareerTheme.Text(mine.ToString(System.Globalization.CultureInfo.InvariantCulture), CareerTheme.Data, 17);
        mineL.CustomMinimumSize = new Vector2(48, 0);
        mineL.HorizontalAlignment = HorizontalAlignment.Right;
        mineL.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(mineL);
        // A tie (lead 0) uses the good colour, same as a lead.
        var lead = mine - theirs;
        var gap = CareerTheme.Text(CareerTheme.Signed(lead), CareerTheme.Data, 17, lead >= 0 ? CareerTheme.Readable(CareerTheme.Good) : CareerTheme.Readable(CareerTheme.Bad));
        gap.CustomMinimumSize = new Vector2(56, 0);
        gap.HorizontalAlignment = HorizontalAlignment.Right;
        gap.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(gap);
        return row;
    }

    /// <summary>
    /// A null args gets an empty KeywordArgs, so lines without keywords still go through
    /// KeywordLine.
    /// </summary>
    private static Control Line(CampCheckIcon.Kind kind, string text, KeywordArgs? args = null)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 10);
        row.AddChild(new CampCheckIcon { Mark = kind, CustomMinimumSize = new Vector2(22, 22), SizeFlagsVertical = SizeFlags.ShrinkBegin });
        var l = KeywordLine.Of(text, CareerTheme.LabelSemi, CareerTheme.Size(16), CareerTheme.Ink, args ?? new KeywordArgs(), null, null, CareerTheme.DataMedium);
        l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(l);
        return row;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Either the ui_cancel action or a raw Escape press closes the overlay.
        if (e.IsActionPressed("ui_cancel") || (e is InputEventKey { Pressed: true, Keycode: Key.Escape }))
        {
            // Marked handled before closing so the same key press does not reach other nodes.
            GetViewport().SetInputAsHandled();
            Close();
        }
    }

    public void Close()
    {
        if (_closing) return;
        _closing = true;
        // The fade runs on this node's own tween, so freeing the node also ends it.
        var t = CreateTween();
        t.TweenProperty(this, "modulate:a", 0f, 0.12);
        // Closed fires in the same callback that queues the free. The node is still valid during
        // the handler but is removed at the end of the frame.
        t.TweenCallback(Callable.From(() => { QueueFree(); Closed?.Invoke(); }));
    }
}

/// <summary>
/// The check's status bullets: a disc with the mark drawn in it. ✓ and ! sit mid-line and the ●
/// bullet read as half a character high in this type, so its circle lives in its own box.
/// </summary>
public partial class CampCheckIcon : Control
{
    /// <summary>
    /// Yes draws a tick on the good colour, No an exclamation on the bad colour, and Info an i-like
    /// mark on the muted colour.
    /// </summary>
    public enum Kind { Yes, No, Info }

    public Kind Mark;

    public override void _Ready()
    {
        // Ignores the mouse so clicks fall through to the row beneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Mark is read only when Godot calls _Draw. The disc fills the smaller side of the box, and
    /// the glyph offsets scale with its radius r.
    /// </summary>
    public override void _Draw()
    {
        var c = Size / 2;
        var r = Math.Min(Size.X, Size.Y) / 2;
        DrawCircle(c, r, Mark switch { Kind.Yes => CareerTheme.Good, Kind.No => CareerTheme.Bad, _ => CareerTheme.Muted });
        var ink = Colors.White;
        switch (Mark)
        {
            case Kind.Yes:
                DrawPolyline(new[] { c + new Vector2(-r * 0.45f, 0), c + new Vector2(-r * 0.1f, r * 0.35f), c + new Vector2(r * 0.5f, -r * 0.35f) }, ink, 2.5f, true);
                break;
            case Kind.No:
                // For No, a bar above a dot reads as "!". The default case flips it, with the dot
                // above the bar.
                DrawRect(new Rect2(c.X - 1.25f, c.Y - r * 0.55f, 2.5f, r * 0.7f), ink);
                DrawCircle(c + new Vector2(0, r * 0.45f), 1.6f, ink);
                break;
            default:
                DrawCircle(c + new Vector2(0, -r * 0.45f), 1.6f, ink);
                DrawRect(new Rect2(c.X - 1.25f, c.Y - r * 0.15f, 2.5f, r * 0.7f), ink);
                break;
        }
    }
}
