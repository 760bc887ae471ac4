/*
 * Shows a queue of unseen skins one at a time as a full-screen modal. OpenIfAny builds the queue
 * and opens the modal, _Ready builds the fixed frame, and ShowSkin rebuilds the body for the
 * current entry and marks that skin seen. _Process ramps a white flash for FlashAt seconds, then
 * dresses the preview runner, plays sounds and fades the words in. The buttons either advance _at
 * through Next or free the node after the last entry. ShowSkin and _Process share _at, _age and
 * _shown, and ShowSkin resets the last two for each skin.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The homecoming that follows a race won with a skin still hidden. The dressed runner takes
/// its laps, the moment lands, the glow breaks, and the skin steps out of the gate with its
/// name — and why it was out there to be won. Run once per skin, then seen forever. Called off
/// whatever screen followed the race, so a quit between the win and this is lost like every
/// other surprise: the skin is still earned, and the Wardrobe keeps it "new".
/// </summary>
public partial class SkinReveal : Control
{
    /// <summary>
    /// Seconds from each ShowSkin until the flash breaks. Before that point the flash alpha grows
    /// as 0.35 times the square of the elapsed fraction.
    /// </summary>
    private const double FlashAt = 0.9;

    private readonly MenuScreen _menu;
    private readonly ContentPack _pack;
    private readonly IReadOnlyList<SkinProgress> _queue;
    private readonly IReadOnlyList<Species> _owned;
    /// <summary>
    /// Index into _queue of the skin on screen. Only Next moves it, and the buttons call Next only
    /// while another entry remains, so Current stays in range.
    /// </summary>
    private int _at;
    private SheetScale _s;
    private VBoxContainer _body = null!;
    private SkinRacePreview _run = null!;
    private ColorRect _flash = null!;
    private Control _words = null!;
    /// <summary>
    /// Seconds since the current skin was shown. The Moments lambda set in _Process also reads it,
    /// so it keeps growing after the break.
    /// </summary>
    private double _age;
    /// <summary>
    /// Flips once per skin when the flash breaks, so _Process runs the reveal a single time.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Racer the preview is shown on. When it is null the well stays empty and no wear button is
    /// offered.
    /// </summary>
    private Species? _on;

    public SkinReveal(MenuScreen menu, IReadOnlyList<SkinProgress> skins)
    {
        _menu = menu;
        _pack = menu.Pack;
        _queue = skins;
        // Taken once at construction and reused for every skin in the queue.
        _owned = SkinWardrobeSheet.Owned(_pack);
    }

    /// <summary>Open the reveal over <paramref name="menu"/> if there's anything to show.</summary>
    public static bool OpenIfAny(MenuScreen menu)
    {
        IReadOnlyList<SkinProgress> skins = SkinWardrobe.Unseen(menu.Pack);
        // Returns false without opening anything, so the caller can carry on.
        if (skins.Count == 0) return false;
        menu.OpenModal(new SkinReveal(menu, skins));
        return true;
    }

    public override void _Ready()
    {
        _s = SheetScale.For(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks from reaching the menu beneath the modal.
        MouseFilter = MouseFilterEnum.Stop;

        var wash = new ColorRect { Color = new Color(MenuStyle.Navy.Darkened(0.3f), 0.95f), MouseFilter = MouseFilterEnum.Stop };
        wash.SetAnchorsPreset(LayoutPreset.FullRect, keepOffsets: false);
        AddChild(wash);

        var centre = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        centre.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(centre);
        _body = MenuStyle.VBox(12);
        // Width is capped at 620 and shrinks on narrow screens. For example, a 400-wide canvas
        // gives 360.
        _body.CustomMinimumSize = new Vector2(Mathf.Min(_s.Canvas.X - 40f, 620f), 0);
        _body.Alignment = BoxContainer.AlignmentMode.Center;
        centre.AddChild(_body);

        ShowSkin();
    }

    private SkinProgress Current => _queue[_at];

    private void ShowSkin()
    {
        // RemoveChild detaches each child at once, while QueueFree frees it only at frame end, so
        // the old skin's controls never sit beside the new ones.
        foreach (Node child in _body.GetChildren(false))
        {
            _body.RemoveChild(child);
            child.QueueFree();
        }

        SkinProgress progress = Current;
        // The skin counts as seen as soon as it is displayed, before any button is pressed.
        SkinWardrobe.See(progress.Skin.Key);       // sorted — this "new" is gone for good now

        // The racer that unlocked it, if its racer is here and the skin still fits.
        Species? favourite = progress.By is { } by ? _pack.FindSpecies(by.Species) : null;
        // Falls back to ShowOn when the unlocking racer isn't in the pack or the skin doesn't fit
        // it.
        _on = favourite is not null && progress.Skin.Fits(favourite.Id)
            ? favourite
            : SkinWardrobeSheet.ShowOn(_pack, progress.Skin, _owned);
        // Resetting these makes _Process restart the glow ramp and the reveal for the new entry.
        _age = 0;
        _shown = false;

        Control tag = MenuStyle.Tag(GameText.Get("skins.reveal.tag").ToUpperInvariant());
        tag.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        _body.AddChild(tag);

        var well = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(0, _s.Phone ? 220 : 290),
            ClipContents = true,
        };
        var box = new StyleBoxFlat
        {
            BgColor = MenuStyle.Navy.Lightened(0.06f),
            BorderColor = MenuStyle.Accent,
            AntiAliasing = true,
        };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(MenuStyle.Radius + 4);
        well.AddThemeStyleboxOverride("panel", box);
        well.AddChild(new Spotlight());
        _run = new SkinRacePreview { Zoom = _s.Phone ? 4 : 6, Row = 1 };
        well.AddChild(_run);
        _flash = new ColorRect { Color = new Color(1, 1, 1, 0), MouseFilter = MouseFilterEnum.Ignore };
        well.AddChild(_flash);
        _body.AddChild(well);
        // The runner is shown plain first (no skin, not shiny); the dressed look is swapped in at
        // the flash.
        if (_on is not null) _run.Show(_on, null, false);

        var words = MenuStyle.VBox(8);
        // The words start fully transparent; the tween in _Process fades them in after the flash.
        words.Modulate = new Color(1, 1, 1, 0);
        _words = words;
        _body.AddChild(words);

        var title = MenuStyle.HBox(10);
        title.Alignment = BoxContainer.AlignmentMode.Center;
        title.AddChild(MenuStyle.Title(GameText.Name(progress.Skin, progress.Variant), _s.T(40), Colors.White));
        if (progress.Variant is not null) title.AddChild(MenuStyle.Tag(GameText.Get("skins.rare")));
        words.AddChild(title);

        string how = GameText.Unlock(progress.Skin);
        // The unlock explanation is added only when there is non-empty text for it.
        if (how is not null && how.Length > 0)
            words.AddChild(Centred(GameText.Format("skins.reveal.how", new KeywordArgs().Set("how", how, Tone.Plain)), 17, MenuStyle.Accent.Lightened(0.25f)));

        words.AddChild(Centred(GameText.Blurb(progress.Skin), 15, new Color(1, 1, 1, 0.8f)));
        if (progress.Variant is { } variant)
            words.AddChild(Centred(GameText.Format("skins.rare-line", new KeywordArgs().Set("variant", GameText.Name(progress.Skin, variant), Tone.Plain)), 14, new Color(1, 1, 1, 0.7f)));

        var row = MenuStyle.HBox(10);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        words.AddChild(MenuStyle.Spacer(0, 4));
        words.AddChild(row);

        // With three skins, more is true at _at 0 and 1 and false at 2.
        bool more = _at + 1 < _queue.Count;
        FreeChip? wear = null;
        // Wear is offered only when the display racer is owned and the skin fits it.
        if (_on is not null && _owned.Any(s => s.Key == _on.Key) && progress.Skin.Fits(_on.Id))
        {
            // A local copy, so the closure keeps this racer even after a later ShowSkin overwrites
            // _on.
            Species racer = _on;
            wear = Button(GameText.Format("skins.reveal.wear", new KeywordArgs().Set("racer", GameText.Name(racer), Tone.Plain)), true);
            wear.Chosen += () =>
            {
                SkinWardrobe.Wear(racer.Key, progress.Skin.Key);
                MenuSound.Cry(racer);
                _menu.RefreshSoon();
                if (more) Next(); else QueueFree();
            };
            row.AddChild(wear);
        }
        // The label is "next" while entries remain. Otherwise it is "done" when there is no wear
        // button, or "later" when one sits beside it. It is primary only when no wear button
        // exists.
        FreeChip after = Button(more ? GameText.Get("skins.reveal.next") : wear is null ? GameText.Get("skins.reveal.done") : GameText.Get("skins.reveal.later"), wear is null);
        after.Chosen += () => { if (more) Next(); else QueueFree(); };
        row.AddChild(after);
        ((wear ?? after)).CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Next()
    {
        _at++;
        ShowSkin();
    }

    private FreeChip Button(string text, bool primary)
    {
        // On marks the primary chip, and the label colour below follows the same flag.
        var chip = new FreeChip { Stripe = false, Cursor = false, PadX = 18, PadY = 8, Fill = 3, CustomMinimumSize = new Vector2(0, _s.H(44)), On = primary };
        Label label = MenuStyle.Caps(text, _s.T(15), primary ? MenuStyle.OnAccent : MenuStyle.Ink);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        chip.AddChild(label);
        return chip;
    }

    private Label Centred(string text, int size, Color color)
    {
        // WordSmart wrapping with ExpandFill lets long text wrap within the body width instead of
        // widening it.
        Label label = MenuStyle.Body(text, _s.T(size), color);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return label;
    }

    // The glow builds, then breaks into the dressed runner and its words.
    public override void _Process(double delta)
    {
        _age += delta;
        // Fires on the first frame at or past FlashAt, even if a long frame overshoots it.
        if (!_shown && _age >= FlashAt)
        {
            _shown = true;
            // from is captured so the spell timing measures time since the break: _age - from
            // starts near 0 and grows each frame.
            double from = _age;
            SkinProgress onScreen = Current;
            bool shiny = RacerLooks.WornShiny(onScreen.Skin);

            if (_on is not null)
            {
                // Wear, when set, overrides the skin key. If Look returns null the runner stays
                // plain, but the start sound and flash still play.
                Skin? dressed = SkinWardrobe.Look(_on, onScreen.Wear ?? onScreen.Skin.Key, shiny);
                if (dressed is not null)
                {
                    _run.Moments = () => SkinMoments.Only("win",
                        SkinMoments.Spell(_age - from, 0, 4, 0.4, 0.6));
                    _run.Show(_on, dressed, shiny);
                    MenuSound.Cry(_on);
                }
            }
            MenuSound.Play("start");
            // The flash jumps almost opaque. In parallel it fades out over 0.5s while the words
            // fade in over 0.35s after a 0.15s delay.
            _flash.Color = new Color(1, 1, 1, 0.95f);
            Tween tween = CreateTween().SetParallel();
            tween.TweenProperty(_flash, "color:a", 0f, 0.5).SetEase(Tween.EaseType.Out);
            tween.TweenProperty(_words, "modulate:a", 1f, 0.35).SetDelay(0.15);
        }
        else if (!_shown)
        {
            // For example, at 0.45s up is 0.5, giving an alpha of 0.35 × 0.25 ≈ 0.09, rising to
            // 0.35 just before the break.
            float up = (float)(_age / FlashAt);
            _flash.Color = new Color(1, 1, 1, 0.35f * up * up);
        }
    }

    /// <summary>Soft light back of the stage — onstage, ground glow, a pool beneath them.</summary>
    private partial class Spotlight : Control
    {
        public Spotlight()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsPreset(LayoutPreset.FullRect, keepOffsets: false);
        }

        public override void _Draw()
        {
            Vector2 centre = Size / 2;
            // 62% of the shorter side, so the glow fits either orientation of the well.
            float reach = Mathf.Min(Size.X, Size.Y) * 0.62f;
            // Circles are drawn largest first, each over the last, so alpha stacks toward the
            // centre. The outer circle uses 0.05 and the innermost (j=1) uses 0.19.
            for (int j = 5; j >= 1; j--)  // big soft arcs behind
                DrawCircle(centre, reach * j / 5f, new Color(MenuStyle.Accent, 0.05f + 0.035f * (5 - j)));
            // Moves the origin to 30% of the height below centre and squashes y to 0.22, so the
            // next circle draws as a flat ground shadow.
            DrawSetTransform(new Vector2(centre.X, centre.Y + Size.Y * 0.3f), 0, new Vector2(1, 0.22f));  // beneath them
            DrawCircle(Vector2.Zero, reach * 0.42f, new Color(0, 0, 0, 0.35f));
            // Restores the identity transform so nothing drawn afterwards stays squashed.
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
    }
}
