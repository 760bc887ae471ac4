/*
 * Shows the races open this turn as numbered, clickable cards, along with greyed-out cards for
 * closed races, and records which race action the player chose. Build lays out a header, the race
 * list and a back button, and stores each open row's action and card in _rows. Light and Pick both
 * read _rows, so they only take effect after Build has run. Clicks, hover, number keys and B or
 * Escape all go through Pick or Close while Interactive is true. Pick accepts only the first valid
 * choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerRacePicker : CareerMoment
{
    protected override float Width => CareerTheme.OnPhone(1100f, 1320f);
    public TurnPreview Preview;
    public string Planned;

    public CareerAction Picked { get; private set; }

    private readonly List<(CareerAction Action, CareerCard Card)> _rows = new();

    /// <summary>
    /// A null preview gives false. Otherwise the picker is wanted when at least two races are
    /// offered or any race is closed, so a single open race with nothing closed skips it.
    /// </summary>
    public static bool Wanted(TurnPreview preview) =>
        preview != null && (preview.Races.Skip(1).Any() || preview.Closed.Count > 0);

    protected override void Build(VBoxContainer col)
        {
        ZIndex = 10;
        // Deferred so it runs after the dialog is laid out. It replays a mouse-motion event at the
        // current cursor position, which lets a card already under the pointer get its hover state
        // without the player moving the mouse. The call is skipped if the node has left the tree
        // by then.
        Callable.From(() => {
            if (!IsInsideTree()) return;
            var at = GetViewport().GetMousePosition();
            Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        }).CallDeferred();

        var header = Box(true, 14);
        col.AddChild(header);
        var title = CareerTheme.Text(GameText.Get("camp.picker.races"),
            CareerTheme.Display, 34);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        header.AddChild(title);
        // Only the first offered race is checked for mood risk. When the chip is shown, the title
        // stops expanding and a spacer takes the free width, so the chip sits beside the title and
        // the date is pushed to the right edge.
        var risked = Preview.Races.FirstOrDefault()?.Race;
        if (risked is { MoodRisk: > 0 })
        {
            var chip = CareerTheme.Chip(GameText.Format("flow.race-picker.streak", Run.StreakAt(Preview.Turn), new KeywordArgs().Set("risk", risked.MoodRisk.ToString(), Tone.Plain)), CareerTheme.Warn, 15);
            chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            header.AddChild(chip);
            title.SizeFlagsHorizontal = Control.SizeFlags.Fill;
            header.AddChild(Spacer());
        }
        var when = CareerTheme.Text(GameText.Format("flow.race-picker.when", new KeywordArgs().Set("date", Run.Date(Preview.Turn).ToUpperInvariant(), Tone.Plain).Set("turn", Preview.Turn.ToString(), Tone.Plain)),
            CareerTheme.Label, 15, CareerTheme.Muted);
        when.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        header.AddChild(when);

        var list = Box(false, CareerTheme.OnPhone(8, 6));
        col.AddChild(list);
        // Only open races get a number, counting from 1, in the same order they are added to
        // _rows. This keeps the shown numbers matching the 1–9 keys handled in _UnhandledInput.
        var number = 0;
        // A planned race that is closed goes at the very top, and other closed races go at the
        // bottom. Among open races, OrderBy is stable, so the planned one comes first and the rest
        // keep preview order. For example, open races A, P (planned), B are numbered P=1, A=2,
        // B=3.
        foreach (var closed in Preview.Closed.Where(c => c.Race.Key == Planned))
            list.AddChild(ClosedRow(closed));
        foreach (var opt in Preview.Races.OrderBy(o => o.Race.Race.Key == Planned ? 0 : 1))
        {
            var card = Row(opt.Race.Race, opt.Race.Tier,
                opt.Race.Course, opt.Race.Venue, opt.Race.Aptitude, opt.Race.Distance,
                opt.Race.Reward(1).Fans, ++number, opt.Race.Favourite, null);
            var act = opt.Action;
            // Hover highlighting stops once something is picked, so the chosen row stays lit while
            // the dialog closes.
            card.Chosen += () => { if (Interactive) Pick(act); };
            card.Hovered += (on) => { if (Interactive && Picked == null) Light(on ? act : null); };
            list.AddChild(card);
            _rows.Add((act, card));
        }
        foreach (var closed in Preview.Closed.Where(c => c.Race.Key != Planned))
            list.AddChild(ClosedRow(closed));

        var foot = Box(true, 14);
        col.AddChild(foot);
        foot.AddChild(Spacer());
        var back = new Button
        {
            Text = GameText.Get("calendar.back"),
            CustomMinimumSize = new Vector2(180, CareerTheme.Tap(48)),
            TooltipText = GameText.Get("calendar.back-tip"),
        };
        back.Pressed += () => { if (Interactive) Close(); };
        foot.AddChild(back);
    }

    private static Control Spacer() => new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };

    private CareerCard ClosedRow(ClosedRace c)
    {
        // Closed rows pass number 0 for a blank chip, favourite 0 and their gate. They are
        // disabled and never added to _rows, so they cannot be picked.
        var card = Row(c.Race, c.Tier, c.Course, c.Venue, c.Aptitude, c.Distance, c.Fans, 0, 0, c.Gate);
        card.SetEnabled(false);
        return card;
    }

    private CareerCard Row(CalendarRace race, RaceTier tier, Course course,
        RaceVenue venue, Grade aptitude, Grade distance, int fans, int number,
        int favourite, RaceGate gate)
    {
        // Each card holds a padded horizontal body. From left to right it contains a number chip,
        // a tier badge, a text column (name line and course line), two grade columns, a reward
        // column and a favourite-or-gate column.
        var card = new CareerCard { CustomMinimumSize = new Vector2(0, CareerTheme.Tap(0)) };
        var pad = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        foreach (var (side, v) in new[] { ("left", 14), ("right", 16), ("top", 7), ("bottom", 8) })
        {
            pad.AddThemeConstantOverride("margin_" + side, v);
        }
        card.AddChild(pad);
        var body = Box(true, 12);
        pad.AddChild(body);
        var num = number > 0
            ? CareerTheme.Chip(number.ToString(), CareerTheme.Accent, 17, CareerTheme.OnAccent, font: CareerTheme.Data)
            : CareerTheme.Chip("", CareerTheme.Inset, 17, CareerTheme.Muted, font: CareerTheme.Data);
        num.CustomMinimumSize = new Vector2(34, 0);
        num.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        body.AddChild(num);

        var (tierFill, tierInk) = TierColors(tier);
        var badge = CareerTheme.Chip(CareerShown.Shown(tier).ToUpperInvariant(), tierFill, 15, tierInk);
        badge.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(118, 132), 0);
        badge.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        body.AddChild(badge);
        var text = Box(false, 1);
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        body.AddChild(text);
        var name = Box(true, 10);
        text.AddChild(name);
        name.AddChild(CareerTheme.Text(CareerShown.Shown(race),
            CareerTheme.Label, 21));
        if (race.Own != null)
        {
            Control own = CareerOwnGoalLook.Chip(Run, race);
            own = CareerOwnGoalLook.Explains(own, CareerOwnGoalLook.Why(Run, race));
            name.AddChild(own);
        }
        if (race.Key == Planned)
        {
            var on = CareerTheme.Chip(GameText.Get("calendar.tile.planned"), CareerTheme.Accent, 14, CareerTheme.OnAccent);
            on.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            name.AddChild(on);
        }
        // The year chip appears only when content limits the race to one year and its tier is at
        // least as strong as the "great" tier. If there is no great tier, GreatStrength gives 0,
        // so any non-negative strength qualifies.
        var year = Run.Content.OnlyIn(race);
        if (year != null && tier.Strength >= GreatStrength(Run.Content))
        {
            var one = CareerTheme.Chip(GameText.Format("camp.tip.year.title", new KeywordArgs().Set("year", year.ToUpperInvariant(), Tone.Plain)), CareerTheme.FrameMid, 14, CareerTheme.Ink);
            one.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            name.AddChild(one);
        }
        name.AddChild(Spacer());
        var place = CareerTheme.Text(GameText.Format("career.results.length", new KeywordArgs().Set("course", venue?.Label ?? GameText.Name(course), Tone.Plain).Set("length", PaddockText.Kilo(course.Length), Tone.Plain)), CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        var under = Box(true, 8);
        under.AddChild(place);
        var corners = CareerTurns.Line(course, 15, CourseWords.Short(course));
        corners.TooltipText = CourseWords.Line(course);
        corners.MouseFilter = Control.MouseFilterEnum.Pass;
        under.AddChild(corners);
        text.AddChild(under);

        var surface = Apts.RouteOf(course);
        var len = Apts.DistanceOf(course);
        // The grade columns are added straight into body after the text column, not into a
        // separate container.
        var columns = body;
        columns.AddChild(Letter(PaddockText.KindWord(CareerField.AptitudeKind(course)).ToUpperInvariant(), aptitude,
            Run.Coaching(surface) is { } sc && sc.Raised));
        columns.AddChild(Letter(CareerScreenWords.Distance(course.DistanceClass).ToUpperInvariant(), distance,
            Run.Coaching(len) is { } dc && dc.Raised));
        // The coaching notes for the surface and the distance are joined and trimmed. The card
        // tooltip is set only when something remains, wrapped at 62.
        var patch = (CareerCoachLook.From(Run, surface)
            + CareerCoachLook.From(Run, len)).Trim();
        if (patch.Length > 0)
            card.TooltipText = CareerRankLook.Wrap(patch, 62);

        var reward = Box(false, 0);
        reward.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(118, 108), 0);
        reward.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        body.AddChild(reward);
        reward.AddChild(Right(CareerTheme.Text(GameText.Get("camp.picker.win"),
            CareerTheme.Label, 13, CareerTheme.Muted)));
        reward.AddChild(Right(CareerTheme.Text(GameText.Format("camp.picker.fans", fans, new KeywordArgs().Set("fans", PaddockText.Kilo(fans), Tone.Plain)),
            CareerTheme.Data, 18)));
        var fav = Box(false, 0);
        fav.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(190, 150), 0);
        fav.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        body.AddChild(fav);
        // With no gate, the column shows the favourite value. With a gate, it shows the gate text
        // in the bad colour (plus the player's current fans for a fans gate) and dims the whole
        // card to 62% opacity.
        if (gate == null)
        {
            fav.AddChild(Right(CareerTheme.Text(GameText.Get("camp.picker.favourite"),
                CareerTheme.Label, 13, CareerTheme.Muted)));
            fav.AddChild(Right(CareerTheme.Text(favourite.ToString(),
                CareerTheme.Data, 18)));
        }
        else
        {
            fav.AddChild(Right(CareerTheme.Text(
                gate.Text, CareerTheme.Label, 16, CareerTheme.Readable(CareerTheme.Bad))));
            if (gate.Kind == "fans")
                fav.AddChild(Right(CareerTheme.Text(GameText.Format("flow.race-picker.has", new KeywordArgs().Set("fans", PaddockText.Kilo(gate.Have), Tone.Plain)),
                    CareerTheme.LabelSemi, 14, CareerTheme.Muted)));
            card.Modulate = new Godot.Color(1, 1, 1, 0.62f);
        }
        return card;
    }

    private static Label Right(Label l)
    {
        l.HorizontalAlignment = HorizontalAlignment.Right;
        return l;
    }

    private static Control Letter(string caption, Grade g, bool coached = false)
    {
        // Negative separation pulls the caption and the grade letter closer together.
        var box = Box(false, -2);
        box.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(84, 72), 0);
        box.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        var head = CareerTheme.Text(caption, CareerTheme.Label,
            13, coached ? CareerTheme.Readable(CareerCoachLook.Pink) : CareerTheme.Muted);
        head.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(head);
        var value = CareerTheme.Text(g.ToString(), CareerTheme.Display, 26, PaddockText.GradeInk(g));
        value.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(value);
        return box;
    }

    public static (Color fill, Color ink) TierColors(RaceTier tier)
    {
        // Maiden tiers and unrecognised keys fall back to the neutral inset fill with normal ink.
        // Known keys get a bright colour; the ink is chosen from that colour with TextOn, and the
        // fill is derived from both with FillFor.
        var bright = tier.Maiden ? (Color?)null : tier.Key switch
        {
            "poke" => new Color("e2484f"),
            "great" => new Color("2f7cf6"),
            "ultra" => CareerTheme.Gem,
            "master" => new Color("8a4fd8"),
            _ => null,
        };
        if (bright is not { } b)
            return (CareerTheme.Inset, CareerTheme.Ink);
        var ink = CareerTheme.TextOn(b);
        return (CareerTheme.FillFor(b, ink), ink);
    }

    public static int GreatStrength(CareerContent content) =>
        content.Scenario.Tiers.FirstOrDefault(t => t.Key == "great")?.Strength ?? 0;

    public void Light(CareerAction action)
    {
        // Lights only the row whose action matches. Passing null turns every row off.
        foreach (var (act, card) in _rows)
            card.Hot = action != null && act == action;
    }

    public void Pick(CareerAction action)
    {
        // Ignores a second pick and any action that is not one of the open rows, including null.
        // This means a click and a keypress arriving together still yield a single choice.
        if (Picked != null || _rows.All(r => r.Action != action)) return;
        Picked = action;
        Light(action);
        Close();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only fresh key-down events are handled; auto-repeat echoes are ignored, so holding a key
        // cannot trigger twice.
        if (!Interactive || e is not InputEventKey { Pressed: true, Echo: false } key)
            return;
        if (key.Keycode == Key.B || key.Keycode == Key.Escape)
        {
            // Marking the key handled stops other nodes from also reacting to B or Escape.
            GetViewport().SetInputAsHandled();
            Close();
            return;
        }
        // Relies on the number keys being contiguous: pressing 3 gives i=2, the third open row. If
        // that index is out of range, the keypad digits are tried the same way.
        var i = (int)key.Keycode - (int)Key.Key1;
        if (i < 0 || i >= _rows.Count)
            i = (int)key.Keycode - (int)Key.Kp1;
        // A digit beyond the number of open rows is left unhandled for other nodes.
        if (i < 0 || i >= _rows.Count) return;
        GetViewport().SetInputAsHandled();
        Pick(_rows[i].Action);
    }
}
