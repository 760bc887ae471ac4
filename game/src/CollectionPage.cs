using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design.Skins;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The collection page: every Racer met in career, shown by view and filter, with the hall, dex, looks, home and bag cards beside it. Before there is a collection, the career so far fills the roster.</summary>
public partial class CollectionPage : MenuPage
{
    private const float SmallHeight = 124f;
    private const int SmallCount = 5;

    // Tile views: everyone met, the racers by distance, or the partners by trained stat.
    public static readonly string[] Views = ["all", "racers", "partners"];

    // Filters per view (first key clears it).
    private static readonly string[] Distances = ["all", "sprint", "mile", "medium", "long"];
    private static readonly string[] Stats = ["all", "speed", "stamina", "power", "guts", "focus"];

    // Each tile's card, Racer and home mark, for the refresh in Marks.
    private readonly List<(MenuCard Card, Species Species, Control Mark)> _tiles = [];

    // Skins owned but not yet seen — shown as dots on the tiles.
    private HashSet<string> _unseen = [];

    // The save's collection; null on a fresh save.
    private CareerCollection? _collection;
    private SheetScale _s;

    public override void Build()
    {
        _s = Menu.PageScale;
        var c = _collection = CareerFiles.ReadCollection();

        // On wide screens, a tag with the number of Racers met.
        if (_s.Wide)
        {
            var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
            tag.AddThemeStyleboxOverride("panel", MenuStyle.Card(0.97f, 24, 16, true));
            Place(tag, 0f, 4f, 452f, 84f);
            AddChild(tag);
            var bar = MenuStyle.HBox(12);
            tag.AddChild(bar);
            string tagText = GameText.Get("collection.tag");
            var n = MenuStyle.Title(tagText, MenuStyle.FitSize(tagText.ToUpperInvariant(), MenuStyle.Display, 322f, 28, 18));
            n.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            n.VerticalAlignment = VerticalAlignment.Center;
            bar.AddChild(n);
            // On a fresh save the tag shows 0. Otherwise it counts the distinct species the
            // collection shows.
            bar.AddChild(MenuStyle.Number(c == null ? "0" : Kinds(c, Menu.Pack).ToString(CultureInfo.InvariantCulture), 40, MenuStyle.AccentText));
        }

        var roster = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        if (_s.Wide)
        {
            roster.AddThemeStyleboxOverride("panel", MenuStyle.Card(0.97f, 24, 18, true));
            PlaceRight(roster, 756f, 4f, 4f);
            if (Menu.Rail)
            {
                roster.AnchorLeft = 0f; // the rail: a fixed left edge
                roster.OffsetLeft = 468f;
            }
        }
        else
        {
            roster.AddThemeStyleboxOverride("panel", MenuStyle.Card(0.97f, 12, 12, true));
            roster.SetAnchorsPreset(LayoutPreset.FullRect);
            roster.OffsetTop = 134f; // under the ribbon
        }

        AddChild(roster);
        var panelBox = MenuStyle.VBox(10);
        roster.AddChild(panelBox);

        var head = MenuStyle.HBox(12);
        panelBox.AddChild(head);
        var heading = MenuStyle.VBox(0);
        heading.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(heading);
        if (_s.Wide)
            heading.AddChild(MenuStyle.Caps(GameText.Get(c == null ? "collection.met" : "collection.tag"), _s.T(13), MenuStyle.AccentText));
        heading.AddChild(MenuStyle.Title(GameText.Get(c == null ? "collection.team" : "collection.title"), _s.Wide ? 30 : 22));

        // Two levels — by view, then by what that view is about — so the row that names the Racers is never one chip among a dozen.
        var view = c == null ? "all" : Profile.CollectionView;
        var filters = view switch
        {
            "racers" => Distances,
            "partners" => Stats,
            _ => null,
        };
        // A filter saved under another view is not one of this view's keys, so it falls back to
        // "all" rather than filtering by a key the row doesn't show.
        var filter = filters?.Contains(Profile.CollectionFilter) == true ? Profile.CollectionFilter : "all";

        if (c != null)
        {
            var views = ChipRow(
                Views, view,
                k => GameText.Get($"collection.view.{k}"),
                null,
                k =>
                {
                    // Picking the view already shown does nothing, which avoids rebuilding the
                    // page for no change.
                    if (k == Profile.CollectionView) return;
                    Profile.CollectionView = k;
                    // The two views use different filter keys, so changing view always clears the
                    // filter; otherwise the previous view's key would be carried across.
                    Profile.CollectionFilter = "all";
                    Menu.RefreshHome();
                });
            views.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            (_s.Wide ? (Control)head : panelBox).AddChild(views);
        }

        if (filters != null)
        {
            var row = ChipRow(
                filters, filter,
                k => k == "all" ? GameText.Get("collection.filter.all")
                    : view == "racers" ? GameText.Get($"race.distance.{k}")
                    : MenuStyle.StatName(Array.IndexOf(Stats, k) - 1),
                view == "partners" ? k => k == "all" ? null : MenuStyle.StatColor(Array.IndexOf(Stats, k) - 1) : null,
                k =>
                {
                    if (k == Profile.CollectionFilter) return;
                    Profile.CollectionFilter = k;
                    Menu.RefreshHome();
                });
            panelBox.AddChild(row);
            // The album chip only appears under the partners view, and only when there is a
            // collection to open it with.
            if (view == "partners" && c != null) AlbumChip(row);
        }

        // The rows: one per Racer in the collection, with its best stars and bond and every nature it raced with.
        var owned = new List<Owned>();
        if (c != null)
        {
            // There is one tile per species. It counts as shiny or rare if any of its entries was,
            // takes the highest stars and bond, and lists every nature used, each once.
            foreach (var g in c.Shown(Menu.Pack).GroupBy(e => e.Species))
            {
                var species = Menu.Pack.Species.FirstOrDefault(s => s.Key == g.Key);
                // Entries whose species the pack no longer has are skipped.
                if (species == null) continue;
                owned.Add(new Owned(species, g.Any(e => e.Shiny), g.Max(e => e.Stars),
                    g.SelectMany(e => e.NatureList).Distinct().ToArray(), g.Max(e => e.BondLevel), g.Any(e => e.RareShiny)));
            }
        }
        else
        {
            // Without a collection: the career's racer, its partners and the home favourite.
            var seen = new List<(Species Species, bool Shiny)>();
            var career = Menu.Career;
            if (career != null)
            {
                seen.Add((career.Racer, career.Shiny));
                seen.AddRange(career.Partners.Select(p => (p.Pack, false)));
            }

            var fav = Menu.FavouriteSpecies();
            // The home favourite goes first, but only when it isn't already the career racer or
            // one of its partners.
            if (fav != null && seen.All(t => t.Species != fav))
                seen.Insert(0, (fav, false));

            // DistinctBy keeps the first entry for each species, so the favourite stays first and
            // the career racer keeps its shiny flag ahead of a partner of the same species.
            // Species missing from the pack are dropped.
            owned = seen.Where(t => Menu.Pack.Species.Any(s => s.Key == t.Species.Key))
                .DistinctBy(t => t.Species)
                .Select(t => new Owned(t.Species, t.Shiny, 0, [], 0))
                .ToList();
        }

        if (view == "racers")
        {
            // A distance keeps the Racers built for it; most stars first, then most natures.
            var d = Array.IndexOf(Distances, filter) - 1;
            owned = [.. owned.Where(o => d < 0 || RacesBest(o.Species, (DistanceClass)d)).OrderByDescending(o => o.Stars).ThenByDescending(o => o.Natures.Count)];
        }
        else if (view == "partners")
        {
            // A stat keeps the partners that train it; strongest bonds first.
            var stat = Array.IndexOf(Stats, filter) - 1;
            owned = [.. owned.Where(o => stat < 0 || (int)CareerSetup.PartnerStat(Menu.Content, o.Species) == stat).OrderByDescending(o => o.Bond).ThenByDescending(o => o.Stars)];
        }

        LastCard = Cards.Count;
        _unseen = [.. SkinWardrobe.Unseen(Menu.Pack).Select(p => p.Skin.Key)];
        var grid = new GridContainer
        {
            // Enough tiles to fill the page — the rail leaves room for one fewer across than the open layout.
            Columns = _s.Wide ? Menu.Rail ? 4 : 5 : 3,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 12);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        panelBox.AddChild(scroll);
        var pad = MenuStyle.Pad(4, 4, 4, 4);
        pad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(pad);
        pad.AddChild(grid);

        foreach (var o in owned)
        {
            var tile = Track(Tile(o, view));
            grid.AddChild(tile);
            // Choosing a tile opens its Racer; a focused tile scrolls into view once the layout has settled.
            var species = o.Species;
            tile.Chosen += () => Menu.OpenRacer(species.Key);
            // The scroll is deferred until the tile's layout has settled, so the tile is brought
            // into view at its final position.
            tile.Focused += () => Callable.From(() => scroll.EnsureControlVisible(tile)).CallDeferred();
        }

        if (c == null)
            panelBox.AddChild(MenuStyle.Para(GameText.Get("collection.start")));
        else if (owned.Count == 0)
            panelBox.AddChild(MenuStyle.Para(GameText.Get("collection.filter.none")));

        Marks();

        // The side cards: the hall, the dex, the looks, the home pick and the bag.
        var iz = _s.Wide ? 56 : 44;
        Small(
            0,
            Well(MenuStyle.IconRect("trophy", MenuStyle.Accent, iz / 2), iz),
            GameText.Get("menu.collection.hall"),
            (c?.Hall.Count ?? 0).ToString(),
            () => OpenHall(),
            c == null);

        var dex = CareerFiles.ReadDex(Menu.Pack, Menu.Content, c);
        Small(
            1,
            Well(new DexBadgeMark(iz * 9 / 14, dex.Title == null), iz),
            GameText.Get("menu.collection.dex"),
            $"{dex.Won}/{dex.Total}",
            () => Menu.OpenDex());

        var (looks, spaces) = SkinWardrobeSheet.LookCount(Menu.Pack, SkinWardrobeSheet.Owned(Menu.Pack));
        var mine = Menu.FavouriteSpecies();
        Small(
            2,
            Well(MenuStyle.IconRect("star", MenuStyle.Accent, iz / 2), iz),
            GameText.Get("menu.collection.skins"),
            $"{looks}/{spaces}",
            () => Menu.OpenSkins()).TooltipText = GameText.Get("skins.card.line");

        Small(
            3,
            Well(MenuStyle.Portrait(mine, iz - 4), iz),
            GameText.Get("menu.collection.home"),
            mine == null ? "" : GameText.Name(mine),
            Menu.OpenHomePick,
            small: true);

        // Without a collection the bag counts as empty, so its count reads 0.
        var items = c != null ? BagFits.Kept(Menu.Content, c, null) : Array.Empty<KeptItem>();
        var count = items.Sum(k => k.Count).ToString(CultureInfo.InvariantCulture);
        if (_s.Wide) BagBar(items, count, dim: c == null);
        else Small(
            4,
            Well(new CampBagIcon { CustomMinimumSize = new Vector2(iz * 0.6f, iz * 0.6f) }, iz),
            GameText.Get("menu.collection.bag"), count, () => OpenBag(), c == null);
    }

    // The bag's count across the bottom of the side column.
    private void BagBar(IReadOnlyList<KeptItem> kept, string count, bool dim)
    {
        var frame = Track(new MenuCard { Dim = dim, Stripe = false, Cursor = false, PadX = 14, PadY = 8 });
        Place(frame, 0f, 448f, 452f, 72f);
        AddChild(frame);
        var row = MenuStyle.HBox(12);

        frame.AddChild(row);
        row.AddChild(Well(new CampBagIcon { CustomMinimumSize = new Vector2(32, 32) }, 52f));
        var label = MenuStyle.Title(GameText.Get("menu.collection.bag"), _s.T(16));
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        label.VerticalAlignment = VerticalAlignment.Center;

        label.ClipText = true;
        label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        row.AddChild(label);
        var marks = MenuStyle.HBox(2);
        marks.SizeFlagsVertical = SizeFlags.ShrinkCenter;

        // One mark per thing kept, a single mark for tms, five at most.
        CareerFindLook.KnowTms(Menu.Content, Menu.Pack);
        // Every tm shares the single key "tm", so all the tms together make one mark. Only the
        // first five distinct kinds get a mark, while the number beside them still counts
        // everything kept.
        foreach (var k in kept.DistinctBy(k => k.Kind == "tm" ? "tm" : k.Key).Take(5))
        {
            Control mark = k.Kind == "ball"
                ? new CareerBallIcon { Ball = CareerWildLook.BallKey(k.Key) }
                : new CareerItemIcon { Item = k.Key, Kind = k.Kind };
            mark.CustomMinimumSize = new Vector2(26, 26);
            marks.AddChild(mark);
        }

        row.AddChild(marks);
        var amount = MenuStyle.Number(count, 24, MenuStyle.Ink);
        amount.VerticalAlignment = VerticalAlignment.Center;
        amount.CustomMinimumSize = new Vector2(36, 0);
        amount.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(amount);
        if (dim) row.Modulate = new Color(1, 1, 1, 0.6f);
        frame.TooltipText = GameText.Get("bag.trainer.sub");
        // When there is no collection the bar is dimmed and choosing it does nothing.
        frame.Chosen += () => { if (!dim) OpenBag(); };
    }

    // Opens the trainer's bag over the page.
    public void OpenBag()
    {
        // The bag needs the save's collection, so on a fresh save nothing opens.
        if (_collection == null) return;
        Menu.OpenModal(new CareerTrainerBag { Pack = Menu.Pack, Content = Menu.Content, Collection = _collection });
    }

    private MenuCard Small(int col, Control picture, string title, string number, Action chosen, bool dim = false, bool small = false)
    {
        var f = Track(new MenuCard { Dim = dim, Stripe = false, Cursor = false, PadX = _s.Wide ? 8 : 4, PadY = _s.Wide ? 12 : 8 });
        if (_s.Wide)
            Place(f, col % 2 * (221 + 10), 104 + col / 2 * (160 + 12), 221f, 160f);
        else
        {
            // The narrow layout puts the five cards in one row across the canvas, less 56 for the
            // margins, with 8 between cards. On a 720-wide canvas each card is (720 - 56) / 5 =
            // 132.8 wide.
            float w = (_s.Canvas.X - 24 - 28 - 4) / SmallCount;
            Place(f, col * (w + 8), 0f, w, CollectionPage.SmallHeight);
        }

        AddChild(f);
        var box = MenuStyle.VBox(_s.Wide ? 6 : 2);
        box.Alignment = BoxContainer.AlignmentMode.Center;
        f.AddChild(box);

        // A symbol, or a racer's portrait.
        picture.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        box.AddChild(picture);

        var word = MenuStyle.Title(title, _s.T(_s.Wide ? 16 : 12));
        word.HorizontalAlignment = HorizontalAlignment.Center;
        word.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        word.MaxLinesVisible = 2;
        word.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        box.AddChild(word);
        var amount = MenuStyle.Number(number, small ? _s.T(_s.Wide ? 16 : 12) : _s.Wide ? 24 : 18, MenuStyle.Ink);
        amount.HorizontalAlignment = HorizontalAlignment.Center;
        amount.ClipText = true;
        amount.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        box.AddChild(amount);
        if (dim) box.Modulate = new Color(1, 1, 1, 0.6f);
        // A dimmed card still takes focus, but choosing it runs nothing.
        f.Chosen += () => { if (!dim) chosen(); };
        return f;
    }

    /// <summary>The collection's hall of records; an entry still on the team shows its distance and can be sent back to the team. Given a page, the hall opens at it.</summary>
    public void OpenHall(int? page = null)
    {
        // The hall needs the save's collection, so on a fresh save it doesn't open.
        if (_collection == null) return;
        var race = Menu.RaceTab;
        var now = race?.TeamNow;

        // The team's racers as they stand now.
        var racers = race?.TeamRacersChecked;

        // The distance an entry holds on the team; null where it isn't on it.
        string? TeamPlace(HallEntry h)
        {
            // An entry is on the team only if both its seed and its species match a team slot.
            var held = now?.Team.FirstOrDefault(s => s.Seed == h.Seed && s.Species == h.Species);
            return held == null ? null : GameText.Get($"race.distance.{held.Distance}");
        }

        Action? TeamSend(HallEntry h)
        {
            // With no race tab or no current trials there is no team to send to, so the hall is
            // given no send action.
            if (race == null || now == null) return null;
            var r = racers?.FirstOrDefault(r => r.Seed == h.Seed && r.Species == h.Species);
            // A hall entry that isn't among the team's racers, matched by both seed and species,
            // gets no send action.
            if (r == null) return null;
            return () => race.OpenTeam(TeamSlotFor(h, now), r.Seed);
        }

        var hall = new CareerHallScreen
        {
            Pack = Menu.Pack,
            Content = Menu.Content,
            Collection = _collection,
            TeamPlace = TeamPlace,
            SendToTeam = TeamSend,
        };

        Menu.OpenModal(hall);
        // Opened at a page, the hall goes to that page once it's in the tree.
        if (page is { } at) Callable.From(() => { if (hall.IsInsideTree()) hall.OpenPage(at); }).CallDeferred();
    }

    // The team slot for a hall entry: the distance it holds on the team, else the distance its grades suit best.
    private int TeamSlotFor(HallEntry h, TeamTrialsNow now)
    {
        var held = now.Team.FirstOrDefault(s => s.Seed == h.Seed && s.Species == h.Species);
        if (held != null)
            return Math.Max(0, Array.FindIndex(TeamRacers.Distances, d => TeamRacers.Key(d) == held.Distance));

        var species = Menu.Pack.FindSpecies(h.Species);
        // An entry whose species the pack doesn't know goes to slot 0.
        if (species == null) return 0;
        var grades = Menu.Pack.Aptitudes.TryGetValue(species.Key, out var apt) ? apt.Distances : species.Distance;
        int best = 0;
        for (int i = 1; i < TeamRacers.Distances.Length; i++)
            if (grades.For(TeamRacers.Distances[i]) < grades.For(TeamRacers.Distances[best])) best = i;

        return best;
    }

    // A chip at the end of the filter row that opens the album.
    private void AlbumChip(Container row)
    {
        // On wide screens a filler pushes the album chip to the far end of the row.
        if (_s.Wide) row.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        var chip = Track(new FreeChip
        {
            Stripe = false,
            Cursor = false,
            PadX = 12,
            PadY = 4,
            Fill = 3,
            CustomMinimumSize = new Vector2(0, _s.H(34)),
        });
        var inside = MenuStyle.HBox(6);
        inside.Alignment = BoxContainer.AlignmentMode.Center;
        chip.AddChild(inside);
        var glyph = MenuStyle.IconRect("book", MenuStyle.Accent, _s.Phone ? 22 : 18);
        glyph.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        inside.AddChild(glyph);
        // On phones the chip shows only its icon, so the name moves into the tooltip.
        if (_s.Phone)
            chip.TooltipText = GameText.Get("collection.album"); // the label's no longer in the row
        else
            inside.AddChild(MenuStyle.Caps(GameText.Get("collection.album"), _s.T(12), MenuStyle.Ink));
        chip.Chosen += () => OpenAlbum();
        row.AddChild(chip);
    }

    /// <summary>The bond album over the page; <paramref name="start"/> and <paramref name="flip"/> are handed to the album as where to open.</summary>
    public void OpenAlbum(string? start = null, bool flip = false)
    {
        // The album needs the save's collection, so on a fresh save it doesn't open.
        if (_collection == null) return;
        Menu.OpenModal(new CareerBondAlbum { Pack = Menu.Pack, Content = Menu.Content, Collection = _collection, Start = start, FlipStart = flip });
    }

    // How many distinct Racers the collection shows.
    public static int Kinds(CareerCollection c, ContentPack pack)
        => c.Shown(pack).Select(e => e.Species).Distinct().Count();

    // Whether the species is built for a distance: a top grade, or its best among the four.
    private bool RacesBest(Species s, DistanceClass d)
    {
        var g = Menu.Pack.Aptitudes.TryGetValue(s.Key, out var apt) ? apt.Distances : s.Distance;
        var all = new[] { g.Sprint, g.Mile, g.Medium, g.Long };
        var grade = g.For(d);
        // A lower grade value is a better grade, so values 0 and 1 always count; any other grade
        // counts only when no distance beats it. Ties for best all count.
        return (int)grade <= 1 || grade == all.Min();
    }

    // One row of filter chips, the picked one lit; on a narrow screen the row wraps.
    private Container ChipRow(string[] keys, string picked, Func<string, string> name, Func<string, Color?>? tint, Action<string> chosen)
    {
        // A wide row stays on one line, while a narrow one flows onto further lines.
        Container row = _s.Wide ? MenuStyle.HBox(6) : new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        // The same gap across and, where the row wraps, down.
        row.AddThemeConstantOverride("h_separation", 6);
        row.AddThemeConstantOverride("v_separation", 6);
        foreach (var key in keys)
        {
            var c = Track(new FreeChip { Stripe = false, Cursor = false, PadX = 12, PadY = 4, Fill = 3, CustomMinimumSize = new Vector2(0, _s.H(34)), On = key == picked });
            var face = MenuStyle.HBox(6);
            face.Alignment = BoxContainer.AlignmentMode.Center;
            c.AddChild(face);
            if (tint?.Invoke(key) is { } swatch)
                face.AddChild(new ColorRect { Color = swatch, CustomMinimumSize = new Vector2(4, 14), MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter });

            face.AddChild(MenuStyle.Caps(name(key), _s.T(12), key == picked ? MenuStyle.OnAccent : MenuStyle.Ink));
            var k = key;
            c.Chosen += () => chosen(k);
            row.AddChild(c);
        }

        return row;
    }

    private MenuCard Tile(Owned o, string view)
    {
        Species s = o.Species;
        var tile = new MenuCard { Stripe = false, PadX = 6, PadY = 6, Cursor = false, CustomMinimumSize = new Vector2(_s.Wide ? 126 : 0, 168) };
        // On narrow screens and with the rail, tiles stretch to share the grid's width. In the
        // open wide layout they keep their 126 minimum.
        if (!_s.Wide || Menu.Rail) tile.SizeFlagsHorizontal = SizeFlags.ExpandFill; // the rail's grid fills the column it has
        var inside = MenuStyle.VBox(2);
        tile.AddChild(inside);
        var picture = new Control { MouseFilter = MouseFilterEnum.Ignore, ClipContents = true, CustomMinimumSize = new Vector2(0, 92) };
        inside.AddChild(picture);

        // The habitat of the Racer's training facility behind its walk; not every facility has one.
        var facility = Menu.Content.Rules.Facilities[Menu.Content.Specialty(s)];
        var habitat = CompanionCardArt.Habitat(facility.Key);
        if (habitat != null && CompanionCardArt.Scene(habitat, CompanionCardArt.Moment(s)) is { } backdrop)
        {
            // A habitat without a dry spot is framed around its plain spot.
            var dry = habitat.DrySpot ?? habitat.Spot;

            // A region of the habitat around its dry spot rather than the whole panorama.
            const int window = 57, height = 46, delay = 31;
            // The region is 57 wide and centred on the dry spot, then pushed back inside the
            // picture at either edge. With a dry spot at x = 10, the left edge comes out at 10 -
            // 28 = -18 and is clamped to 0.
            int ox = Math.Clamp(dry[0] - window / 2, 0, backdrop.GetWidth() - window);
            // The region's top sits 31 above the dry spot, so the spot falls below the middle of
            // the 46-high region. The clamp keeps the region inside the picture.
            int oy = Math.Clamp(dry[1] - delay, 0, backdrop.GetHeight() - height);
            var scene = new TextureRect
            {
                Texture = new AtlasTexture { Atlas = backdrop, Region = new Rect2(ox, oy, window, height) },
                MouseFilter = MouseFilterEnum.Ignore,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            };
            scene.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            picture.AddChild(scene);
        }

        // The racer walking in the look it wears.
        var walk = new SkinRacePreview { Zoom = 2, Row = 1, ProcessMode = ProcessModeEnum.Disabled };
        walk.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); // fills the picture (legs at its foot)
        picture.AddChild(walk);
        var (wear, shiny) = SkinWardrobe.WearFor(Menu.Pack, s, o.Shiny, o.Rare);
        walk.Show(s, wear is { } w ? SkinWardrobe.Look(s, w, shiny) : null, shiny);

        // The walk plays only while the card has focus.
        tile.FocusEntered += () => walk.ProcessMode = ProcessModeEnum.Inherit;
        tile.FocusExited += () => walk.ProcessMode = ProcessModeEnum.Disabled;
        var mark = MenuStyle.Chip("♥", MenuStyle.Accent, MenuStyle.OnAccent);
        mark.Position = new Vector2(4, 4);
        mark.TooltipText = GameText.Get("collection.home-mark");
        picture.AddChild(mark);

        // A dot while a look owned for this Racer is still unseen.
        var looks = SkinWardrobe.Looks(Menu.Pack, s);
        // Stock and shaded looks never raise the dot. Only other looks that are owned and still in
        // the unseen set do.
        if (looks.Any(l => l.Kind is not (LookKind.Normal or LookKind.Shiny) && l.Owned && _unseen.Contains(l.Key)))
        {
            var dot = new Control
            {
                MouseFilter = MouseFilterEnum.Ignore,
                TooltipText = GameText.Get("looks.new"),
            };

            dot.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
            (dot.OffsetLeft, dot.OffsetTop, dot.OffsetRight, dot.OffsetBottom) = (-18, 4, -4, 18);
            dot.Draw += () =>
            {
                dot.DrawCircle(new Vector2(7, 7), 7, Colors.White);
                dot.DrawCircle(new Vector2(7, 7), 5, MenuStyle.Accent);
            };
            picture.AddChild(dot);
        }

        // One line, shrunk like the cards do, so a long-named Racer sits a size below the short ones rather than sprawling over the tile's art.
        var name = MenuStyle.FitWidth(MenuStyle.Title(GameText.Name(s), _s.T(15)), Math.Max(11, _s.TextFloor));
        name.HorizontalAlignment = HorizontalAlignment.Center;
        inside.AddChild(name);

        // A racer made a legend keeps the stars it won with — on every row, whatever else the tile is about.
        if (o.Stars > 0)
        {
            var stars = CareerTraitsLook.Stars(o.Stars, 0, 13);
            stars.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            inside.AddChild(stars);
        }

        // The looks it has, under every view.
        inside.AddChild(new LookPips(looks, 9));

        // One line per view: the natures for racers, the trained stat and bond for partners, else the bond.
        var stat = (int)facility.Stat;
        // A tile with no stars gets no line under any view.
        var bits = o.Stars == 0 ? null : view switch
        {
            "racers" => GameText.Format(o.Natures.Count == 1 ? "collection.natures-one" : "collection.natures", new KeywordArgs().Set("n", $"{o.Natures.Count}")),
            "partners" => GameText.Format("collection.trains", new KeywordArgs().Set("stat", MenuStyle.StatName(stat)).Set("bond", $"{o.Bond}")),
            _ => GameText.Format("collection.bond", new KeywordArgs().Set("bond", $"{o.Bond}")),
        };
        if (bits != null)
        {
            var line = MenuStyle.HBox(5);
            line.Alignment = BoxContainer.AlignmentMode.Center;
            if (view == "partners")
                line.AddChild(new ColorRect { Color = MenuStyle.StatColor(stat), CustomMinimumSize = new Vector2(4, 12), MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter });
            line.AddChild(MenuStyle.Caps(bits, _s.T(11), MenuStyle.Light));
            inside.AddChild(line);
        }

        // An owned Racer's tile spells out its natures, stat and bond.
        if (o.Stars > 0) tile.TooltipText = GameText.Format("collection.tip", new KeywordArgs()
            .Set("name", GameText.Name(s))
            .Set("natures", o.Natures.Count == 0 ? GameText.Get("collection.tip-no-nature") : string.Join(", ", o.Natures.Select(NatureName)))
            .Set("stat", CourseInfo.Pretty(MenuStyle.StatName(stat).ToLowerInvariant()))
            .Set("bond", $"{o.Bond}"));
        _tiles.Add((tile, s, mark));
        return tile;
    }

    // A nature's localised name; a key that is no nature shows capitalised.
    private static string NatureName(string key)
        => key.Length > 0 && Natures.IsNature(key) ? GameText.NatureName(key) : key.Length > 0 ? char.ToUpperInvariant(key[0]) + key[1..] : key;

    /// <summary>
    /// Only the tiles for the home favourite show the heart, and every other tile's heart is
    /// hidden. This runs after the tiles are built.
    /// </summary>
    private void Marks()
    {
        var mine = Menu.FavouriteSpecies();
        foreach (var (_, species, mark) in _tiles)
            mark.Visible = species == mine;
    }

    // A Racer on the page: whether it was shiny or rare, its best stars and bond, and every nature it raced with.
    private sealed record Owned(Species Species, bool Shiny, int Stars, IReadOnlyList<string> Natures, int Bond, bool Rare = false);
}
