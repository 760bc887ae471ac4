/*
 * Builds a full-screen modal that lists every look one species can wear, splits them into its own
 * looks and looks shared with other racers, and shows the picked look in a preview stage with
 * details beside or below it. _Ready lays out either a two-column wide sheet or a single scrolling
 * column, fills _swatches through Strip and Swatch, picks a look to open on and then calls Marks.
 * Show rebuilds the stage and detail area for one look, restyles every swatch, and adds either a
 * wear toggle or the steps to win the look. Marks refreshes the "on" badges and the home button
 * from the worn look and Profile.Favourite. Changed is raised whenever wearing, seen state or the
 * favourite racer changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The looks a racer can come out in, from the Collection or from the Career setup.
/// Picking one shows it on the track and what you have to do to win it.
/// </summary>
public partial class RacerLooksSheet : Control
{
    private readonly MenuScreen _menu;
    private readonly ContentPack _pack;
    private readonly Species _species;
    private SheetScale _s;
    /// <summary>
    /// One entry per swatch, holding the chip, its look, the hidden "on" badge and the short tag
    /// label, so Show and Marks can restyle them without rebuilding; only Swatch adds to it, in
    /// strip order, owned looks first.
    /// </summary>
    private readonly List<(FreeChip Swatch, RacerLook Look, Control Mark, Label Tag)> _swatches = [];
    private PanelContainer _stage;
    private VBoxContainer _detail;
    private FreeChip _home;
    private Label _homeLabel;
    /// <summary>
    /// The look currently in the detail area; Show compares against it to skip rebuilds, and the
    /// wear handler sets it to null to force one.
    /// </summary>
    private RacerLook _shown;
    /// <summary>
    /// Starts as an empty array so the field is never null before _Ready replaces it.
    /// </summary>
    private IReadOnlyList<RacerLook> _looks = Array.Empty<RacerLook>();

    /// <summary>The look to open on, if the player came here from a look they already have.</summary>
    public string OpenLook;

    /// <summary>
    /// Raised after a look is worn or taken off, after a look is marked seen, and after the home
    /// racer is set.
    /// </summary>
    public event Action Changed;

    /// <summary>
    /// Only stores references; all layout waits for _Ready, which reads OpenLook, so OpenLook must
    /// be set before the node enters the tree.
    /// </summary>
    public RacerLooksSheet(MenuScreen menu, Species species)
    {
        _menu = menu;
        _pack = menu.Pack;
        _species = species;
    }

    public override void _Ready()
    {
        AddToGroup("plays_upright");
        _s = SheetScale.For(this).InPoints();
        var wide = _s.Wide;
        _looks = SkinWardrobe.Looks(_pack, _species);

        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // The dim is lighter on a light skin; it stops mouse input so taps don't reach the menu
        // behind, and TapToClose later makes it close the sheet.
        var backdrop = new ColorRect
        {
            Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.3f : 0.5f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        backdrop.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);

        var frame = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Only the narrow layout is wrapped by MenuSheet.PointsLayer; the wide layout adds the
        // frame as it is.
        AddChild(wide ? frame : MenuSheet.PointsLayer(_s, frame));
        var safe = MenuSheet.KeepSafe(frame, this, _s);
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        var card = MenuStyle.Card(alpha: 1, padX: wide ? 22 : 14, padY: wide ? 18 : 14);
        panel.AddThemeStyleboxOverride("panel", card);
        frame.AddChild(panel);

        // The card's minimum size is subtracted so the panel, padding included, stays on the
        // canvas. For example, a narrow canvas 400 wide gives min(376, 560) = 376 less the card's
        // width, and a wide canvas 1600 wide with no safe inset is capped at 1080.
        var frame2 = card.GetMinimumSize();
        var inner = wide
            ? Math.Min(_s.Canvas.X - 40 - safe.X, 1080)
            : Math.Min(_s.Canvas.X - 24, 560) - frame2.X;
        var column = MenuStyle.VBox(wide ? 12 : 10);
        column.CustomMinimumSize = new Vector2(inner,
            wide ? 0 : Math.Min(_s.Canvas.Y - 24, 900) - frame2.Y);
        panel.AddChild(column);

        var head = MenuStyle.HBox(12);
        column.AddChild(head);
        var heads = MenuStyle.VBox(2);
        heads.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(heads);
        var title = MenuStyle.HBox(10);
        heads.AddChild(title);
        var who = MenuStyle.Title(GameText.Name(_species), _s.T(wide ? 30 : 28));
        if (!wide)
        {
            who.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        }

        title.AddChild(wide ? who : MenuStyle.FitWidth(who, 20));
        // A missing collection or no best entry for this racer gives 0 stars, so no stars are
        // added.
        var stars = CareerFiles.ReadCollection()?.Best(_species.Key)?.Stars ?? 0;
        if (stars > 0)
        {
            title.AddChild(CareerTraitsLook.Stars(stars, 0, wide ? 15 : 16));
        }

        var alsoKnown = SkinWardrobe.Line(_pack, _species.Key);
        // In the wide layout this line sits under the title. In the narrow layout it goes beneath
        // the whole head row, which keeps the close button on the title row.
        var line = Wrapped(GameText.Format("looks.for",
            new KeywordArgs().Set("names",
                GameText.List(alsoKnown.Select(GameText.Name).ToArray(), false))), 14, MenuStyle.Muted);
        if (wide)
        {
            heads.AddChild(line);
        }

        head.AddChild(MenuSheet.CloseButton(_s, _menu.CloseModal));
        if (!wide)
        {
            column.AddChild(line);
        }

        // ClipContents keeps the zoomed race preview inside the rounded stage.
        _stage = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(0, wide ? (_s.Phone ? 150 : 190) : 140),
            ClipContents = true,
        };
        var floor = new StyleBoxFlat { BgColor = MenuStyle.Navy, AntiAliasing = true };
        floor.SetCornerRadiusAll(MenuStyle.Radius);
        _stage.AddThemeStyleboxOverride("panel", floor);

        var lists = MenuStyle.VBox(12);
        lists.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _detail = MenuStyle.VBox(8);
        _detail.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // Wide puts the lists on the left at half the inner width and the stage, detail and home
        // button on the right at about 42%. Narrow stacks everything in a scroll that follows
        // focus, and keeps the home button below the scroll so it stays visible.
        if (wide)
        {
            var body = MenuStyle.HBox(22);
            body.CustomMinimumSize = new Vector2(0, Math.Min(480, _s.Canvas.Y - 150 - safe.Y));
            column.AddChild(body);
            lists.CustomMinimumSize = new Vector2(inner * 0.5f, 0);
            body.AddChild(lists);
            var detailCol = MenuStyle.VBox(12);
            detailCol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            detailCol.CustomMinimumSize = new Vector2(inner * 0.42f, 0);
            body.AddChild(detailCol);
            _stage.SizeFlagsVertical = SizeFlags.ExpandFill;
            detailCol.AddChild(_stage);
            detailCol.AddChild(_detail);
            detailCol.AddChild(_home = HomeButton());
        }
        else
        {
            var scroll = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                FollowFocus = true,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill,
            };
            column.AddChild(scroll);
            var shown = MenuStyle.Pad(2, 2, 4, 2);
            shown.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            scroll.AddChild(shown);
            var stack = MenuStyle.VBox(10);
            stack.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            shown.AddChild(stack);
            stack.AddChild(_stage);
            stack.AddChild(lists);
            stack.AddChild(_detail);
            column.AddChild(_home = HomeButton());
        }

        // Looks of kind Shared get their own strip, which is left out when there are none.
        var owned = _looks.Where(l => l.Kind != LookKind.Shared).ToArray();
        var shared = _looks.Where(l => l.Kind == LookKind.Shared).ToArray();
        lists.AddChild(Strip(GameText.Get("looks.its"), owned, MenuStyle.AccentText));
        if (shared.Length > 0)
        {
            lists.AddChild(Strip(GameText.Get("looks.everyone"), shared, MenuStyle.Light));
        }

        var worn = SkinWardrobe.Worn(_pack, _species);
        // Open on the look asked for, otherwise the one being worn, otherwise the first.
        var open = _swatches.FirstOrDefault(t => t.Look.Key == OpenLook);
        // FirstOrDefault on a tuple list returns a default tuple whose Swatch is null, which
        // stands for "not found".
        if (open.Swatch == null)
        {
            open = _swatches.FirstOrDefault(t => t.Look.Key == worn.Key);
        }

        if (open.Swatch == null)
        {
            open = _swatches.FirstOrDefault();
        }

        // With no looks at all, nothing is shown and the detail stays empty.
        if (open.Swatch != null)
        {
            Show(open.Look);
            // Show has already run, so when the deferred focus fires the Focused handler, the
            // repeat Show call returns early through the _shown check.
            open.Swatch.CallDeferred(Control.MethodName.GrabFocus);
        }

        // Marks writes to _home and _homeLabel, which both layout branches have created by now.
        Marks();
        MenuSheet.TapToClose(backdrop, _menu.CloseModal);
        MenuSheet.Open(panel, backdrop);
    }

    /// <summary>
    /// Builds a captioned grid of six columns with an owned-of-total count, for example 3 owned of
    /// 8 gives have 3 and need 8.
    /// </summary>
    private Control Strip(string title, IReadOnlyList<RacerLook> looks, Color ink)
    {
        var block = MenuStyle.VBox(8);
        var head = MenuStyle.HBox(8);
        block.AddChild(head);
        var have = MenuStyle.Caps(title, _s.T(13), ink);
        have.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(have);
        head.AddChild(MenuStyle.Body(
            GameText.Format("skins.progress", new KeywordArgs()
                .Set("have", looks.Count(l => l.Owned).ToString())
                .Set("need", looks.Count.ToString())),
            _s.T(13), MenuStyle.Muted));
        var grid = new GridContainer
        {
            Columns = 6,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        grid.AddThemeConstantOverride("h_separation", _s.Wide ? 8 : 6);
        grid.AddThemeConstantOverride("v_separation", _s.Wide ? 8 : 6);
        block.AddChild(grid);
        foreach (var look in looks)
        {
            grid.AddChild(Swatch(look));
        }

        return block;
    }

    /// <summary>
    /// Each tile shows the racer's portrait in this look. Focusing it or choosing it both call
    /// Show, so moving focus with keys or a pad also changes the preview.
    /// </summary>
    private FreeChip Swatch(RacerLook look)
    {
        var swatch = new FreeChip
        {
            Stripe = false,
            Cursor = false,
            PadX = 3,
            PadY = 5,
            Fill = 3,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = LookName(look),
        };
        var column = MenuStyle.VBox(2);
        swatch.AddChild(column);

        var size = _s.Wide ? 64 : 44;
        var stack = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(size, size),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        column.AddChild(stack);
        var face = MenuStyle.Portrait(_species, size, look.Shiny, look.Wear);
        if (!look.Owned)
        {
            // Dimmed rather than hidden: the player has to be able to see what is left to get.
            face.Modulate = new Color(1, 1, 1, 0.5f);
        }

        stack.AddChild(face);
        // The 16-point lock is placed at size - 18, for example (46, 46) on a 64-point tile, which
        // leaves a 2-point inset at the bottom right.
        if (!look.Owned)
        {
            var lock_ = MenuStyle.IconRect("lock", MenuStyle.Ink, 16);
            lock_.Position = new Vector2(size - 18, size - 18);
            stack.AddChild(lock_);
        }

        // Hidden here; Marks shows it only on the worn look.
        var mark = MenuStyle.Chip(GameText.Get("looks.on"), MenuStyle.Navy, Colors.White, 10);
        mark.Position = new Vector2(2, -4);
        mark.Visible = false;
        stack.AddChild(mark);
        // Drawn in the unpicked ink for now; Show recolors each tag when the picked look changes.
        var tag = MenuStyle.Text(Short(look).ToUpperInvariant(), MenuStyle.Semi, _s.T(11),
            Ink(look, false));
        tag.HorizontalAlignment = HorizontalAlignment.Center;
        tag.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        column.AddChild(MenuStyle.FitWidth(tag, 9));

        swatch.Focused += () => Show(look);
        swatch.Chosen += () => Show(look);
        _swatches.Add((swatch, look, mark, tag));
        return swatch;
    }

    /// <summary>
    /// The picked tag uses the on-accent color to read against the highlighted chip; otherwise
    /// Special looks use the accent color and all others use the light color.
    /// </summary>
    private static Color Ink(RacerLook look, bool picked) => picked ? MenuStyle.OnAccent
        : look.Kind == LookKind.Special ? MenuStyle.AccentText : MenuStyle.Light;

    /// <summary>
    /// Reads the worn look again each time, so the badges follow changes made through the wear
    /// button.
    /// </summary>
    private void Marks()
    {
        var wearing = SkinWardrobe.Worn(_pack, _species);
        foreach (var (_, look, mark, _) in _swatches)
        {
            mark.Visible = look.Key == wearing.Key;
        }

        // The button shows as on only while this species is the favourite, and its caption and
        // color switch to match.
        var home = Profile.Favourite == _species.Key;
        _home.On = home;
        _homeLabel.Text = GameText.Get(home ? "collection.home-mark" : "looks.home").ToUpperInvariant();
        _homeLabel.AddThemeColorOverride("font_color", home ? MenuStyle.OnAccent : MenuStyle.Ink);
    }

    /// <summary>
    /// Created with empty text because Marks sets the caption. Choosing it always makes this
    /// species the favourite; choosing it again does not clear it.
    /// </summary>
    private FreeChip HomeButton()
    {
        var button = Button(string.Empty, false);
        // Takes the first Label among the chip's children as the caption that Marks updates.
        _homeLabel = button.GetChildren().OfType<Label>().First();
        button.Chosen += () =>
        {
            Profile.Favourite = _species.Key;
            MenuSound.Cry(_species);
            Marks();
            Changed?.Invoke();
        };
        return button;
    }

    private void Show(RacerLook look)
    {
        // The child-count check lets a first call through even when _shown already holds this
        // look.
        if (_shown == look && _detail.GetChildCount() > 0)
        {
            return;
        }

        _shown = look;

        foreach (var (swatch, l, _, tag) in _swatches)
        {
            // Only the matching swatch is turned on and given the picked ink.
            swatch.On = l == look;
            tag.AddThemeColorOverride("font_color", Ink(l, l == look));
        }

        // Looking at an owned outfit marks it as seen.
        if (look.Owned && look.Skin != null
                       && SkinWardrobe.Unseen(_pack).Any(p => p.Skin.Key == look.Skin.Key))
        {
            // Changed is raised only when the look really was unseen, not on every visit.
            SkinWardrobe.See(look.Skin.Key);
            Changed?.Invoke();
        }

        // Both areas are cleared and then built again from scratch for this look.
        Clear(_stage);
        Clear(_detail);

        // Zoom 4 is used on wide non-phone screens and 3 otherwise; a look with no Wear passes
        // null to the preview.
        var preview = new SkinRacePreview
        {
            Zoom = _s.Wide && !_s.Phone ? 4 : 3,
            Row = 1,
        };
        _stage.AddChild(preview);
        preview.Show(_species, look.Wear != null ? SkinWardrobe.Look(_species, look.Wear, look.Shiny) : null,
            look.Shiny);

        var corner = MenuStyle.HBox(6);
        corner.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        var cover = MenuStyle.Pad(10, 10, 10, 10);
        cover.MouseFilter = MouseFilterEnum.Ignore;
        cover.AddChild(corner);
        _stage.AddChild(cover);
        // Shiny and RareShiny get a gold chip here; the same flag later keeps the start button
        // from being primary.
        var lucky = look.Kind is LookKind.Shiny or LookKind.RareShiny;
        corner.AddChild(lucky
            ? MenuStyle.Chip(Kind(look), new Color("f2b51e"), new Color("1f2a44"), 12)
            : MenuStyle.Tag(Kind(look)));
        // The expanding spacer pushes the preview chip to the far end of the corner row, away from
        // the kind tag.
        if (!look.Owned)
        {
            var gap = MenuStyle.Spacer();
            gap.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            corner.AddChild(gap);
            corner.AddChild(MenuStyle.Chip(GameText.Get("looks.preview"),
                new Color(0, 0, 0, 0.45f), Colors.White, 12));
        }

        var name = MenuStyle.Title(LookName(look), _s.T(26));
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _detail.AddChild(name);
        _detail.AddChild(Wrapped(Blurb(look), 15, MenuStyle.Light));

        var racer = GameText.Name(_species);

        // An owned look shows how it was earned only when the unlock text is non-empty and its
        // progress is counted, then shows a wear toggle and returns before the locked-look steps.
        if (look.Owned)
        {
            if (look.Skin != null)
            {
                var how = GameText.Unlock(look.Skin);
                if (how is { Length: > 0 } && look.Progress is { Counted: true })
                {
                    _detail.AddChild(Wrapped(
                        GameText.Format("looks.earned", new KeywordArgs().Set("how", how)), 13, MenuStyle.Muted));
                }
            }

            var wearing = SkinWardrobe.Worn(_pack, _species).Key == look.Key;
            var wear = Button(GameText.Get(wearing ? "looks.wearing" : "looks.wear"), !wearing);
            wear.Chosen += () =>
            {
                // When the look is already worn, choosing the button passes null and so takes it
                // off; the cry plays only when putting a look on.
                SkinWardrobe.Wear(_species.Key, wearing ? null : look.Key);
                if (!wearing)
                {
                    MenuSound.Cry(_species);
                }

                Changed?.Invoke();
                Marks();
                // Clearing _shown forces Show to rebuild, so the button label swaps between "wear"
                // and "wearing".
                _shown = null;
                Show(look);
                // The old button was freed by that rebuild, so focus moves, deferred, to the last
                // FreeChip in the new detail, which is the new wear button.
                Callable.From(() =>
                        _detail.GetChildren().OfType<FreeChip>().LastOrDefault()?.GrabFocus())
                    .CallDeferred();
            };
            _detail.AddChild(wear);
            return;
        }

        _detail.AddChild(MenuStyle.Caps(GameText.Get("looks.how"), _s.T(13), MenuStyle.AccentText));
        var whose = SkinWardrobe.Line(_pack, _species.Key).Select(GameText.Name).ToArray();
        // The odds shown come from the content's wild rules, so the text follows whatever values
        // they hold.
        var rules = _menu.Content.WildRules;
        if (look.Kind == LookKind.Shiny)
        {
            _detail.AddChild(Wrapped(
                GameText.Format("looks.shiny.how", new KeywordArgs()
                    .Set("names", GameText.List(whose, true))
                    .Set("odds", rules.ShinyOdds.ToString())), 15, MenuStyle.Ink));
        }
        else if (look.Kind == LookKind.RareShiny)
        {
            _detail.AddChild(Wrapped(
                GameText.Format("looks.rare.how", new KeywordArgs()
                    .Set("names", GameText.List(whose, true))
                    .Set("odds", rules.RareShinyOdds.ToString())), 15, MenuStyle.Ink));
        }
        else
        {
            _detail.AddChild(Wrapped(GameText.Unlock(look.Skin) ?? GameText.Get("skins.locked"), 15, MenuStyle.Ink));
            var progress = look.Progress;
            // When progress isn't counted the method returns here, so a locked skin like this gets
            // no bar and no start-career button.
            if (progress is not { Counted: true })
            {
                return;
            }

            var task = MenuStyle.HBox(10);
            // Have is clamped to need, so 12 of 10 shows a full bar and reads 10 of 10.
            task.AddChild(MenuStyle.Bar(Math.Min(progress.Have, progress.Need), progress.Need,
                MenuStyle.Accent, 0, 10));
            task.AddChild(MenuStyle.Number(
                GameText.Format("skins.progress", new KeywordArgs()
                    .Set("have", Math.Min(progress.Have, progress.Need).ToString())
                    .Set("need", progress.Need.ToString())),
                _s.T(15), MenuStyle.Light));
            _detail.AddChild(task);
        }

        // Shown for every locked look that reaches here; it is primary except for the luck kinds,
        // and it asks the menu to start a new career with this species.
        var start = Button(GameText.Format("looks.start", new KeywordArgs().Set("racer", racer)), !lucky);
        start.Chosen += () => _menu.AskNewCareer(_species.Key);
        _detail.AddChild(start);
    }

    /// <summary>
    /// RareShiny, Special and Shared looks all fall to the skin's own name with its progress
    /// variant.
    /// </summary>
    private static string LookName(RacerLook look) => look.Kind switch
    {
        LookKind.Normal => GameText.Get("looks.normal"),
        LookKind.Shiny => GameText.Get("looks.shiny"),
        _ => GameText.Name(look.Skin, look.Progress?.Variant),
    };

    /// <summary>
    /// Special looks show one star per tier, so tier 3 gives "★★★".
    /// </summary>
    private static string Short(RacerLook look) => look.Kind switch
    {
        LookKind.Normal => GameText.Get("looks.normal"),
        LookKind.Shiny => GameText.Get("looks.shiny"),
        LookKind.RareShiny => GameText.Get("looks.rare-short"),
        LookKind.Special => new string('★', look.Tier),
        _ => GameText.Name(look.Skin, look.Progress?.Variant),
    };

    private static string Kind(RacerLook look) => look.Kind switch
    {
        LookKind.Normal => GameText.Get("looks.kind.normal"),
        LookKind.Shiny or LookKind.RareShiny => GameText.Get("looks.kind.luck"),
        LookKind.Special => GameText.Format("looks.kind.special",
            new KeywordArgs().Set("n", look.Tier.ToString())),
        _ => GameText.Get("looks.kind.shared"),
    };

    /// <summary>
    /// Normal looks get a blurb naming the racer; Shiny gets a fixed text; every other kind uses
    /// its skin's blurb.
    /// </summary>
    private string Blurb(RacerLook look) => look.Kind switch
    {
        LookKind.Normal => GameText.Format("looks.normal.blurb",
            new KeywordArgs().Set("racer", GameText.Name(_species))),
        LookKind.Shiny => GameText.Get("looks.shiny.blurb"),
        _ => GameText.Blurb(look.Skin),
    };

    /// <summary>
    /// RemoveChild runs before QueueFree so the children leave the tree at once. That drops
    /// _detail's child count to zero for Show's early-return check, and it keeps the deferred focus
    /// search from finding the freed wear button.
    /// </summary>
    private static void Clear(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            node.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Turning the chip on gives the primary button its highlight, and the label uses the on-accent
    /// ink so it stays readable on it.
    /// </summary>
    private FreeChip Button(string text, bool primary)
    {
        var chip = new FreeChip { Stripe = false, Cursor = false, PadX = 18, PadY = 8, Fill = 3 };
        chip.CustomMinimumSize = new Vector2(0, _s.H(_s.Wide ? 46 : 44));
        chip.On = primary;
        var label = MenuStyle.Caps(text, _s.T(15), primary ? MenuStyle.OnAccent : MenuStyle.Ink);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        chip.AddChild(MenuStyle.FitWidth(label, 11));
        return chip;
    }

    /// <summary>
    /// The label wraps at word boundaries and fills the width, so long localized text grows in
    /// height instead of widening the sheet.
    /// </summary>
    private Label Wrapped(string text, int size, Color color)
    {
        var label = MenuStyle.Body(text, _s.T(size), color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return label;
    }
}
