using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorsaTec.Game;

/// <summary>
/// Career mode's HALL — the record of the best runs, each horse a plaque.
/// </summary>
public partial class CareerHallScreen : Control
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // A win chip's caption — the stake in capitals, with its count past one.
    internal static string WinLabel((string Race, int N, string Tier) n)
    {
        return n.Race.ToUpperInvariant() + (n.N > 1 ? $" ×{n.N}" : "");
    }

    public ContentPack Pack;
    public CareerContent Content;
    public CareerCollection Collection;

    // Where each horse of the hall finished its last stake — its distance place, e.g. "Outre 400m" — or null for a horse that never ran one. App supplies it.
    public Func<HallEntry, string> TeamPlace;

    // Sends the horse to the Team, to the first empty slot (or back). App supplies it.
    public Func<HallEntry, Action> SendToTeam;

    public event Action Closed;
    private bool _closing;

    // Whether the floor was set this screen's and what it was for — see CareerTheme.UseWindow.
    private (bool, int, int) _floorsBefore;

    // The room the win chips share.
    private const float ChipRoom = 600f;

    public static CareerHallScreen Open(Node parent, ContentPack pack, CareerContent content, CareerCollection collection)
    {
        var s = new CareerHallScreen { Pack = pack, Content = content, Collection = collection };
        parent.AddChild(s);
        return s;
    }

    public override void _Ready()
    {
        // Taken before anything else so _ExitTree can restore exactly what was there before this
        // screen.
        _floorsBefore = CareerTheme.UseWindow(this);
        Theme = CareerTheme.Build();
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(new CareerBackdrop());

        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        pad.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        PhoneScreen.SafeMargins(pad, this, 12, 12, 12, 12);
        AddChild(pad);

        var col = CareerSetupScreen.VBox(10);
        pad.AddChild(col);

        var best = HallOfFame.Best(Collection);
        col.AddChild(TopBar(best));
        // The wall is left out entirely when no run won a cup, rather than shown empty.
        if (best.Sum(h => h.CupList.Count) > 0) col.AddChild(TrophyWall(best));

        var panel = CareerSetupScreen.Window(14, 12);
        panel.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        col.AddChild(panel);

        // With no runs, an empty-hall message replaces the list and the method returns before the
        // scroll, so no focus is grabbed.
        if (best.Count == 0)
        {
            var empty = CareerSetupScreen.VBox(6);
            empty.Alignment = BoxContainer.AlignmentMode.Center;
            panel.AddChild(empty);
            var l = CareerTheme.Text(GameText.Get("career.hall.none"), CareerTheme.Display, 30, CareerTheme.Muted);
            l.HorizontalAlignment = HorizontalAlignment.Center;
            empty.AddChild(l);
            // The message differs by whether any haul exists at all, so a player who has run
            // careers is told none qualified rather than that none were run.
            var s = CareerTheme.Text(Collection.Hauls.Count > 0
                ? GameText.Get("career.hall.none-before")
                : GameText.Get("career.hall.none-yet"), CareerTheme.LabelSemi, 17, CareerTheme.Muted);
            s.HorizontalAlignment = HorizontalAlignment.Center;
            empty.AddChild(s);
            return;
        }

        // The list is taller than the window on a phone, so it scrolls.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, MouseFilter = MouseFilterEnum.Pass, FollowFocus = true };
        panel.AddChild(scroll);
        var list = CareerSetupScreen.VBox(10);
        list.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        scroll.AddChild(list);
        for (int i = 0; i < best.Count; i++) list.AddChild(Row(best[i], i + 1));
        // Back through the hall lands on the first horse — the scroll is where the keyboard would lose its place.
        var first = list.GetChild<Control>(0);
        // Deferred because the rows are not laid out or focusable until the tree settles; the
        // check covers a screen closed before the call runs.
        Callable.From(() => { if (first.IsInsideTree()) first.GrabFocus(); }).CallDeferred();
    }

    /// <summary>The header — title, tallies, the trainer's rank and the way back.</summary>
    private Control TopBar(IReadOnlyList<HallEntry> best)
    {
        var panel = CareerSetupScreen.Window(18, 8);
        var bar = CareerSetupScreen.HBox(14);
        panel.AddChild(bar);

        // The hall's trophy mark beside the title.
        bar.AddChild(new CareerTrophyIcon { CustomMinimumSize = new Vector2(44, 48), SizeFlagsVertical = SizeFlags.ShrinkCenter });

        var col = CareerSetupScreen.VBox(0);
        col.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bar.AddChild(col);
        col.AddChild(CareerTheme.Text(GameText.Get("career.hall.title"), CareerTheme.Display, 32));
        // Counts completed runs, used as the cleared figure in the facts line.
        int cups = best.Count(h => h.Completed);
        var facts = CareerTheme.Text(best.Count == 0
            ? GameText.Get("career.hall.facts-empty")
            : GameText.Format("career.hall.facts", best.Count,
                new KeywordArgs().Set("cleared", GameText.Format("career.hall.facts-cleared", cups))), CareerTheme.Label, 16, CareerTheme.Readable(CareerHallLook.Gold));
        facts.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A 1-pixel minimum width lets the autowrapped label shrink inside the box instead of
        // forcing the bar wider.
        facts.CustomMinimumSize = new Vector2(1, 0);
        col.AddChild(facts);

        // The hint shows only when there is a standing to open.
        if (best.Count > 0)
        {
            var flick = CareerTheme.Text(GameText.Get("hall.page.hint"), CareerTheme.LabelSemi, 14, CareerTheme.Muted);
            flick.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            flick.CustomMinimumSize = new Vector2(1, 0);
            col.AddChild(flick);
        }

        // The trainer's rank, beside the title.
        var rank = TrainerRank.Standing(Content, Collection);
        // The rank chip is added only when a standing exists.
        if (rank != null)
        {
            var chip = CareerRankLook.Chip(Content, rank);
            chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            bar.AddChild(chip);
        }

        var back = CareerSetupScreen.MakeButton(GameText.Get("career.hall.back"), false, 18);
        back.CustomMinimumSize = new Vector2(150, CareerTheme.Tap(64));
        back.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        back.Pressed += Close;
        bar.AddChild(back);
        return panel;
    }

    /// <summary>A species' display name from the pack.</summary>
    private string SpeciesName(string key)
    {
        return GameText.SpeciesName(Pack, key);
    }

    /// <summary>One standing — place, horse, build, the shape of the run that made it, and the score it banked.</summary>
    private Control Row(HallEntry h, int place)
    {
        Species sp = Pack.FindSpecies(h.Species);
        // A species missing from the pack falls back to the muted colour, a blank portrait and no
        // trait line, so old entries still draw.
        Color typeColor = sp != null ? CareerTheme.TypeColor(sp.Types[0]) : CareerTheme.Muted;

        var row = new CareerHallRow
        {
            Look = CareerTheme.Box(CareerTheme.Inset, place == 1 ? CareerHallLook.Medal(1) : null, 12, 10, false, 10)
        };
        row.Tapped += () => OpenPage(h, place);

        var hb = CareerSetupScreen.HBox(14);
        row.AddChild(hb);

        // The rank is a medal — a coin, with its number stamped on it in the colour that reads best against it.
        var rank = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(56, 56) };
        rank.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerHallLook.Medal(place), null, 4, 2, false, 28));
        // A smaller size from 10 up keeps two digits inside the 56-wide coin.
        var num = CareerTheme.Text(place.ToString(Inv), CareerTheme.Display, place < 10 ? 30 : 24, CareerHallLook.MedalInk(place));
        num.HorizontalAlignment = HorizontalAlignment.Center;
        num.VerticalAlignment = VerticalAlignment.Center;
        rank.AddChild(num);
        hb.AddChild(rank);

        hb.AddChild(new CareerWildFace
        {
            Portrait = sp != null ? CareerArt.Portrait(sp, h.Shiny) : null,
            Frame = typeColor,
            Shiny = h.Shiny,
            Face = 84,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        });

        var info = CareerSetupScreen.VBox(6);
        info.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        info.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        hb.AddChild(info);
        var sub = CareerSetupScreen.Flow(10);
        info.AddChild(sub);
        var name = CareerTheme.Text((h.Shiny ? CareerScreenWords.ShinyName(SpeciesName(h.Species)) : SpeciesName(h.Species)).ToUpperInvariant(), CareerTheme.Display, 30);
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        sub.AddChild(name);
        if (sp != null)
        {
            var trait = CareerTraitsLook.Line(Content, sp, h.Traits, 19, 15, true);
            trait.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            sub.AddChild(trait);
        }

        // The alternate form the horse ran as, when it was not its pure species.
        if (h.Racer != h.Species)
        {
            var raced = CareerTheme.Text(GameText.Format("career.hall.from", new KeywordArgs().Set("racer", SpeciesName(h.Racer).ToUpperInvariant())), CareerTheme.Label, 15, CareerTheme.Muted);
            raced.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            sub.AddChild(raced);
        }

        // The run's tallies, caption and value side by side.
        var tally = CareerSetupScreen.Flow(16, 2);
        info.AddChild(tally);
        void tag(string caption, string value)
        {
            var box = CareerSetupScreen.HBox(5);
            var c = CareerTheme.Text(caption, CareerTheme.Label, 15, CareerTheme.Muted);
            c.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            box.AddChild(c);
            box.AddChild(CareerTheme.Text(value, CareerTheme.Data, 21));
            tally.AddChild(box);
        }
        tag(GameText.Get("career.screen.goals"), $"{h.GoalsCleared}/{h.Goals}");
        tag(GameText.Get("career.screen.races"), h.Races.ToString(Inv));
        tag(GameText.Get("career.screen.wins"), h.Wins.ToString(Inv));
        // N0 with the invariant culture groups thousands with commas regardless of locale.
        tag(GameText.Get("career.screen.fans"), h.Fans.ToString("N0", Inv));
        // How the run ended — cleared, or the turn it stopped on.
        var ending = h.Completed
            ? CareerTheme.Chip(GameText.Get("career.hall.cleared"), CareerTheme.Accent, 14, CareerTheme.OnAccent)
            : CareerTheme.Chip(EndedShort(h), CareerTheme.Skin.Light ? CareerTheme.Bad.Lightened(0.55f) : CareerTheme.Bad.Darkened(0.35f), 14, CareerTheme.Skin.Light ? CareerTheme.Bad.Darkened(0.3f) : Colors.White);
        ending.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // The full ending, read on hover.
        ending.TooltipText = CareerScreenWords.Ending(h);
        // Pass lets hover reach the tooltip while taps still fall through to the row.
        ending.MouseFilter = MouseFilterEnum.Pass;
        tally.AddChild(ending);

        info.AddChild(BigWins(h));
        if (CareerTitleLook.HallRow(Content, h, ChipRoom) is Control title) info.AddChild(title);

        // The coach's row, when there is one.
        if (CareerCoachLook.HallRow(Content, Pack, h) is Control coach) info.AddChild(coach);

        info.AddChild(Build(h, sp));

        var score = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(150, 0) };
        score.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.WindowFill, CareerTheme.Skin.First, 10, 4, false, 10));
        hb.AddChild(score);
        var sv = CareerSetupScreen.VBox(0);
        score.AddChild(sv);
        // The grade, in a colour legible on the card it sits on.
        var grade = CareerTheme.Text(h.Grade, CareerTheme.Display, 52, CareerTheme.LegibleOnCard(CareerTheme.Skin.First, 3f));
        grade.HorizontalAlignment = HorizontalAlignment.Center;
        sv.AddChild(grade);
        var pts = CareerTheme.Text(GameText.Format("career.screen.score", new KeywordArgs().Set("score", h.Score.ToString("N0", Inv))), CareerTheme.Data, 18);
        pts.HorizontalAlignment = HorizontalAlignment.Center;
        sv.AddChild(pts);
        var n = CareerTheme.Text(GameText.Format("hall.career", new KeywordArgs().Set("n", h.Career.ToString(Inv))).ToUpperInvariant(), CareerTheme.Label, 14, CareerTheme.Muted);
        n.HorizontalAlignment = HorizontalAlignment.Center;
        sv.AddChild(n);
        // Day can return null, in which case no date line is drawn.
        string day = CareerHallLook.Day(h.Date);
        if (day != null)
        {
            var when = CareerTheme.Text(day, CareerTheme.Label, 14, CareerTheme.Muted);
            when.HorizontalAlignment = HorizontalAlignment.Center;
            sv.AddChild(when);
        }
        // Team returns null when the app gave neither a place nor a send action, and then nothing
        // is added.
        if (Team(h) is Control team) sv.AddChild(team);

        // The row tooltip joins the hall line and the full ending with a period.
        row.TooltipText = HallOfFame.Line(h, Content, Pack) + ". " + CareerScreenWords.Ending(h);
        return row;
    }

    /// <summary>Every cup won across the hall, one chip per cup with its count — white where it was also won on Master. The full list lives on the tooltip.</summary>
    private Control TrophyWall(IReadOnlyList<HallEntry> best)
    {
        var panel = CareerSetupScreen.Window(18, 6);
        var row = CareerSetupScreen.HBox(14);
        panel.AddChild(row);

        // Every cup of every run, paired with the run that won it.
        var wins = best.SelectMany(h => h.CupList.Select(c => (Run: h, Cup: c))).ToList();
        var head = CareerTheme.Text(GameText.Get("hall.trophies").ToUpperInvariant(), CareerTheme.Label, 15, CareerTheme.Readable(CareerHallLook.Gold));
        head.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.CustomMinimumSize = new Vector2(150, 0);
        row.AddChild(head);

        // The cups themselves — icons and names in one flow, with a count of those left out.
        var cups = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill, SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        cups.AddThemeConstantOverride("h_separation", 18);
        cups.AddThemeConstantOverride("v_separation", 4);
        row.AddChild(cups);
        // One chip per cup — keeping every repeat dealt a row of identical stars.
        var groups = wins.GroupBy(x => x.Cup.Race).Select(g => (Race: CareerShown.Shown(g.First().Cup), Count: g.Count(), Platinum: g.Any(x => x.Run.WinList.Any(w => w.Race == x.Cup.Race && w.Tier == "Master"))))
            .OrderByDescending(k => k.Platinum).ThenByDescending(k => k.Count).ThenBy(k => k.Race, StringComparer.CurrentCulture).ToList();
        // Six on a phone and eight on a desktop; the rest are one count.
        int limit = CareerTheme.Phone ? 6 : 8;
        foreach (var g in groups.Take(limit))
        {
            var chip = CareerSetupScreen.HBox(5);
            chip.AddChild(new CareerTrophyIcon { CustomMinimumSize = new Vector2(20, 22), SizeFlagsVertical = SizeFlags.ShrinkCenter, Modulate = g.Platinum ? Colors.White : new Color(0.82f, 0.86f, 0.95f) });
            var t = CareerTheme.Text(g.Race, CareerTheme.LabelSemi, 15);
            t.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            chip.AddChild(t);
            if (g.Count > 1) { var c = CareerTheme.Text("×" + g.Count.ToString(Inv), CareerTheme.Data, 15, CareerTheme.Readable(CareerHallLook.Gold)); c.SizeFlagsVertical = SizeFlags.ShrinkCenter; chip.AddChild(c); }
            cups.AddChild(chip);
        }
        // The leftover text counts cups not shown, not wins; the total of wins stays in the count
        // at the row's end.
        if (groups.Count > limit)
        {
            var more = CareerTheme.Text(GameText.Format("hall.trophies-more", groups.Count - limit), CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            more.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            cups.AddChild(more);
        }
        var sum = CareerTheme.Text(GameText.Format("hall.trophies-count", wins.Count).ToUpperInvariant(), CareerTheme.Data, 18);
        sum.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(sum);
        panel.MouseFilter = MouseFilterEnum.Pass; // so the tooltip can speak
        // The tooltip lists every cup group, including those cut by the limit, in the same order
        // as the chips.
        panel.TooltipText = string.Join(", ", groups.Select(k => k.Count > 1 ? $"{k.Race} ×{k.Count}" : k.Race)) + ".";
        return panel;
    }

    /// <summary>The horse's place on the team and the button to send it there, when the app supplies them.</summary>
    private Control Team(HallEntry h)
    {
        // Either callback may be unset; each part of the team box is then left out on its own.
        string place = TeamPlace?.Invoke(h);
        Action send = SendToTeam?.Invoke(h);
        if (place == null && send == null) return null;

        var col = CareerSetupScreen.VBox(4);
        col.MouseFilter = MouseFilterEnum.Pass;
        if (place != null)
        {
            var chip = CareerTheme.Chip(GameText.Format("hall.team-place", new KeywordArgs().Set("distance", place)).ToUpperInvariant(), CareerTheme.Accent, 13, CareerTheme.OnAccent);
            chip.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            col.AddChild(chip);
        }
        if (send != null)
        {
            // The button reads send when the horse has no team place and change when it does.
            var b = CareerSetupScreen.MakeButton(GameText.Get(place == null ? "hall.team-send" : "hall.team-change").ToUpperInvariant(), false, 13);
            b.CustomMinimumSize = new Vector2(0, CareerTheme.Tap(30));
            b.Pressed += send;
            col.AddChild(b);
        }
        return col;
    }

    /// <summary>Where a run the trainer did not finish was called — the turn its career stopped on, eliminations included.</summary>
    private static string EndedShort(HallEntry h)
    {
        return GameText.Format("career.hall.ended", new KeywordArgs().Set("turn", h.LastTurn.ToString(Inv)));
    }

    /// <summary>The stakes won, grouped by name, latest first, as chips — gold where the latest win was on Master. Up to three show, as many as fit the chip room; the rest stay a count. The full list is on the tooltip.</summary>
    private Control BigWins(HallEntry h)
    {
        var wins = CareerSetupScreen.Flow(6, 4);
        wins.MouseFilter = MouseFilterEnum.Pass; // so the tooltip can speak
        var head = CareerTheme.Text(GameText.Format("career.hall.wins", new KeywordArgs().Set("n", h.WinList.Count.ToString(Inv))), CareerTheme.Label, 15, CareerTheme.Readable(CareerHallLook.Gold));
        head.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        wins.AddChild(head);

        if (h.WinList.Count == 0)
        {
            var none = CareerTheme.Text(GameText.Get("career.hall.wins-none"), CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            none.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            wins.AddChild(none);
            return wins;
        }
        // Each stake's name, its count, and the tier of its latest win.
        var groups = h.WinList.Reverse().GroupBy(w => CareerShown.Shown(w)).Select(gr => (Race: gr.Key, N: gr.Count(), Tier: gr.First().Tier)).ToList();
        float room = 0; int shown = 0;
        foreach (var g in groups.Take(3))
        {
            // The measure mirrors the chip it predicts: label width at size 15, plus 14 for the
            // chip's padding and 12 for the flow's gap. E.g. a 100-wide label costs 126 of the 600
            // room, so four such chips could fit but only three are ever tried.
            float w = CareerTheme.Label.GetStringSize(WinLabel(g), HorizontalAlignment.Left, -1, 15).X + 14 + 12; // padding, gap
            // The first chip always shows, even wider than the room, so a run with wins never
            // shows only a count; later chips stop at the first that would overflow, not skipping
            // to a narrower one.
            if (shown > 0 && room + w > ChipRoom) break;
            room += w; shown++;
        }
        foreach (var g in groups.Take(shown))
        {
            var medal = g.Tier == "Master";
            var c = CareerTheme.Chip(WinLabel(g), medal ? CareerHallLook.Medal(1) : CareerTheme.Skin.Light ? CareerTheme.WindowFill : CareerTheme.FrameMid, 15, medal ? CareerHallLook.MedalInk(1) : CareerTheme.Ink);
            c.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            wins.AddChild(c);
        }
        if (groups.Count > shown)
        {
            // The leftover count is wins, not stakes: two hidden stakes won 3 and 2 times read as
            // 5 more.
            int rest = groups.Skip(shown).Sum(n => n.N);
            var more = CareerTheme.Text(GameText.Format("career.hall.wins-more", new KeywordArgs().Set("n", rest.ToString(Inv))), CareerTheme.Label, 15, CareerTheme.Muted);
            more.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            wins.AddChild(more);
        }
        wins.TooltipText = GameText.Format("career.hall.wins-tip",
            new KeywordArgs().Set("list", string.Join(", ", h.WinList.Select(w => GameText.Format("career.hall.wins-item",
                new KeywordArgs().Set("race", CareerShown.Shown(w)).Set("turn", w.Turn.ToString(Inv)))))));
        return wins;
    }

    /// <summary>The horse's build — its style and five stats, with total, level and skills on the tooltip, and the egg it came from.</summary>
    private Control Build(HallEntry h, Species species)
    {
        var bits = CareerSetupScreen.Flow(6, 4);
        bits.MouseFilter = MouseFilterEnum.Pass; // so the tooltip can speak
        var head = CareerTheme.Text(GameText.Get("career.hall.build"), CareerTheme.Label, 15, CareerTheme.Muted);
        head.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bits.AddChild(head);
        var sLabel = CareerTheme.Text(Hud.StyleName(h.Style), CareerTheme.LabelSemi, 16);
        sLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bits.AddChild(sLabel);
        var stats = h.StatList;
        // Assumes StatList holds at least five values, one per stat colour and short name.
        for (int i = 0; i < 5; i++)
        {
            var pair = CareerSetupScreen.HBox(3);
            pair.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            pair.AddChild(CareerTheme.Chip(CareerScreenWords.StatShort(i), CareerTheme.StatColors[i], 13, Colors.White, 5));
            pair.AddChild(CareerTheme.Text(stats[i].ToString(Inv), CareerTheme.Data, 18));
            bits.AddChild(pair);
        }
        bits.TooltipText = GameText.Format("career.hall.build-tip", h.SkillList.Count,
            new KeywordArgs().Set("style", Hud.StyleName(h.Style)).Set("total", h.StatTotal.ToString("N0", Inv)).Set("level", h.Level.ToString())
                .Set("list", string.Join(", ", h.SkillList.Select(k => Pack.Skills.TryGetValue(k, out var sk) ? GameText.Name(sk) : k))));

        if (h.Egg is { } egg)
        {
            var line = CareerSetupScreen.HBox(6);
            line.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            bits.AddChild(line);
            // The egg in its own colours — quiet, so it reads as what the build came from rather than as a result. A gap where the icon sits, so it introduces the egg rather than running off the horse.
            line.AddChild(new Control { CustomMinimumSize = new Vector2(2, 0), MouseFilter = MouseFilterEnum.Ignore });
            line.AddChild(new CareerEggIcon { Look = CareerEggLook.Of(Pack, egg.Species), CustomMinimumSize = new Vector2(16, 19), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            var eggLabel = CareerTheme.Text(GameText.Format("career.hall.egg", new KeywordArgs().Set("species", SpeciesName(egg.Species).ToUpperInvariant())), CareerTheme.Label, 15, CareerTheme.Readable(CareerEggLook.Hatched));
            eggLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(eggLabel);
            // The egg text is appended to the build tooltip, naming its skill only when the skill
            // is set and found in the pack.
            bits.TooltipText += " " + (egg.Skill != null && Pack.Skills.TryGetValue(egg.Skill, out var sk)
                ? GameText.Format("career.hall.egg-tip-skill", new KeywordArgs().Set("species", SpeciesName(egg.Species)).Set("skill", GameText.Name(sk)))
                : GameText.Format("career.hall.egg-tip", new KeywordArgs().Set("species", SpeciesName(egg.Species))));
        }

        return bits;
    }

    /// <summary>The record page open over the hall, if any. Idempotent: a second open while one is up does nothing.</summary>
    private CareerHallPage _page;

    public void OpenPage(HallEntry h, int place)
    {
        // A second tap while a page is open is dropped, so only one page and one focus memory
        // exist at a time.
        if (_page != null) return;
        // Focus goes back to what held it when the page closes.
        Control focused = GetViewport().GuiGetFocusOwner();
        _page = new CareerHallPage { Pack = Pack, Content = Content, Collection = Collection, Entry = h, Place = place };
        _page.Closed += () =>
        {
            _page = null;
            // The remembered control may have been freed or removed while the page was open, so
            // both are checked before focus returns.
            if (GodotObject.IsInstanceValid(focused) && focused.IsInsideTree()) focused.GrabFocus();
        };
        AddChild(_page);
    }

    /// <summary>Keyboard equivalent of tapping a standing — opens that place's record page.</summary>
    public void OpenPage(int place)
    {
        var best = HallOfFame.Best(Collection);
        // Places are 1-based; out of range is ignored. The list is fetched again, so it must order
        // the same as the one the rows were built from.
        if (place < 1 || place > best.Count) return;
        OpenPage(best[place - 1], place);
    }

    public override void _ExitTree()
    {
        // Puts back the floor state saved in _Ready, so it must pair with the UseWindow call there
        // even when the screen closes early.
        CareerTheme.Restore(_floorsBefore);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // The open page owns input until it closes; the hall must not double-close from Escape at the same time.
        if (_page != null) return;
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        {
            // Marked handled first so nothing beneath the hall also reacts to the same Escape.
            GetViewport().SetInputAsHandled();
            Close();
        }
    }

    private void Close()
    {
        // Close can come from Escape and the Back button in the same frame; the flag makes Closed
        // fire once and free the node once.
        if (_closing) return;
        _closing = true;
        Closed?.Invoke();
        QueueFree();
    }
}
