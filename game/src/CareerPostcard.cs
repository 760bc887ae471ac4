/*
 * Builds a flippable postcard control for one album page. _Ready has Front and Back build two
 * full-rect layers from the page's species, bond, careers and entry, and shows only the front.
 * Focus and hover redraw the highlight ring and switch the photo's animation on or off. A short
 * left click or ui_accept calls Flip, which squashes the card horizontally, swaps which layer is
 * visible at the midpoint, then stretches it back. The back's code button calls MakeCode, which
 * builds a code from the static Demo tuple or awaits the online service, then shows it and copies
 * it.
 */
using System;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using Species = TorsaTec.Sim.Species;

namespace TorsaTec.Game;

/// One album page as a postcard. The front shows the companion's photo, the
/// bond against its current top, how far the next step is and the stars. The
/// back lists the careers it ran, its nature and, when online, a button that
/// makes a partner code. A tap or ui_accept flips the card.
public partial class CareerPostcard : Control
{
    /// <summary>
    /// Pack, Content and Page are read in _Ready and the layer builders, so they must be assigned
    /// before the card enters the tree.
    /// </summary>
    public TorsaTec.Sim.ContentPack Pack;
    public CareerContent Content;
    public AlbumPage Page;
    /// <summary>
    /// Tilt is in degrees; _Ready converts it into the card's rotation.
    /// </summary>
    public float Tilt;
    /// <summary>
    /// Phase is handed unchanged to the photo card on the front.
    /// </summary>
    public int Phase;
    public const float H = 368f;
    /// <summary>
    /// The back lists at most this many careers: with 8 careers it shows the first 5, then an
    /// "earlier" line carrying 3.
    /// </summary>
    const int MaxRows = 5;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    Control _front;
    Control _back;
    CareerCompanionCard _photo;
    bool _flipping;
    bool _hover;
    Tween _tween;
    /// <summary>
    /// Global position of the last left press on this card; a release flips the card only if this
    /// was set, and the release clears it.
    /// </summary>
    Vector2? _pressAt;

    /// Staged code, lent count and species key for demo runs.
    public static (string Code, int Lent, string Species)? Demo;

    /// <summary>
    /// CareerTheme.OnPhone chooses between 272 and 330 pixels, while the height stays fixed at H.
    /// </summary>
    public static float W => CareerTheme.OnPhone(272f, 330f);

    /// <summary>
    /// Flip toggles the back's visibility at the tween midpoint, so this value changes halfway
    /// through a flip, not when it starts.
    /// </summary>
    public bool ShowsBack => _back.Visible;

    /// <summary>
    /// Stays null unless Back added the partner-code button.
    /// </summary>
    public Button CodeButton { get; private set; }

    public override void _Ready()
    {
        // Both the minimum size and the size are set, so the card starts at W by H before any
        // container lays it out.
        CustomMinimumSize = new Vector2(W, H);
        Size = new Vector2(W, H);
        FocusMode = FocusModeEnum.All;
        MouseFilter = MouseFilterEnum.Pass;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        var species = Pack.FindSpecies(Page.Entry.Species);
        TooltipText = GameText.Name(species);
        _front = Front(species);
        _back = Back(species);
        // The two layers are kept in opposite visibility; Flip toggles both at once, which keeps
        // them opposite.
        _back.Visible = false;
        AddChild(_front);
        AddChild(_back);
        FocusEntered += () => { Animate(); QueueRedraw(); };
        FocusExited += () => { Animate(); QueueRedraw(); };
        MouseEntered += () => { _hover = true; Animate(); QueueRedraw(); };
        MouseExited += () => { _hover = false; Animate(); QueueRedraw(); };
        // The pivot sits at the centre, so the tilt and the scale:x flip turn about the middle;
        // Resized keeps it there if the size changes.
        Resized += () => PivotOffset = Size / 2f;
        PivotOffset = new Vector2(W, H) / 2f;
        Rotation = Mathf.DegToRad(Tilt);
    }

    /// <summary>
    /// The photo animates only while the card is focused or hovered, and stays still otherwise.
    /// </summary>
    void Animate()
    {
        if (_photo != null)
            _photo.Animate = HasFocus() || _hover;
    }

    /// <summary>
    /// A release counts as a tap when the pointer moved at most 24 px on phone or 10 px elsewhere,
    /// and ended inside the card. A press at (100,100) released at (115,100) moved 15 px, so it
    /// flips only on phone.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
        {
            if (mouse.Pressed)
            {
                _pressAt = mouse.GlobalPosition;
                // The press is left unaccepted; only the release decides whether the card flips.
                return;
            }
            if (_pressAt is { } start)
            {
                _pressAt = null;
                if ((mouse.GlobalPosition - start).Length() <= (CareerTheme.Phone ? 24 : 10)
                    && new Rect2(Vector2.Zero, Size).HasPoint(mouse.Position))
                {
                    AcceptEvent();
                    GrabFocus();
                    Flip();
                }
            }
        }
        else if (e.IsActionPressed("ui_accept"))
        {
            // The keyboard or controller path flips at once, with no distance check.
            AcceptEvent();
            Flip();
        }
    }

    /// <summary>
    /// While a flip runs, further calls are dropped. Scale x falls to 0.02 over 0.11 s, the layers
    /// swap with a sound, and it returns to 1 over 0.13 s, so the whole flip takes 0.24 s.
    /// </summary>
    public void Flip()
    {
        if (_flipping) return;
        _flipping = true;
        _tween?.Kill();
        _tween = CreateTween();
        _tween.TweenProperty(this, "scale:x", 0.02f, 0.11)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
        _tween.TweenCallback(Callable.From(() =>
        {
            _front.Visible = !_front.Visible;
            _back.Visible = !_back.Visible;
            MenuSound.Play("select");
        }));
        _tween.TweenProperty(this, "scale:x", 1f, 0.13)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        _tween.TweenCallback(Callable.From(() => _flipping = false));
    }

    /// <summary>
    /// The ring is drawn only when focused or hovered: full accent colour with focus, 55% opacity
    /// for hover alone. Its rectangle reaches 5 px past every edge of the W by H card.
    /// </summary>
    public override void _Draw()
    {
        if (!HasFocus() && !_hover) return;
        var ring = CareerPostcardLook.Box(new Color(0, 0, 0, 0), 10, 0,
            HasFocus() ? CareerTheme.Accent : new Color(CareerTheme.Accent, 0.55f), 4);
        // Turning off the centre leaves only the border, so the card beneath stays visible.
        ring.DrawCenter = false;
        DrawStyleBox(ring, new Rect2(-5f, -5f, W + 10f, H + 10f));
    }

    /// <summary>
    /// Paper ignores the mouse, so clicks fall through to the postcard's own _GuiInput.
    /// </summary>
    static PanelContainer Paper()
    {
        var paper = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var box = CareerPostcardLook.Box(CareerPostcardLook.Paper, 6, 12, CareerPostcardLook.PaperEdge, 1);
        box.ShadowColor = new Color(0.04f, 0.06f, 0.12f, 0.35f);
        box.ShadowSize = 8;
        box.ShadowOffset = new Vector2(0, 4);
        box.ContentMarginTop = 16;
        paper.AddThemeStyleboxOverride("panel", box);
        paper.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        return paper;
    }

    /// <summary>
    /// Ink text uses CareerPostcardLook.Ink unless a colour is given.
    /// </summary>
    static Label Ink(string text, Font font, int size, Color? color = null) =>
        CareerTheme.Text(text, font, size, color ?? CareerPostcardLook.Ink);

    /// <summary>
    /// The front stacks the framed photo, the name, bond figures, pips, the next-step line, the
    /// lent note and the stars. Over that it lays the stat stamp, the postmark, the top stamp when
    /// at top, and the pin.
    /// </summary>
    Control Front(Species species)
    {
        var front = new Control { MouseFilter = MouseFilterEnum.Ignore };
        front.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var paper = Paper();
        front.AddChild(paper);
        var col = CareerSetupScreen.VBox(6);
        paper.AddChild(col);

        var frame = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var frameBox = CareerPostcardLook.Box(CareerPostcardLook.Photo, 2, 6, new Color("e8e2d4"), 1);
        frameBox.ContentMarginBottom = 4;
        frameBox.ShadowColor = new Color(0, 0, 0, 0.12f);
        frameBox.ShadowSize = 3;
        frameBox.ShadowOffset = new Vector2(0, 2);
        frame.AddThemeStyleboxOverride("panel", frameBox);
        col.AddChild(frame);
        var photoCol = CareerSetupScreen.VBox(3);
        frame.AddChild(photoCol);

        // SkinWardrobe picks the skin and shiny look from the entry's shiny and rare-shiny flags;
        // both then replace the fields in the card info.
        var (skin, shinyLook) = SkinWardrobe.WearFor(Pack, species, Page.Entry.Shiny, Page.Entry.RareShiny);
        // The photo is given a bond of at least 1, so a page at bond 0 still shows as bond 1.
        var info = CompanionCardInfo.For(Content, species, Math.Max(1, Page.Bond), Page.Entry.Shiny, Page.Entry, null)
            with { Skin = skin, ShinyLook = shinyLook };
        _photo = new CareerCompanionCard
        {
            Info = info,
            Snapshot = true,
            ArtScale = 2,
            Phase = Phase,
            Animate = false,
            CustomMinimumSize = new Vector2(0, 138),
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = true
        };
        photoCol.AddChild(_photo);

        string name = GameText.Name(species);
        if (Page.Entry.Shiny) name = CareerScreenWords.ShinyName(name);
        var title = Ink(name.ToUpperInvariant(), CareerTheme.Display, 20);
        title.ClipText = true;
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        title.CustomMinimumSize = new Vector2(176, 0);
        CareerTheme.Fit(title, 176, 20, 14);
        photoCol.AddChild(title);

        var bondRow = CareerSetupScreen.HBox(6);
        col.AddChild(bondRow);
        var bondWord = Ink(GameText.Get("album.bond"), CareerTheme.Label, 15, CareerPostcardLook.Muted);
        bondWord.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        bondRow.AddChild(bondWord);
        bondRow.AddChild(Ink(Page.Bond.ToString(Inv), CareerTheme.Data, 28));
        var ofTop = Ink(GameText.Format("album.of-top", new KeywordArgs().Set("top", Page.Top.ToString(Inv), Tone.Plain)),
            CareerTheme.Data, 17, CareerPostcardLook.Muted);
        ofTop.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        bondRow.AddChild(ofTop);
        // Bond is filled against Top and the content's maximum bond level, in the colour of the
        // species' stat.
        col.AddChild(new CareerBondPips
        {
            Bond = Page.Bond,
            Top = Page.Top,
            Max = Content.Partners.BondLevelMax,
            Fill = CareerTheme.StatColors[(int)Stat(species)]
        });

        // There are three cases. Below top, the step count is shown. At top with a NextTop above
        // it, the next top is shown. Otherwise the at-most text is shown: with Top 3, NextTop 5
        // gives "at-top" with 5, while NextTop null or 3 gives "at-most".
        string toGo;
        if (!Page.AtTop)
            toGo = GameText.Format("album.to-go", Page.ToGo);
        else if (Page.NextTop is int next && next > Page.Top)
            toGo = GameText.Format("album.at-top", new KeywordArgs().Set("next", next.ToString(Inv), Tone.Plain));
        else
            toGo = GameText.Get("album.at-most");
        var toGoLabel = Ink(toGo, CareerTheme.LabelSemi, 15, CareerPostcardLook.Muted);
        toGoLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        toGoLabel.MaxLinesVisible = 2;
        toGoLabel.CustomMinimumSize = new Vector2(170, 0);
        col.AddChild(toGoLabel);

        // When Demo is set it overrides the wardrobe count, and only for the demo's species key;
        // other species then show 0 and no lent line.
        int lent = Demo is { } demo
            ? (demo.Species == species.Key ? demo.Lent : 0)
            : SkinWardrobe.Lent(species.Key);
        if (lent > 0)
            col.AddChild(Ink(GameText.Format("album.lent", lent), CareerTheme.LabelSemi, 15, CareerPostcardLook.Stamp));

        // This expanding spacer pushes the stars to the bottom of the column.
        col.AddChild(new Control { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill });
        var stars = CareerTraitsLook.Stars(Page.Entry.Stars, Content.Individual.MaxStars, 16);
        stars.OnPaper = true;
        stars.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        col.AddChild(stars);

        front.AddChild(StatStamp(species));
        // The postmark is an 80 by 80 box 92 px from the right edge, with its pivot at its centre,
        // so the -8 degree turn spins about its middle.
        front.AddChild(new CareerPostmark
        {
            Count = Page.Careers.Count,
            Word = GameText.Get("album.postmark", Page.Careers.Count),
            Position = new Vector2(W - 92, 276),
            Size = new Vector2(80, 80),
            RotationDegrees = -8,
            PivotOffset = new Vector2(40, 40)
        });
        if (Page.AtTop)
        {
            var stamp = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, RotationDegrees = -10 };
            stamp.AddThemeStyleboxOverride("panel",
                CareerPostcardLook.Box(new Color(CareerPostcardLook.Stamp, 0.08f), 4, 6, CareerPostcardLook.Stamp, 3));
            stamp.AddChild(Ink(GameText.Get("bond.top"), CareerTheme.Display, 22, CareerPostcardLook.Stamp));
            stamp.Position = new Vector2(24, 128);
            front.AddChild(stamp);
        }
        // The pin is 14 px wide and placed at W/2 - 7, so it sits centred at the top edge.
        front.AddChild(new CareerPin { Position = new Vector2(W / 2 - 7, 2), Size = new Vector2(14, 14) });
        return front;
    }

    /// <summary>
    /// The species' specialty selects a facility, and that facility's stat becomes an index into
    /// CareerTheme.StatColors and the short stat word.
    /// </summary>
    TorsaTec.Career.Stat Stat(Species species) =>
        Content.Rules.Facilities[Content.Specialty(species)].Stat;

    /// <summary>
    /// A small tilted stamp in the top-right corner holds the portrait and a chip naming the stat.
    /// </summary>
    Control StatStamp(Species species)
    {
        int stat = (int)Stat(species);
        var stamp = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, RotationDegrees = 5 };
        var box = CareerPostcardLook.Box(Colors.White, 2, 4, new Color("d9d0bb"), 1);
        box.ShadowColor = new Color(0, 0, 0, 0.18f);
        box.ShadowSize = 3;
        box.ShadowOffset = new Vector2(0, 2);
        stamp.AddThemeStyleboxOverride("panel", box);
        var col = CareerSetupScreen.VBox(2);
        stamp.AddChild(col);
        col.AddChild(new TextureRect
        {
            Texture = CareerArt.Portrait(species, Page.Entry.Shiny),
            CustomMinimumSize = new Vector2(52, 52),
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = TextureFilterEnum.Nearest
        });
        col.AddChild(CareerTheme.Chip(CareerScreenWords.StatShort(stat), CareerTheme.StatColors[stat], 12, Colors.White, 2));
        stamp.Position = new Vector2(W - 78, 4);
        stamp.PivotOffset = new Vector2(32, 40);
        return stamp;
    }

    /// <summary>
    /// The back stacks a header with the face, name and career count, a divider, the career rows
    /// and an expanding spacer. Below those come the partner-code button when available and a
    /// footer with stars and nature.
    /// </summary>
    Control Back(Species species)
    {
        var back = new Control { MouseFilter = MouseFilterEnum.Ignore };
        back.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var paper = Paper();
        back.AddChild(paper);
        var col = CareerSetupScreen.VBox(8);
        paper.AddChild(col);
        var head = CareerSetupScreen.HBox(10);
        col.AddChild(head);
        int stat = (int)Stat(species);
        head.AddChild(new CareerLogFace
        {
            Art = CareerArt.Portrait(species, Page.Entry.Shiny),
            Frame = CareerTheme.StatColors[stat],
            Side = 44,
            Shiny = Page.Entry.Shiny
        });
        var names = CareerSetupScreen.VBox(-2);
        names.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(names);
        var title = Ink(GameText.Name(species).ToUpperInvariant(), CareerTheme.Display, 22);
        CareerTheme.Fit(title, 180, 22, 14);
        names.AddChild(title);
        names.AddChild(Ink(GameText.Format("album.careers", Page.Careers.Count), CareerTheme.Label, 15,
            CareerPostcardLook.Muted));
        col.AddChild(new ColorRect
        {
            Color = CareerPostcardLook.PaperEdge,
            CustomMinimumSize = new Vector2(0, 2),
            MouseFilter = MouseFilterEnum.Ignore
        });

        // With no careers, a wrapped notice stands in for the rows.
        if (Page.Careers.Count == 0)
        {
            var none = Ink(GameText.Get("album.no-careers"), CareerTheme.LabelSemi, 16, CareerPostcardLook.Muted);
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            none.CustomMinimumSize = new Vector2(220, 0);
            col.AddChild(none);
        }
        foreach (var career in Page.Careers.Take(MaxRows))
            col.AddChild(CareerRow(career));
        if (Page.Careers.Count > MaxRows)
            col.AddChild(Ink(GameText.Format("album.earlier", Page.Careers.Count - MaxRows), CareerTheme.LabelSemi, 14,
                CareerPostcardLook.Muted));
        col.AddChild(new Control { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill });

        // The code button is built only for a demo run or when the online service has a server and
        // is signed in.
        if (Demo != null || OnlineService.Instance is { HasServer: true, SignedIn: true })
        {
            var lend = CareerSetupScreen.MakeButton(GameText.Get("album.code"), false, 15);
            lend.TooltipText = GameText.Get("album.code-tip");
            lend.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            lend.CustomMinimumSize = new Vector2(0, CareerTheme.OnPhone(40f, 32f));
            lend.Pressed += () => MakeCode(lend, species);
            col.AddChild(lend);
            CodeButton = lend;
            // In a demo, the button presses itself after 2.5 s, but only if it still exists and
            // the back is showing at that moment.
            if (Demo != null)
                GetTree().CreateTimer(2.5).Timeout += () =>
                {
                    if (IsInstanceValid(lend) && ShowsBack)
                        lend.EmitSignal(BaseButton.SignalName.Pressed);
                };
        }

        var footer = CareerSetupScreen.HBox(8);
        col.AddChild(footer);
        var stars = CareerTraitsLook.Stars(Page.Entry.Stars, Content.Individual.MaxStars, 15);
        stars.OnPaper = true;
        footer.AddChild(stars);
        var nature = Content.Individual.Nature(Page.Entry.Nature);
        // A nature the content cannot find simply leaves the footer without a nature label.
        if (nature != null)
        {
            var natureLabel = Ink(GameText.NatureName(nature.Key).ToUpperInvariant(), CareerTheme.Label, 14,
                CareerPostcardLook.Muted);
            natureLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            footer.AddChild(natureLabel);
        }
        back.AddChild(new CareerPin { Position = new Vector2(W / 2 - 7, 2), Size = new Vector2(14, 14) });
        return back;
    }

    /// <summary>
    /// The button stays disabled while the code is made, which blocks repeat presses during the
    /// wait. The demo path builds the code locally from the tuple and the page; the online path
    /// awaits MakePartnerCode.
    /// </summary>
    async void MakeCode(Button button, Species species)
    {
        if (Demo == null && OnlineService.Instance == null) return;
        button.Disabled = true;
        PartnerCodeInfo code;
        string error;
        if (Demo is { } demo)
        {
            code = new PartnerCodeInfo(demo.Code, species.Key, Page.Bond, Page.Entry.Stars, Page.Entry.Nature, demo.Lent);
            error = null;
        }
        else
            (code, error) = await OnlineService.Instance.MakePartnerCode(species.Key);
        // The await may finish after the card was freed or removed from the tree, so nothing is
        // touched in that case.
        if (!IsInstanceValid(this) || !IsInsideTree()) return;
        button.Disabled = false;
        // A null code counts as failure: the button says so and its tooltip carries the error, or
        // an empty string when there is none.
        if (code == null)
        {
            button.Text = GameText.Get("album.code-failed");
            button.TooltipText = error ?? "";
            return;
        }
        button.Text = GameText.Format("album.code-shown", new KeywordArgs().Set("code", code.Code, Tone.Plain));
        // The code is also placed on the system clipboard, and the tooltip names the code, the
        // species and the bond level returned with it.
        DisplayServer.ClipboardSet(code.Code);
        button.TooltipText = GameText.Format("album.code-copied", new KeywordArgs()
            .Set("code", code.Code, Tone.Plain)
            .Set("name", GameText.Name(species), Tone.Plain)
            .Set("lv", code.BondLevel.ToString(Inv), Tone.Plain));
    }
}
