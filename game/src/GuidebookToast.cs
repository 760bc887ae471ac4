/*
 * Page ids gathered by the static Note wait in one shared list, and Note creates a single host
 * layer under the scene root when none is alive. Each frame the host builds a card once the list
 * has been quiet for 0.6 seconds and nothing blocks it: a holding screen, a dialogue line, the
 * guidebook screen, keyword cards or a paused tree. Build empties the list and shows the ids that
 * pass Guidebook.IsOpen. Animate drives the slide, fade, icon pop and shine from one clock, and
 * Leave tweens the card out and frees it so the next batch can build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>New guidebook pages, announced. A card slides down from the top and tells the player what is new.
/// It does not wait: it leaves after a few seconds unless he hovers it, and a tap on it opens the book at that page.
/// Sorting pages stay quiet.</summary>
public partial class GuidebookToast : CanvasLayer
{
    /// <summary>
    /// Set to the first shown page on each build; a tap opens the book at this id.
    /// </summary>
    public string First { get; private set; } = "";
    public Control? Card => _card;

    /// <summary>
    /// Note reuses this host while it is a valid instance and otherwise queues a new one.
    /// </summary>
    private static GuidebookToast? _host;
    /// <summary>
    /// Static, so ids outlive any one host; arrival order is kept and the first id that passes the
    /// filter becomes First.
    /// </summary>
    private static readonly List<string> Waiting = new();
    /// <summary>
    /// Once any Note passes true, the whole batch shows the all-open title until Clear resets it.
    /// </summary>
    private static bool _whole;
    /// <summary>
    /// Reset by every Note, so a burst of notes less than 0.6 seconds apart becomes one card.
    /// </summary>
    private static double _since;
    private PanelContainer? _card;
    private Control? _shine, _icon;
    private double _clock;
    /// <summary>
    /// Seconds the card stays after its 0.4 second entry, about 4.6 seconds in all unless hovered.
    /// </summary>
    private double _hold = 4.2;
    private bool _leaving, _hovered;
    private const float Top = 10f;

    public static event Action<GuidebookToast>? Showing;

    /// <summary>New pages. Sorting pages are silent.</summary>
    public static void Note(IEnumerable<string> ids, bool whole)
    {
        foreach (string i in ids) if (!Waiting.Contains(i)) Waiting.Add(i);
        _whole |= whole;
        // Pages noted while a screen holds the toast keep waiting after that screen closes, until
        // AtCamp.
        if (_held > 0) _forCamp = true;
        _since = 0;
        if (_host != null && GodotObject.IsInstanceValid(_host)) return;
        if (Engine.GetMainLoop() is not SceneTree tree) return;
        _host = new GuidebookToast { Name = "GuidebookToast" };
        // Deferred, so the host joins the tree at idle time rather than inside the current call.
        tree.Root.CallDeferred(Node.MethodName.AddChild, _host);
    }

    public static void Clear() { Waiting.Clear(); _whole = false; }

    public override void _Ready()
    {
        Layer = 92;
        // Keeps the host running in a paused tree, so it can still see the pause and send a shown
        // card away.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _Process(double delta)
    {
        _since += delta;
        if (_card == null || !GodotObject.IsInstanceValid(_card))
        {
            // With nothing waiting, a pending camp hold is dropped, so a later batch is not held
            // for an earlier reason.
            if (Waiting.Count == 0) _forCamp = false;
            if (Waiting.Count == 0 || _since < 0.6 || Held || ChanseyLine.Up > 0
                || GuidebookScreen.Showing || KeywordCards.IsOpen || GetTree().Paused) return;
            Build();
            return;
        }
        // Hide while a dialogue is up or the toast is held back.
        _card.Visible = ChanseyLine.Up == 0 && !Held;
        if (!_card.Visible) return;
        // The clock advances only while the card is visible, so time hidden behind a dialogue does
        // not count toward the hold.
        _clock += delta;
        if (GetTree().Paused || GuidebookScreen.Showing) Leave();
        Animate();
    }

    private void Build()
    {
        List<string> pages = Waiting.Where(Guidebook.IsOpen).ToList();
        bool whole = _whole;
        // Cleared before the empty check, so filtered-out ids do not stay in the list and trigger
        // a rebuild every frame.
        Clear();
        if (pages.Count == 0) return;                // only sorting pages: nothing to say
        First = pages[0];
        _clock = 0; _leaving = false; _hovered = false;

        var (role, bodySize, hair) = KeywordLook.Floors(this);
        // Minimum text sizes: a body size of 13 gives title 15 and caps 13. A hair of 50 gives
        // height 64; a hair of 70 gives 78.
        int titleSize = Math.Max(15, bodySize), capSize = Math.Max(12, bodySize);
        int height = Math.Max(64, hair + 8);
        var skin = MenuStyle.Skin;
        _card = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            ClipContents = true,                         // the shine sweeps inside the rounded card
        };
        var box = MenuStyle.Card(1f, 14, 8, true);
        // Only a 6-pixel accent stripe on the left remains of the border.
        box.BorderColor = skin.Accent; box.SetBorderWidthAll(0); box.BorderWidthLeft = 6;
        box.ContentMarginLeft = 18;
        _card.AddThemeStyleboxOverride("panel", box);
        _card.CustomMinimumSize = new Vector2(0, height);
        AddChild(_card);

        var row = MenuStyle.HBox(12); _card.AddChild(row);
        // The disc is 16 pixels shorter than the card: 64 gives 48.
        var icon = new BookDisc { Fill = skin.Accent, Ink = skin.OnAccent,
            CustomMinimumSize = new Vector2(height - 16, height - 16), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        _icon = icon; row.AddChild(icon);

        var words = MenuStyle.VBox(0); words.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; row.AddChild(words);
        words.AddChild(MenuStyle.Caps(GameText.Get("guide.book.new"), capSize, KeywordLook.Readable(skin.Accent)));
        var top = MenuStyle.HBox(8); words.AddChild(top);
        if (whole)
            top.AddChild(MenuStyle.Text(GameText.Get("guide.book.all-open"), MenuStyle.Display, titleSize + 4, skin.Ink));
        else
        {
            var term = GameText.Keyword(First); Color ink = KeywordLook.Readable(KeywordLook.RoleColor(term?.Role ?? "accent"));
            top.AddChild(MenuStyle.Text(GameText.Term(First), MenuStyle.Display, titleSize + 4, ink));
            if (pages.Count > 1)
            {
                // The chip counts the pages beyond the named one: three pages show "2".
                var chip = MenuStyle.Chip(GameText.Format("guide.book.new-more", new KeywordArgs().Set("more", (pages.Count - 1).ToString())),
                    skin.Light ? skin.Inset : skin.FrameMid, skin.Ink, capSize);
                top.AddChild(chip);
            }
        }
        var cue = MenuStyle.Text("›", MenuStyle.Display, titleSize + 10, skin.Muted); cue.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; row.AddChild(cue);

        _shine = new Shine { MouseFilter = Control.MouseFilterEnum.Ignore }; _card.AddChild(_shine);

        // AcceptEvent keeps the tap from reaching controls below. The id is taken before Leave and
        // the book opens at it.
        _card.GuiInput += (e) => { if (!Taps.Up(e)) return; _card.AcceptEvent(); string id = First; Leave(); MenuSound.Play("select"); GuidebookScreen.Show(null, id); };
        _card.MouseEntered += () => _hovered = true;
        _card.MouseExited += () => _hovered = false;
        _card.Resized += Place;
        Place();
        // Starts transparent; Animate fades it in over 0.12 seconds.
        _card.Modulate = new Color(1, 1, 1, 0);
        CampSound.Sfx("Select", 1.3f, -10f, 0.03);   // quiet
        GD.Print("Guidebook: the toast names " + (whole ? "the whole book" : First) + (pages.Count > 1 ? $" and {pages.Count - 1} more" : ""));
        Callable.From(() => Showing?.Invoke(this)).CallDeferred();   // after builds
    }

    /// <summary>A full-screen page stands above the toast: the card waits until the screen is gone.</summary>
    private static int _held;
    /// <summary>…and pages noted while it was held wait until the Camp is reached.</summary>
    private static bool _forCamp;
    /// <summary>
    /// Each screen adds one hold and removes it when it leaves the tree, never going below zero. If
    /// a card is already up, the camp wait is set too, so that card stays hidden until AtCamp.
    /// </summary>
    public static void HoldFor(Node screen) { _held++; if (_host is { } h2 && GodotObject.IsInstanceValid(h2) && GodotObject.IsInstanceValid(h2._card)) _forCamp = true; screen.TreeExiting += () => _held = Math.Max(0, _held - 1); }
    /// <summary>Camp reached: the held toast may show.</summary>
    public static void AtCamp() => _forCamp = false;
    private static bool Held => _held > 0 || _forCamp;

    private void Place()
    {
        if (_card == null || !GodotObject.IsInstanceValid(_card)) return;
        Vector2 view = _card.GetViewportRect().Size;
        // X is centred and rounded to a whole pixel; Y is left to Animate. A 1280-wide view and a
        // 400-wide card give x 440.
        _card.Size = _card.GetCombinedMinimumSize();
        _card.Position = new Vector2(Mathf.Round((view.X - _card.Size.X) / 2f), _card.Position.Y);
        _shine!.Size = _card.Size;
    }

    private void Animate()
    {
        float t = (float)_clock; float h = _card!.Size.Y;
        // Hovering only delays leaving. The clock keeps running, so once the pointer moves off
        // after 4.6 seconds the card leaves at once.
        if (!_leaving && !_hovered && t > 0.4 + _hold) Leave();
        if (_leaving) return;
        // slide down with a little settle
        float slide = Math.Clamp(t / 0.32f, 0f, 1f);
        // Back easing overshoots past 1, so the card dips a little below Top before settling.
        float eased = (float)Tween.InterpolateValue(0f, 1f, slide, 1, Tween.TransitionType.Back, Tween.EaseType.Out);
        // Starts 8 pixels above the top edge and ends at Top.
        _card.Position = new Vector2(_card.Position.X, Mathf.Lerp(-h - 8, Top, eased));
        _card.Modulate = new Color(1, 1, 1, Math.Clamp(t / 0.12f, 0, 1));
        // icon: scale pop
        float pop = Math.Clamp((t - 0.18f) / 0.3f, 0f, 1f);
        // The pop starts at 0.18 seconds and lasts 0.3. It grows from 0.3 to 1.18 over the first
        // 60 %, then settles to 1. At t 0.36, pop is 0.6 and the scale 1.18.
        float s = pop < 0.6f ? Mathf.Lerp(0.3f, 1.18f, pop / 0.6f) : Mathf.Lerp(1.18f, 1f, (pop - 0.6f) / 0.4f);
        _icon!.PivotOffset = _icon.Size / 2f; _icon.Scale = new Vector2(s, s);
        ((BookDisc)_icon).Sparkle = t - 0.25f;
        ((Shine)_shine!).At = (t - 0.3f) / 0.6f; _shine.QueueRedraw(); _icon.QueueRedraw();
    }

    private void Leave()
    {
        // Guarded, so the several per-frame callers start only one exit tween.
        if (_leaving || _card == null || !GodotObject.IsInstanceValid(_card)) return;
        _leaving = true;
        var card = _card;
        // Slide up and fade run together for 0.22 seconds. The chained callback frees the card
        // after both, and _card then fails IsInstanceValid, which lets the next batch build.
        var tw = CreateTween().SetParallel(true);
        tw.TweenProperty(card, "position:y", -card.Size.Y - 8f, 0.22).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
        tw.TweenProperty(card, "modulate:a", 0f, 0.22);
        tw.Chain().TweenCallback(Callable.From(card.QueueFree));
    }

    /// <summary>The page ribbon, drawn: disc + the book icon.</summary>
    private partial class BookDisc : Control
    {
        public float Sparkle = -1f;                       // time into the sparkle beside the icon; below 0 = not yet
        public Color Fill, Ink;
        public override void _Draw()
        {
            float r = Math.Min(Size.X, Size.Y) / 2f;
            DrawCircle(Size / 2f, r, Fill);
            var tex = MenuStyle.Icon("book");
            // Rounded down to a multiple of 12: a radius of 24 gives 26.4 and then 24.
            float side = (float)Math.Floor(r * 1.1f / 12f) * 12f;
            DrawTextureRect(tex, new Rect2((Size - new Vector2(side, side)) / 2f, new Vector2(side, side)), false, Ink);
            // The sparkle plays for 0.6 seconds, and only if its frames exist.
            if (PmdFx.Frames("Captivate_Sparkle") > 0 && Sparkle >= 0f && Sparkle < 0.6f)
            {
                int f = PmdFx.FrameAt("Captivate_Sparkle", Sparkle / 0.6f);
                PmdFx.Draw(this, "Captivate_Sparkle", f, new Vector2(Size.X * 0.82f, Size.Y * 0.18f), Colors.White, 2);
                PmdFx.Draw(this, "Captivate_Sparkle", f, new Vector2(Size.X * 0.15f, Size.Y * 0.8f), Colors.White, 1);
            }
        }
    }

    /// <summary>A band of light sweeping across the card.</summary>
    private partial class Shine : Control
    {
        public float At = -1f;                    // 0..1 across, -1 = not yet
        public override void _Draw()
        {
            // Nothing is drawn outside the open range, so -1 and finished sweeps show nothing.
            if (At <= 0f || At >= 1f) return;
            // The band runs from two bands left of the card to one band past its right edge, so it
            // enters and leaves fully unseen. A 64-high card gives a band of 51.2.
            float band = Size.Y * 0.8f, x = Mathf.Lerp(-band * 2, Size.X + band, At);
            var pts = new[] { new Vector2(x, Size.Y), new Vector2(x + band, 0), new Vector2(x + band * 1.7f, 0), new Vector2(x + band * 0.7f, Size.Y) };
            DrawColoredPolygon(pts, new Color(1, 1, 1, MenuStyle.Skin.Light ? 0.55f : 0.22f));
        }
    }
}
