using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design.Skins;
using TorsaTec.Online;
using TorsaTec.Sim;
namespace TorsaTec.Game;

/// <summary>
/// Landing page: the go pill that continues or starts a career, a tray that only carries what is actually waiting, and the
/// favourite with up to two partners of the current career, saying a line now and then.
/// </summary>
public partial class HomePage : MenuPage
{
    // Tray limit.
    private const int TrayMax = 3;
    // The tray's column width on a wide screen.
    private const float TrayWidth = 372;

    private VBoxContainer _tray;
    private readonly List<MenuCard> _trayCards = new();
    // What the tray was last built for, so a refresh only rebuilds when something changed.
    private string _traySeen = "";
    // The tray's one ticker: the live card's line is held here so TickTray can update it without a rebuild.
    private Label _countdown;
    // The text behind the countdown line.
    private Func<string> _countdownLine;
    private double _tick;
    // The race tab, held to hear when its team changes.
    private RacePage _race;
    private FriendRaceInfo[] _friendRaces;
    private bool _friendsLoading;
    private ulong _friendsAt;
    // The fake kind used for screenshots; null for the real state.
    private string _fake;

    // The cast: the favourite and his partners, drawn on a stage behind the buttons.
    private Control _stage;
    private Node2D _cast;
    private CampMon _star;
    private Species _starSpecies;
    private SpeechBubble _say;
    private Control _tag;
    // The favourite is clickable too: a left click on him opens the pick.
    private Control _starHit;
    private Action _placeCast;
    private readonly List<(string, string)> _lines = new();
    private int _line;
    private double _sayClock;

    // Geometry that depends on the canvas.
    private SheetScale _s;
    private MenuCard _go;
    private MenuCard _newChip;
    private MenuCard _plate;
    private const float GoWidth = 440f, GoHeight = 128f, GoPad = 22f, Portrait = 76f, ChipHeight = 44f;
    // The pill's top edge above the canvas bottom: the narrow tray and the cast hang off it.
    private float _goTop;

    private bool SignedIn => _fake == null ? OnlineService.Instance is { HasServer: true, SignedIn: true } : _fake != "out";

    public Control GoButton => _go;

    private int T(int size) => _s.T(size);

    // Wide: a fixed column at the top. Narrow: spans the width and grows upwards from just above the pill.
    private void BuildTray()
    {
        _tray = MenuStyle.VBox(10);
        if (_s.Wide)
        {
            _tray.Position = new Vector2(0, 8);
            _tray.Size = new Vector2(TrayWidth, 0);
        }
        else
        {
            _tray.AnchorRight = 1;
            _tray.AnchorTop = _tray.AnchorBottom = 1;
            // The bottom offset sits 12 pixels above the pill's top edge, and GrowVertical Begin
            // makes added cards push the tray upward instead of over the pill.
            _tray.OffsetTop = _tray.OffsetBottom = -_goTop - 12;
            _tray.GrowVertical = Control.GrowDirection.Begin;
            // The cast stands on the tray's top edge, so it moves when the tray changes size.
            _tray.Resized += () => _placeCast?.Invoke();
        }
        AddChild(_tray);
        RefreshTray();
    }

    // Hooks the race tab's team changes and, when signed in, loads the team and (at most every two minutes) the friend races.
    private void ShowTray()
    {
        var page = Menu.RaceTab;
        // Hooked only when the race tab instance changes, so showing the page again does not add a
        // second TeamChanged handler.
        if (page != null && page != _race)
        {
            Unlisten();
            _race = page;
            page.TeamChanged += RefreshTray;
        }
        if (_fake == null && SignedIn)
        {
            _race?.StartTeamLoad();
            // Friend races reload on the first show and then at most every 120 000 ms, two
            // minutes, whenever the page is shown again; a load already running is not started
            // twice.
            if (_friendRaces == null || Time.GetTicksMsec() - _friendsAt > 120_000) _ = LoadFriendRaces();
        }
        RefreshTray();
    }

    // Stop listening to the race page, if it is still alive.
    private void Unlisten()
    {
        // The race page may already be freed when this page leaves the tree; unsubscribing from a
        // freed object is skipped.
        if (_race == null || !GodotObject.IsInstanceValid(_race)) return;
        _race.TeamChanged -= RefreshTray;
    }

    public override void _ExitTree() => Unlisten();

    private async Task LoadFriendRaces()
    {
        if (_friendsLoading || _fake != null || OnlineService.Instance is not { HasServer: true, SignedIn: true } online) return;
        _friendsLoading = true;
        var (races, _) = await online.FriendRaceList();
        // Cleared before the validity check so a freed page never leaves the flag stuck.
        _friendsLoading = false;
        // The await may finish after the page is freed; nothing after it may touch the page then.
        if (!GodotObject.IsInstanceValid(this)) return;
        _friendsAt = Time.GetTicksMsec();
        // Only a successful fetch replaces the list: a failed one keeps what is on screen.
        if (races != null) _friendRaces = races;
        RefreshTray();
    }

    // The screenshot pass for this tab: a fake state drawn by this same builder.
    public void UseFake(string kind)
    {
        _fake = kind;
        if (kind == "in")
        {
            // A sample team, and one friend race against the first hall racer.
            Menu.RaceTab?.UseTeamSample(false, true);
            var now = DateTimeOffset.UtcNow;
            var maker = HallRacers.Racers(Menu.Pack, CareerFiles.ReadCollection()).FirstOrDefault()?.Species ?? "charizard";
            _friendRaces =
            [
                new FriendRaceInfo(4, "Juno", maker, "blastoise", 2, 3, "neck", Menu.Featured.Key, true, now.AddHours(-3)),
            ];
        }
        ShowTray();
    }

    private List<TrayItem> TrayItems()
    {
        var items = new List<TrayItem>();
        var real = _fake == null;

        if (CrashWatch.Last != null && !CrashWatch.Offered)
            items.Add(new TrayItem("crash", () => Icon("report"), GameText.Get("menu.home.tray.crash"),
                GameText.Get("menu.home.tray.crash-line"), () => null,
                () => { CrashWatch.Offered = true; Menu.OpenReport(true); RefreshTray(); }));

        if (OnlineService.Instance is { NewVersion: true } online && online.Download != null && online.Latest != null
            && (!real || HomeSeen.Version != online.Latest))
        {
            var latest = online.Latest;
            var page = online.Download;
            var here = Launcher.UpdatesHere;
            items.Add(new TrayItem("version", () => Icon("globe"), GameText.Get("home.update.label"),
                GameText.Get(here ? "home.update.update" : "home.update.get"), () => null, () =>
            {
                if (real) HomeSeen.Version = latest;
                if (here && real) Launcher.OpenFromGame(GetTree());
                else { OS.ShellOpen(page); RefreshTray(); }
            }));
        }

        if (SignedIn)
        {
            var team = _race?.TeamNow;
            // The team's last result, once per night: the move against the place last seen this week, or the team's own change.
            if (team is { LastNight: not null, Place: { } place }
                && (!real || HomeSeen.TeamNight != HomeSeen.Night(team)))
            {
                // Nested ternary: on the real state, the place stored earlier this same week is
                // the point of comparison, or null when there is none; the fake pass makes one up
                // three places lower, so it always shows an upward move.
                int? lastPlace = real ? HomeSeen.TeamWeek == team.Week && HomeSeen.TeamPlace > 0 ? HomeSeen.TeamPlace : null : place + 3;
                var args = new KeywordArgs().Set("place", GameText.Ordinal(place)).Set("n", team.Number.ToString(CultureInfo.InvariantCulture));
                // Comparisons against a null int? are false, so with no earlier place the line
                // falls through to the plain place text.
                var line = lastPlace > place ? GameText.Format("menu.home.tray.team-up", args)
                    : lastPlace < place ? GameText.Format("menu.home.tray.team-down", args)
                    : GameText.Format("menu.home.tray.team-place", args);
                // The key carries the night, so the card returns after each new result even if the
                // previous one was never opened.
                items.Add(new TrayItem($"team {HomeSeen.Night(team)}", () => Icon("trophy"), GameText.Get("team-trials.title"), line,
                    lastPlace is { } now && now != place ? () => Move(now - place) : team.Change > 0 ? () => Count($"+{team.Change}") : () => null,
                    () => _race?.OpenTeam()));
            }
            // A squad racer that would win a seat on the team, shown once per racer and seat.
            if (team != null && _race?.TeamRacersChecked is { } boosts)
            {
                var join = Joiner(team, boosts);
                if (join is { } j)
                {
                    // Seed, start and seat together name one offer, so the same racer is shown
                    // again if it would win a different seat.
                    var key = $"{j.racer.Seed}:{j.racer.Start}:{j.slot}";
                    if (!real || HomeSeen.Join != key)
                    {
                        var species = Menu.Pack.FindSpecies(j.racer.Species);
                        var distance = TeamRacers.Distances[j.slot];
                        var args = new KeywordArgs()
                            .Set("racer", species != null ? GameText.Name(species) : j.racer.Species)
                            .Set("distance", MenuWords.DistanceName(distance));
                        // The line carries the countdown to the next race, so it is live.
                        Func<string> live = () => GameText.Format("menu.home.tray.join-line",
                            args.Set("time", MenuWords.Countdown(team.NextRace)));
                        items.Add(new TrayItem($"join {key}", () => MenuStyle.Portrait(species, 46, j.racer.Shiny),
                            GameText.Format("menu.home.tray.join", args), live(), () => MenuStyle.Tag(GameText.Get("menu.home.tray.set")),
                            () => { if (real) HomeSeen.Join = key; _race?.OpenTeam(j.slot, j.racer.Seed); }, live));
                    }
                }
            }
        }
        // The friend's row: the newest race a friend made that has not been shown yet; more than one is marked with the count.
        if (SignedIn && _friendRaces != null)
        {
            // In the fake pass nothing counts as seen, so every race made shows.
            var seen = real ? HomeSeen.FriendRace : 0;
            // Only races this player made count; ids above the last one seen are new, and the
            // highest id is the newest.
            var fresh = _friendRaces.Where(r => r.Maker && r.Id > seen).OrderByDescending(r => r.Id).ToList();
            if (fresh.Count > 0)
            {
                var r = fresh[0];
                var them = Menu.Pack.FindSpecies(r.OpponentSpecies);
                items.Add(new TrayItem($"friend {r.Id}", () => MenuStyle.Portrait(them, 46),
                    GameText.Format("menu.home.tray.friend", new KeywordArgs().Set("friend", r.Opponent)),
                    RaceFriendSheet.MarginLine(r.Place, r.OpponentPlace, r.Margin),
                    fresh.Count > 1 ? () => Count(fresh.Count.ToString(CultureInfo.InvariantCulture)) : () => null,
                    () => Menu.RaceTab?.OpenFriends(_fake == "in" ? "in" : null)));
            }
        }
        // A skin reveal waiting to be watched: one card opens the whole reveal, and more than one is marked with the count.
        var skins = SkinWardrobe.Unseen(Menu.Pack);
        if (skins.Count > 0)
        {
            var first = skins[0];
            var by = first.By != null ? Menu.Pack.FindSpecies(first.By.Species) : null;
            // The count is in the key, so a newly earned skin rebuilds the card even when the
            // first unseen skin is the same.
            items.Add(new TrayItem($"skin {first.Skin.Key} {skins.Count}", () => by != null ? MenuStyle.Portrait(by, 46, false, first.Wear) : Icon("star"),
                GameText.Get("menu.home.tray.skin"), GameText.Name(first.Skin, first.Variant),
                skins.Count > 1 ? () => Count(skins.Count.ToString(CultureInfo.InvariantCulture)) : () => null,
                () => Menu.OpenModal(new SkinReveal(Menu, SkinWardrobe.Unseen(Menu.Pack)))));
        }

        // Career notes, only while no career is running: the egg to carry, newly opened difficulties and lures.
        if (Menu.Career is not { Over: false })
            if (CareerFiles.ReadCollection() is { } collection)
        {
            var egg = collection.DefaultEgg(Menu.Pack);
            if (egg != null && (!real || HomeSeen.Egg != egg.Id))
                items.Add(new TrayItem($"egg {egg.Id}", () => MenuPage.Well(new CareerEggIcon { Look = CareerEggLook.Of(Menu.Pack, egg.Species),
                        CustomMinimumSize = new Vector2(34, 40) }, 46), GameText.Get("menu.home.tray.egg"),
                    GameText.Get("menu.home.tray.egg-line"),
                    () => { var n = collection.Carriable(Menu.Pack).Count; return n > 1 ? Count(n.ToString(CultureInfo.InvariantCulture)) : null; },
                    () => Menu.PlayCareer()));
            // Seen difficulty keys are kept as one comma-separated string; empty entries are
            // dropped, so an empty store means none seen.
            var seenLevels = real ? HomeSeen.Levels.Split(',', StringSplitOptions.RemoveEmptyEntries) : [];
            var choices = CareerSetup.Difficulties(Menu.Content, collection);
            foreach (var level in HomeSeen.Opened(Menu.Content, collection).Where(l => !seenLevels.Contains(l.Key)))
            {
                // First throws when an opened level has no matching choice, so Opened must only
                // return keys that Difficulties also lists.
                var choice = choices.First(x => x.Key == level.Key);
                var line = level.Lures > 0 ? GameText.Format("career.difficulty.pay-lure",
                    new KeywordArgs().Set("pay", CareerDifficultyLook.Pct(choice.Pay)).Set("lures", level.Lures.ToString(CultureInfo.InvariantCulture)))
                    : GameText.Format("career.difficulty.pay", new KeywordArgs().Set("pay", CareerDifficultyLook.Pct(choice.Pay)));
                items.Add(new TrayItem($"level {level.Key}", () => Icon("medal"), GameText.Format("menu.home.tray.level", new KeywordArgs().Set("level", CareerShown.Shown(level))),
                    line, () => null, () => Menu.PlayCareer()));
            }
            if (collection.Lures > 0 && (!real || HomeSeen.Lures != collection.Lures))
                items.Add(new TrayItem($"lures {collection.Lures}", () => MenuPage.Well(new CareerLureIcon { CustomMinimumSize = new Vector2(30, 30),
                        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter }, 46), GameText.Format("menu.home.tray.lures", collection.Lures),
                    GameText.Get("menu.home.tray.lures-line"), () => null, () => Menu.PlayCareer()));
        }
        // The community card: when it is due for real, or in the "discord" fake pass once it has been shown.
        if (real ? Community.HomeCardDue(CareerFiles.ReadCollection()) : _fake == "discord" && Community.Shown)
            items.Add(new TrayItem("discord", () => Icon("chat"), GameText.Get("menu.home.tray.discord"),
                GameText.Get("menu.home.tray.discord-line"), () => null, () => { Community.Open(real); RefreshTray(); }));

        // Items are added in priority order (crash, update, team, join, friend, skins, career
        // notes, community), so the cap of three drops the least urgent ones first.
        var shown = items.Take(TrayMax).ToList();
        // The community card counts as shown once it is really in the tray; a fake pass only prints it.
        if (real && shown.Any(i => i.Key == "discord")) Community.HomeCardShown();
        return shown;
    }

    // The best squad racer not already on the team that would take a seat: at its best-graded distances, a seat that is empty
    // or held by a lower-scoring racer.
    private (TeamRacer racer, int slot)? Joiner(TeamTrialsNow team, IReadOnlyList<TeamRacer> racers)
    {
        // Racers are tried from the highest score down, so the first seat found goes to the
        // strongest candidate.
        foreach (var r in racers.OrderByDescending(r => r.Score))
        {
            // A racer already seated on the team is matched by seed and start, not by species.
            if (team.Team.Any(s => s.Seed == r.Seed && s.Start == r.Start)) continue;
            var build = OnlineJson.Read<RaceEntry>(r.Build);
            if (build == null) continue;
            var won = TeamRacers.Distances
                .Select((d, i) => (slot: i, grade: TeamRacers.DistanceGrade(Menu.Pack, build, d)))
                .Where(x => x.grade != null)
                .ToList();
            if (won.Count == 0) continue;
            // A lower grade value counts as better here: only the distances tied for the lowest
            // grade are tried.
            var best = won.Min(x => x.grade.Value);
            foreach (var x in won.Where(x => x.grade == best))
            {
                var held = team.Team.FirstOrDefault(s => s.Distance == TeamRacers.Key(TeamRacers.Distances[x.slot]));
                // An empty seat at one of the best distances is taken at once.
                if (held == null) return (r, x.slot);
                // The seated racer's score is looked up among the checked racers; if it is not
                // among them there is no score to beat and that seat is skipped.
                var h = racers.FirstOrDefault(x => x.Seed == held.Seed && x.Start == held.Start);
                if (h != null && r.Score > h.Score) return (r, x.slot);
            }
        }
        return null;
    }

    public void RefreshTray()
    {
        if (!IsInstanceValid(this) || !IsInstanceValid(_tray)) return;
        var items = TrayItems();
        // The welcome card stands in only for a brand-new player: nothing waiting, no career
        // object and an empty hall. Once anything is in the hall, an empty tray simply shows
        // nothing.
        var welcome = items.Count == 0 && Menu.Career == null && !(CareerFiles.ReadCollection()?.Hall.Count > 0);
        var seen = welcome ? "welcome" : string.Join("|", items.Select(i => i.Key));
        // The key string joins every shown item's key, so any change in what is waiting (a new
        // friend race id, a skin count, a night) forces a rebuild; identical keys leave the
        // current cards and their focus alone.
        if (seen == _traySeen) return;
        _traySeen = seen;
        // Focus is read before the cards are freed, so a pad or keyboard user who was on a tray
        // card lands on the new first card, or on the pill when the tray is empty, instead of
        // losing focus.
        var hadFocus = _trayCards.Any(c => c.HasFocus());
        MenuPage.Clear(_tray);
        // Tray cards were also registered in the page's shared card list through Track; removing
        // them here keeps that list from holding freed cards across rebuilds.
        Cards.RemoveAll(_trayCards.Contains);
        _trayCards.Clear();
        _countdown = null;
        _countdownLine = null;
        // The cards are rebuilt each time, so an index kept from the last build could now name another card.
        if (LastCard >= Cards.Count) LastCard = 0;

        if (welcome)
        {
            var card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            card.AddThemeStyleboxOverride("panel", MenuStyle.Card(0.97f, 14, 12, true));
            var row = MenuStyle.HBox(12);
            card.AddChild(row);
            row.AddChild(MenuStyle.Portrait(Menu.Pack.FindSpecies("chansey"), 52));
            row.AddChild(Words(GameText.Get("menu.home.tray.chansey"), GameText.Get("menu.home.tray.chansey-line"), 20, 15));
            _tray.AddChild(card);
        }
        else if (items.Count > 0)
        {
            var head = MenuStyle.Caps(GameText.Get("menu.home.tray.title"), T(13), Colors.White);
            // A soft drop shadow so the heading reads over the background.
            head.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.55f));
            head.AddThemeConstantOverride("shadow_offset_y", 1);
            head.AddThemeConstantOverride("shadow_outline_size", 4);
            var pad = MenuStyle.Pad(4, 0, 0, 0);
            pad.AddChild(head);
            _tray.AddChild(pad);
            foreach (var item in items) _tray.AddChild(TrayCard(item));
        }
        LinkTray();
        // Deferred because the new cards were only just added; grabbing focus in the same frame
        // could reach a control that is not ready yet.
        if (hadFocus) (_trayCards.FirstOrDefault() as Control ?? _go).CallDeferred(Control.MethodName.GrabFocus);
    }

    private MenuCard TrayCard(TrayItem item)
    {
        var card = Track(new MenuCard { PadX = 14, PadY = 9, CustomMinimumSize = new Vector2(0, _s.H(66)) });
        _trayCards.Add(card);
        var row = MenuStyle.HBox(12);
        card.AddChild(row);
        var pic = item.Picture();
        pic.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(pic);
        var words = Words(item.Title, item.Line, 18, 14);
        row.AddChild(words);
        // Words' second child is the line: a live card's line is updated by TickTray without rebuilding the card.
        if (item.Live != null) (_countdown, _countdownLine) = (words.GetChild<Label>(1), item.Live);
        var end = item.End();
        if (end != null)
        {
            end.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(end);
        }
        card.Chosen += item.Chosen;
        return card;
    }

    // The two labels of one card: the title over the supporting line.
    private VBoxContainer Words(string title, string line, int titleSize, int lineSize)
    {
        var v = MenuStyle.VBox(0);
        v.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        v.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        v.AddChild(Fit(MenuStyle.Title(title, T(titleSize))));
        v.AddChild(Fit(MenuStyle.Body(line, T(lineSize))));
        return v;
    }

    // A signed move on a tray card's tail: a good-toned up chip or an alert-toned down chip.
    private Control Move(int up) => MenuStyle.Chip(up > 0 ? $"▲ {up}" : $"▼ {-up}", up > 0 ? MenuWords.ToneColor(Tone.Good) : MenuWords.ToneColor(Tone.Bad), Colors.White, T(15), MenuStyle.Data);

    // A read-only gold icon tile for a card's lead-in, on the shared well.
    private static Control Icon(string name) => MenuPage.Well(MenuStyle.IconRect(name, MenuStyle.Accent, 28), 46);
    private Control Count(string n) => MenuStyle.Chip(n, MenuStyle.Inset, MenuStyle.Ink, T(15), MenuStyle.Data);

    // The tray's countdown ticks once a second, and only touches labels that still exist (a rebuild drops them).
    private void TickTray()
    {
        if (_countdown == null || !IsInstanceValid(_countdown)) return;
        _tick += GetProcessDeltaTime();
        // The delta is summed so the text changes about once a second, not every frame; the
        // leftover past one second is dropped.
        if (_tick < 1) return;
        _tick = 0;
        if (_countdownLine != null) _countdown.Text = _countdownLine();
    }

    // Focus paths: the NEW chip above the pill, the tray cards in a column, every tray card right to the pill, and the
    // pick plate between the pill, the NEW chip and the last tray card.
    private void LinkTray()
    {
        Chain(_newChip, _go);
        for (var i = 0; i + 1 < _trayCards.Count; i++) Chain(_trayCards[i], _trayCards[i + 1]);
        foreach (var card in _trayCards) Link(card, _go, (from, p) => from.FocusNeighborRight = p);
        var last = _trayCards.LastOrDefault();
        // With no plate, the pill's left neighbour falls back to the last tray card; Link ignores
        // null or out-of-tree ends, so missing controls just leave that path unset.
        Link(_go, _plate ?? last, (from, p) => from.FocusNeighborLeft = p);
        Link(_newChip, _plate ?? last, (from, p) => from.FocusNeighborLeft = p);
        Link(_plate, _go, (from, p) => from.FocusNeighborRight = p);
        Link(_plate, last, (from, p) => from.FocusNeighborLeft = p);
        Link(_plate, _newChip ?? last, (from, p) => from.FocusNeighborTop = p);
    }

    // Sets one focus neighbour, only when both controls are in the tree.
    internal static void Link(Control from, Control to, Action<Control, NodePath> set)
    {
        // GetPathTo needs both controls in the tree, so links made before they are added are
        // skipped rather than built from a bad path.
        if (from == null || to == null || !from.IsInsideTree() || !to.IsInsideTree()) return;
        set(from, from.GetPathTo(to));
    }

    // Links two controls one above the other, both ways.
    internal static void Chain(Control above, Control below)
    {
        Link(above, below, (c, p) => c.FocusNeighborBottom = p);
        Link(below, above, (c, p) => c.FocusNeighborTop = p);
    }

    public override void Build()
    {
        _s = Menu.PageScale;
        BuildGo();
        BuildStage();
        BuildTray();
    }

    // The go pill: continue a running career, or start one; while a career runs a NEW chip sits beside it.
    private void BuildGo()
    {
        var career = Menu.Career;
        var playing = career is { Over: false };
        // With nothing in the hall yet the pill reads as the first start.
        var first = !playing && !(CareerFiles.ReadCollection()?.Hall.Count > 0);
        // The enter hint only where there is a keyboard: not on a phone or a touchscreen.
        var keyHint = !_s.Phone && !DisplayServer.IsTouchscreenAvailable();
        _go = Track(new FreeChip { Stripe = false, Cursor = false, PadX = 22, PadY = 10, Fill = 4, On = true });
        // On a narrow screen a running career's pill rises to leave room for the NEW chip beneath it.
        float goUp = !_s.Wide && playing ? 54 : 4;
        Corner(_go, GoWidth, GoHeight, goUp);
        // _goTop must be set before BuildTray and the cast read it, which is why Build calls
        // BuildGo first.
        _goTop = goUp + GoHeight;
        AddChild(_go);
        var row = MenuStyle.HBox(16);
        _go.AddChild(row);
        if (playing)
        {
            row.AddChild(MenuStyle.Portrait(career.Racer, 76, career.Shiny));
        }
        else
        {
            var well = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(Portrait, Portrait), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            var bg = new StyleBoxFlat { BgColor = new Color(MenuStyle.OnAccent, 0.2f), AntiAliasing = true };
            bg.SetCornerRadiusAll(12);
            well.AddThemeStyleboxOverride("panel", bg);
            var plus = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            plus.AddChild(MenuStyle.IconRect("plus", MenuStyle.OnAccent, ChipHeight));
            well.AddChild(plus);
            row.AddChild(well);
        }
        var mid = MenuStyle.VBox(2);
        mid.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        mid.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(mid);
        // The words get what the pill leaves after the portrait, the row's gap and the enter hint.
        var title = playing ? GameText.Get("menu.home.continue") : first ? GameText.Get("menu.home.start") : GameText.Get("menu.home.new-title");
        // For example, on a wide screen with the enter hint: 440 - 44 - 76 - 16 - 46 = 258 pixels
        // for the title.
        var room = GoRoom() - Portrait - 16 - (keyHint ? 46 : 0);
        // The title is measured in upper case, presumably because the display style draws it that
        // way, so the size fits the widest form.
        var titleSize = Shrink(title.ToUpperInvariant(), room, T(44), 26);
        mid.AddChild(MenuStyle.FitWidth(MenuStyle.Title(title, titleSize, MenuStyle.OnAccent), 20));
        if (playing)
        {
            var i = career;
            var sub = GameText.Format("menu.home.go-line", new KeywordArgs().Set("racer", GameText.Name(i.Racer))
                .Set("year", i.Year).Set("turn", i.Turn.ToString()));
            var goal = i.Goal == null ? GameText.Get("menu.goal.finale") : i.Goal.Turn <= i.Turn ? GameText.Get("menu.home.go-goal-today") : GameText.Format("menu.home.go-goal", i.Goal.Turn - i.Turn);
            var minSize = Math.Max(11, _s.TextFloor);
            mid.AddChild(Fit(MenuStyle.Body(sub, MenuStyle.FitSize(sub, MenuStyle.Semi, room, T(16), minSize), MenuStyle.OnAccent)));
            mid.AddChild(Fit(MenuStyle.Body(goal, MenuStyle.FitSize(goal, MenuStyle.Semi, room, T(14), minSize), MenuStyle.OnAccent)));
        }
        if (keyHint)
        {
            var enter = MenuStyle.Chip("↵", MenuStyle.OnAccent, MenuStyle.AccentFill, 14, null);
            enter.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(enter);
        }
        _go.Chosen += () => { Cheer(); Menu.PlayCareer(); };
        if (!playing) return;
        // The NEW chip: above the pill on the right on a wide screen, under it across the width on a narrow one.
        var strip = MenuStyle.HBox(0);
        strip.Alignment = BoxContainer.AlignmentMode.End;
        // On a wide screen the strip's bottom is 140 above the canvas bottom, which clears the
        // 128-high pill standing 4 above it.
        if (_s.Wide) Corner(strip, GoWidth, _s.H(38), 140);
        else Corner(strip, GoWidth, ChipHeight, 0);
        AddChild(strip);
        _newChip = Track(new FreeChip { Stripe = false, Cursor = false, PadX = 14, PadY = 2, Fill = 4,
            CustomMinimumSize = new Vector2(0, _s.Wide ? _s.H(38) : ChipHeight) });
        if (!_s.Wide) _newChip.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var plus2 = MenuStyle.HBox(6);
        plus2.Alignment = BoxContainer.AlignmentMode.Center;
        plus2.AddChild(MenuStyle.IconRect("plus", MenuStyle.Accent, 16));
        var newTitle = MenuStyle.Title(GameText.Get("menu.home.new-title"), T(15), MenuStyle.Ink);
        newTitle.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        plus2.AddChild(newTitle);
        _newChip.AddChild(plus2);
        _newChip.Chosen += Menu.AskNewCareer;
        strip.AddChild(_newChip);
    }

    // Pins a control to the bottom corner: the right edge on a wide screen, the full width on a narrow one, `up` above the bottom.
    private void Corner(Control c, float w, float h, float up)
    {
        c.AnchorLeft = _s.Wide ? 1 : 0;
        c.AnchorRight = 1;
        c.AnchorTop = c.AnchorBottom = 1;
        c.OffsetLeft = _s.Wide ? -w : 0;
        c.OffsetRight = 0;
        c.OffsetTop = -up - h;
        c.OffsetBottom = -up;
    }

    // What the pill's contents may measure: the pill width wide, the canvas less its margins narrow, less the chip height either way.
    private float GoRoom() => (_s.Wide ? GoWidth : _s.Canvas.X - 24) - ChipHeight;

    // The big size this text's width earns, never below `min`.
    private static int Shrink(string text, float width, int max, int min) => MenuStyle.FitSize(text, MenuStyle.Display, width, max, min);
    private static Label Fit(Label l) { l.ClipText = true; l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; return l; }

    // The stage behind the buttons: the favourite with up to two partners of the current career, a plate with his name and
    // types that opens the pick, a click area on his body, and the speech bubble.
    private void BuildStage()
    {
        _stage = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _stage.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_stage);
        // Moved to index 0 so it draws behind, and receives input after, the pill and tray added
        // later.
        MoveChild(_stage, 0);
        // Y sorting draws the pieces with lower feet behind those with higher feet.
        _cast = new Node2D { YSortEnabled = true };
        _stage.AddChild(_cast);
        var career = Menu.Career;
        _starSpecies = Menu.FavouriteSpecies();
        // Shiny only when the favourite is this career's shiny racer.
        var shiny = career != null && _starSpecies == career.Racer && career.Shiny;
        // Up to two partners of the current career, never the favourite again.
        var squad = career?.Partners.Select(p => p.Item1).Where(s => s != _starSpecies).Distinct().Take(2).ToList() ?? [];
        // Each entry: the piece, its sideways offset, and its height as a fraction of the stage on a wide screen.
        var placed = new List<(CampMon, float, float)>();
        if (_starSpecies != null)
        {
            _star = CampMon.Make(_starSpecies, shiny, 4);
            _cast.AddChild(_star);
            placed.Add((_star, 0, 0.74f));
        }
        for (var i = 0; i < squad.Count; i++)
        {
            var memory = CampMon.Make(squad[i], false, 3);
            // Offset phases so the partners don't move in step.
            memory.Phase = 23 * (i + 1);
            memory.Modulate = new Color(1, 1, 1, 0.96f);
            memory.Beat(i == 0 ? 1 : 7, 2, "Idle");
            _cast.AddChild(memory);
            // One partner either side of the favourite.
            placed.Add((memory, (i == 0 ? -1 : 1) * (_s.Wide ? 170 : 120), 0.67f));
        }
        _placeCast = () =>
        {
            // Wide: right of centre but clear of the pill; narrow: centred, standing just above the tray.
            var x = _s.Wide ? Math.Min(_stage.Size.X * 0.55f, _stage.Size.X - GoWidth - 150) : _stage.Size.X * 0.5f;
            var foot = _s.Wide ? _stage.Size.Y * 0.74f : (_tray?.Position.Y ?? _stage.Size.Y - _goTop) - 64;
            // The third value is only used wide as a height fraction; narrow, it marks partners,
            // whose fraction is under 0.7, and raises them 18 pixels above the favourite's feet.
            foreach (var (m, off, frac) in placed) m.Position = new Vector2(x + off, _s.Wide ? _stage.Size.Y * frac : foot - (frac < 0.7f ? 18 : 0));
            PlaceBubble(_stage);
        };
        _stage.Resized += _placeCast;
        if (_starSpecies != null)
        {
            // The name plate opens the pick; his type chips sit beside it.
            var tag = MenuStyle.HBox(8);
            _plate = Track(new StagePlate());
            var plate = MenuStyle.HBox(8);
            _plate.AddChild(plate);
            plate.AddChild(MenuStyle.Title(GameText.Name(_starSpecies), 26));
            plate.AddChild(MenuStyle.IconRect("swap", MenuStyle.Accent, 20));
            _plate.Chosen += Menu.OpenHomePick;
            tag.AddChild(_plate);
            foreach (var type in _starSpecies.Types)
            {
                var clr = MenuStyle.TypeColor(type);
                tag.AddChild(MenuStyle.Chip(GameText.TypeName(type), clr, CareerTheme.InkOn(clr), 12, null));
            }
            _stage.AddChild(tag);
            _tag = tag;
            // A left click on the favourite opens the pick too.
            _starHit = new Control { MouseFilter = Control.MouseFilterEnum.Stop, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
            _starHit.GuiInput += e =>
            {
                if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
                _starHit.AcceptEvent();
                MenuSound.Play("select");
                Menu.OpenHomePick();
            };
            _stage.AddChild(_starHit);
        }
        _say = new SpeechBubble { TailX = 0.22f };
        _stage.AddChild(_say);
        Lines();
        // Start the lines at a different place each visit.
        _line = (int)(Time.GetTicksMsec() / 1000 % (ulong)Math.Max(1, _lines.Count));
    }

    private void PlaceBubble(Control stage)
    {
        if (_star == null) { _say.Visible = false; return; }
        var head = _star.Position;
        var h = _star.Height;
        // The bubble's bottom sits 34 pixels above the top of the head, with head.Y as the feet
        // and Height as the body height.
        var up = head.Y - h - _say.Size.Y - 34;
        // Above the head; on a narrow screen kept inside the stage, and hidden when it would go off the top.
        if (_s.Wide)
        {
            _say.Position = new Vector2(head.X - _say.Size.X * 0.22f, Math.Max(0, up));
        }
        else
        {
            var x = Math.Clamp(head.X - _say.Size.X * 0.22f, 0, Math.Max(0, stage.Size.X - _say.Size.X));
            _say.Position = new Vector2(x, Math.Max(0, up));
            // The tail stays on the favourite whichever way the bubble ends up shifted.
            _say.TailX = Math.Clamp((head.X - x) / Math.Max(1, _say.Size.X), 0.1f, 0.9f);
            // Only the narrow layout hides an off-top bubble, by its alpha so its size still
            // updates; wide, the position is clamped to 0 and it stays shown.
            _say.Modulate = new Color(1, 1, 1, up >= 0 ? 1 : 0);
        }
        // The favourite's click area covers his body.
        if (_starHit != null) { _starHit.Position = new Vector2(head.X - h * 0.6f, head.Y - h); _starHit.Size = new Vector2(h * 1.2f, h); }
        // The tag sits centred under his feet, kept clear of the pill on a wide screen.
        if (_tag != null)
        {
            _tag.ResetSize();
            var x = head.X - _tag.Size.X / 2;
            // Wide only: the tag's right edge stays 14 pixels left of the pill column.
            if (_s.Wide) x = Math.Min(x, stage.Size.X - GoWidth - 14 - _tag.Size.X);
            _tag.Position = new Vector2(Math.Max(0, x), head.Y + 14);
        }
    }

    // What the favourite says, from what's true right now: about his own career when it is his, else about the current one.
    private void Lines()
    {
        _lines.Clear();
        if (_starSpecies == null) return;
        var star = GameText.Name(_starSpecies);
        var career = Menu.Career;
        var together = career != null && career.Racer == _starSpecies;
        if (career is { Over: false } && together)
        {
            var goal = career.Goal;
            if (goal is { } next && next.Turn == career.Turn) _lines.Add((star, GameText.Format("menu.home.say-race-day", new KeywordArgs().Set("goal", CareerShown.Shown(next)))));
            else if (goal is { } later) _lines.Add((star, GameText.Format("menu.home.say-goal-in", later.Turn - career.Turn, new KeywordArgs().Set("goal", CareerShown.Shown(later)))));
            // Integer form of energy below 30 percent of the maximum: with a maximum of 100, 29
            // energy gives 290 < 300 and he is tired.
            if (career.Energy * 10 < career.EnergyMax * 3) _lines.Add((star, GameText.Get("menu.home.say-tired")));
            else if (career.Mood >= Mood.Good) _lines.Add((star, GameText.Get("menu.home.say-great")));
            _lines.Add((star, GameText.Format("menu.home.say-turn", new KeywordArgs().Set("turn", career.Turn.ToString()).Set("turns", career.Turns.ToString()))));
        }
        else if (career is { Over: true } && together) _lines.Add((star, GameText.Get("menu.home.say-over")));
        else if (career is { Over: false }) { _lines.Add((star, GameText.Format("menu.home.say-waiting", new KeywordArgs().Set("racer", GameText.Name(career.Racer))))); _lines.Add((star, GameText.Get("menu.home.say-cheer"))); }
        else { _lines.Add((star, GameText.Get("menu.home.say-hi"))); _lines.Add((star, GameText.Get("menu.home.say-twelve"))); }
    }

    // Each time the page is shown: a line at once, and the tray brought up to date.
    public override void OnShow()
    {
        _sayClock = 0;
        Say();
        ShowTray();
    }

    private void Say()
    {
        if (_lines.Count == 0 || _star == null) { _say.Visible = false; return; }
        _say.Visible = true;
        var (who, line) = _lines[_line % _lines.Count];
        _say.Say(who, line);
        // The index wraps after each line, so the lines cycle in order from the random start.
        _line = (_line + 1) % _lines.Count;
    }

    // The go pill pressed: he cheers.
    private void Cheer()
    {
        if (_star == null || _starSpecies == null) return;
        _star.Play(0, "Pose", "Hop", "Charge", "Idle");
        MenuSound.Cry(_starSpecies);
    }

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree()) return;
        _sayClock += delta;
        // A new line every 9 seconds while the page is visible; OnShow resets the clock so the
        // first line comes at once.
        if (_sayClock > 9) { _sayClock = 0; Say(); }
        // The bubble takes its own size each time it speaks, so its place follows it.
        if (_star != null && _say.Visible) PlaceBubble(_stage);
        TickTray();
    }

    private sealed record TrayItem(string Key, Func<Control> Picture, string Title, string Line, Func<Control> End, Action Chosen, Func<string> Live = null);
}
