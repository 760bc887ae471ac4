using Godot;
using static Godot.Control;
using System;
using System.Collections.Generic;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// Chansey talking a player through the game. One step at a time, over the game
// itself: a spotlight ring draws round the thing being talked about, and a panel
// with her portrait sits in the clear part. Tap or Enter moves on; tapping the
// spotlight moves on too.
public partial class ChanseyLine : CanvasLayer
{
    // What is being spoken about. Where there is no one thing it stays null and
    // no ring is drawn.
    public Func<Rect2?> Target;
    // When the line moves on by itself, even without a tap. Off for every
    // normal line, so a player can take as long as they like.
    public double? AutoAfter;
    // Run when the line moves on because the player touched the thing itself.
    public Action OnTarget;
    public System.Func<Rect2?> Keep;
    public System.Action OnKeep;

    public required Species Chansey;

    public event System.Action Closed;
    public static event System.Action<ChanseyLine> Shown;

    // How many are on screen right now.
    public static int Up { get; private set; }
    public override void _EnterTree() => Up++;
    /// <summary>
    /// Clamped so an exit without a matching enter can never push the count below zero.
    /// </summary>
    public override void _ExitTree() => Up = Math.Max(0, Up - 1);

    public string Key = "", Text = "";
    public Dictionary<string, string> Values = new();
    public string Mood = "Normal";
    public List<ChanseyPage> Pages = new();
    Spotlight _spot;
    ChanseyBox _box;
    Control _card;                 // the page's head, standing over the panel
    double _clock;
    bool _closing, _shown;
    int _page;

    public static readonly Color Navy = ChanseyBox.Navy;
    public static readonly Color Rim = ChanseyBox.Rim;
    public static readonly Color Pink = ChanseyBox.Pink;
    public static readonly Color Gold = ChanseyBox.Gold;

    // Independent readings so the game itself can be checked without watching it.
    public Control Box => _box;
    public Control Card => _card;
    public int Page => _page;
    public int PageCount => Pages.Count;
    /// <summary>
    /// Before _Ready fills Pages, a single page is built from the line's own fields, so the
    /// readings still work.
    /// </summary>
    public ChanseyPage Current => Pages.Count > 0
        ? Pages[Math.Clamp(_page, 0, Pages.Count - 1)]
        : new ChanseyPage(Text, Mood, Target, OnTarget, null, Values);
    public string ShownText
    {
        get
        {
            var p = Current;
            var s = p.Text;
            // A page's own Values replace the line's Values entirely; the two sets are not merged.
            foreach (var (k, v) in p.Values ?? Values) s = s.Replace("{" + k + "}", v);
            return s;
        }
    }
    // True while a page is waiting for the player to touch the thing it talks
    // about, and the thing is there to be touched; pressing elsewhere then
    // nudges the panel instead of moving on.
    public bool Waiting => Current.Hint != null && Hole.HasValue;

    public override void _Ready()
    {
        if (Pages.Count == 0)
            Pages.Add(new ChanseyPage(Text, Mood, Target, OnTarget, null, Values));
        Layer = 70;
        // Always, so the line keeps animating and taking input while the game is paused.
        ProcessMode = ProcessModeEnum.Always;

        _spot = new Spotlight { Line = this, MouseFilter = MouseFilterEnum.Stop };
        _spot.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _spot.GuiInput += Tapped;
        AddChild(_spot);

        var view = _spot.GetViewportRect().Size;
        _box = new ChanseyBox { Chansey = Chansey, Width = Math.Min(980, view.X - 48) };
        _spot.AddChild(_box);
        _box.Resized += Place;
        ShowPage();

        _spot.Modulate = new Color(1, 1, 1, 0);
        _box.Modulate = new Color(1, 1, 1, 0);
        var t = CreateTween().SetParallel();
        t.TweenProperty(_spot, "modulate:a", 1f, 0.2);
        t.TweenProperty(_box, "modulate:a", 1f, 0.22).SetDelay(0.08);
        Sound("EVT_Emote_Exclaim", 1.15f, -8, "pop");
    }

    void ShowPage()
    {
        var p = Current;
        _box.Show(p.Text, p.Values ?? Values, p.Mood, _page + 1, Pages.Count, p.Hint, true);
        _clock = 0; _shown = false;
        // The previous page's card is freed before the new one is built, so at most one card is on
        // screen.
        if (_card != null) { _card.QueueFree(); _card = null; }
        var c = p.Card?.Invoke();
        if (c != null)
        {
            Quiet(c);
            _card = c;
            _spot.AddChild(c);
            c.Modulate = new Color(1, 1, 1, 0);
            c.CreateTween().TweenProperty(c, "modulate:a", 1f, 0.2).SetDelay(0.1);
        }
    }

    // Only standing there for the eye: a tap is for what it stands over.
    static void Quiet(Control c)
    {
        c.MouseFilter = MouseFilterEnum.Ignore;
        foreach (var ch in c.GetChildren(false))
            if (ch is Control kid) Quiet(kid);
    }

    // The panel sits at the bottom of its inset, unless the thing it talks
    // about is low on the screen: then above it if it fits, otherwise at
    // whichever of top and bottom covers less of it.
    void Place()
    {
        if (!GodotObject.IsInstanceValid(_box)) return;
        var view = _spot.GetViewportRect().Size;
        var hole = Current.Target?.Invoke();
        var kept = Keep?.Invoke();
        var inset = TalkLook.Place(_spot);             // clear of the bottom's bar
        _box.CustomMinimumSize = new Vector2(inset.Size.X, 0);
        _box.Size = new Vector2(inset.Size.X, 0);
        var sz = _box.Size;
        var seam = CareerTheme.OnPhone(44f, 56f);      // the gap below the panel, shared
        var y = inset.End.Y - sz.Y;
        var clear = Math.Max(18f, inset.Position.Y + seam);
        if (hole.HasValue && hole.Value.GetCenter().Y > view.Y * 0.52f)
        {
            // The 8 matches the padding Hole adds around the target, and 24 leaves room for the
            // ring's pulse. For example, a target top of 900, a panel 200 high and a seam of 56
            // give above = 900 - 8 - 24 - 200 - 56 = 612.
            var above = hole.Value.Position.Y - 8 - 24 - sz.Y - seam;
            if (above >= clear) y = above;
            else
            {
                // up and down are how many pixels of the padded target the panel would cover at
                // the top and at the bottom; the smaller one wins, and a tie keeps the bottom.
                var up = Math.Max(0, clear + sz.Y - (hole.Value.Position.Y - 8));
                var down = Math.Max(0, hole.Value.End.Y + 8 - y);
                y = up < down ? clear : y;
            }
        }
        // The keep-going button has to stay clear too: the panel goes above it
        // if there is room and that does not cover the thing, otherwise it is
        // narrowed to end left of the button.
        if (kept.HasValue && kept.Value.Size.X > 0
            && new Rect2(inset.Position.X, y - seam, inset.Size.X, sz.Y + seam)
                .Intersects(kept.Value.Grow(10)))
        {
            var blocker = kept.Value.Grow(10);
            // Moving above the keep-going button needs 18 px of headroom and must not cover the
            // ring. Narrowing instead needs at least 420 px to the left of the button.
            if (blocker.Position.Y - 8 - sz.Y - seam >= 18
                && !(Hole is { } h && new Rect2(inset.Position.X, blocker.Position.Y - 8 - sz.Y - seam, inset.Size.X, sz.Y + seam).Intersects(h)))
                y = blocker.Position.Y - 8 - sz.Y;
            else if (blocker.Position.X - 12 - inset.Position.X >= 420)
            {
                _box.CustomMinimumSize = new Vector2(blocker.Position.X - 12 - inset.Position.X, 0);
                _box.Size = new Vector2(blocker.Position.X - 12 - inset.Position.X, 0);
                sz = _box.Size;
                y = Math.Min(y, inset.End.Y - sz.Y);
            }
        }
        _box.Position = new Vector2(inset.Position.X, y);
        PlaceCard(view, y - seam, sz.Y + seam);
    }

    // The page's card, on the side of the screen the panel leaves free, kept
    // above the thing being talked about and scaled down only as far as it
    // must to fit.
    void PlaceCard(Vector2 view, float boxY, float boxH)
    {
        if (_card == null || !GodotObject.IsInstanceValid(_card)) return;
        var want = _card.GetCombinedMinimumSize();
        // A card with no size yet is skipped; because Place runs every frame, it is placed once
        // layout gives it a size.
        if (want.X < 1 || want.Y < 1) return;          // not laid out yet: Place runs again
        _card.Size = want;
        // A panel below 30% of the screen height puts the card above it, between 14 px from the
        // top and 12 px above the panel; otherwise the card goes below the panel.
        var below = boxY > view.Y * 0.3f;
        var top = below ? 14f : boxY + boxH + 12f;
        var bottom = below ? boxY - 12f : view.Y - 14f;
        if (Hole is { } h && h.Position.Y > top && h.Position.Y < bottom)
            bottom = Math.Max(top + 60, h.Position.Y - 10);
        // The card is never scaled up beyond 1, or 1.5 on phone. For example, a card 600 wide on a
        // 1080-wide screen with 300 px of height free for a card wanting 400 gives min(1,
        // 1048/600, 300/400) = 0.75.
        var s = Math.Min(CareerTheme.OnPhone(1f, 1.5f),
            Math.Min((view.X - 32) / want.X, Math.Max(40, bottom - top) / want.Y));
        _card.Scale = new Vector2(s, s);
        // Any height left over is split evenly, which centres the card vertically in its band.
        var start = Math.Max(0, bottom - top - want.Y * s);
        _card.Position = new Vector2((view.X - want.X * s) / 2, top + start / 2);
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        // Place runs every frame, so the panel and card follow a target that moves or resizes.
        Place();
        _spot.QueueRedraw();
        // Shown fires once per page, since ShowPage clears _shown. It waits 0.35 s and for the
        // typing to finish.
        if (!_shown && _clock >= 0.35 && !_box.Typing)
        {
            _shown = true;
            Shown?.Invoke(this);                 // a test net hears the talker once
        }
        if (AutoAfter is double wait && _clock >= wait) Next(false);
    }

    public static Rect2? At(Control c)
    {
        if (c == null || !GodotObject.IsInstanceValid(c) || !c.IsVisibleInTree()) return null;
        // Uses the canvas transform so the rect is in screen space, the same space the Spotlight
        // draws and tests taps in.
        return c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size);
    }

    public static Rect2? Around(IEnumerable<Control> cs)
    {
        Rect2? all = null;
        foreach (var c in cs)
            if (At(c) is { } r) all = all is { } a ? a.Merge(r) : r;
        return all;
    }

    static void Sound(string camp, float pitch, float db, string menu)
    {
        if (CampSound.Current != null) CampSound.Sfx(camp, pitch, db);
        else MenuSound.Play(menu);
    }

    // The thing being talked about, padded a little, drawn with a gold ring that
    // keeps opening and then starting again - the eye goes to it without it
    // blinking the way an alert box would.
    public Rect2? Hole
    {
        get
        {
            var h = Current.Target?.Invoke();
            // A target that is missing or has zero width gives no hole, so no ring is drawn and
            // Waiting is false.
            return h is { Size: var s } h2 && s.X > 0 ? h2.Grow(8) : null;
        }
    }

    public float Clock => (float)_clock;

    void Tapped(InputEvent e)
    {
        // _clock is reset on every page, so for 0.25 s after each page appears, taps are ignored
        // and cannot skip text that has only just shown.
        if (!Taps.Down(e) || _clock < 0.25) return;
        _spot.AcceptEvent();
        // The first tap while the text is still typing only completes it; a second tap moves on.
        if (_box.Typing) { _box.Finish(); return; }
        var at = e is InputEventMouseButton mb ? mb.Position : ((InputEventScreenTouch)e).Position;
        if (!_closing && Keep?.Invoke() is { } kept && kept.HasPoint(at))
        {
            // OnKeep is read before closing, and the line closes the same way as moving on before
            // the action runs, so the action always sees the line already on its way out.
            var h = OnKeep;
            Close(false);                            // the same ending as going on
            h?.Invoke();                             // then the act
            return;
        }
        var onTarget = Hole is { } r && r.HasPoint(at);
        // While a page waits for its target, a tap anywhere else only shakes the panel and never
        // moves on.
        if (Waiting && !onTarget) { Nudge(); return; }    // he can only try the thing
        Next(onTarget);
    }

    // Keys and pad buttons: Escape closes, Enter or Space moves on. Left alone
    // while a keyword card or the guidebook is on top.
    public override void _Input(InputEvent e)
    {
        if (_closing || e is not (InputEventKey { Pressed: true } or InputEventJoypadButton { Pressed: true })) return;
        if (KeywordCards.IsOpen || GuidebookScreen.Showing) return; // a card is on top
        // The event is marked handled before the echo and timing checks, so held-key repeats and
        // early presses are swallowed rather than passed on.
        GetViewport().SetInputAsHandled();
        if ((e as InputEventKey)?.Echo == true || _clock < 0.25) return;
        if (e.IsActionPressed("ui_cancel") || (e is InputEventKey { Keycode: Godot.Key.Escape })) { Close(false); return; }
        if (e.IsActionPressed("ui_accept") || e is InputEventKey { Keycode: Godot.Key.Space or (>= Godot.Key.Enter and <= Godot.Key.KpEnter) })
        {
            if (_box.Typing) _box.Finish();
            else Next(Waiting);
        }
    }

    // onTarget says he moved on by touching the thing itself; the page's
    // OnTarget then runs.
    public void Next(bool onTarget)
    {
        // Guards against a second Next or Close once the fade-out has begun; Close sets the flag
        // at once, so extra taps during the 0.14 s fade are dropped.
        if (_closing) return;
        if (_page >= Pages.Count - 1)
        {
            Close(onTarget);
            return;
        }
        // The action is taken before the page index moves, so it is the OnTarget of the page being
        // left, not the one arriving.
        var act = onTarget ? Current.OnTarget : null;
        _page++;
        Sound("Select", 1.1f, -8, "move");
        // One page's card does not carry over to the next; nothing left dangling.
        KeywordCards.Close();
        act?.Invoke();
        ShowPage();
    }

    // A little shake of the panel: the tap was not on the thing it waits for.
    void Nudge()
    {
        var x = _box.Position.X;
        var t = CreateTween();
        // The last step is 0, so the panel always ends back at its starting x.
        foreach (var dx in new[] { 8f, -6f, 4f, 0f })
            t.TweenProperty(_box, "position:x", x + dx, 0.05);
    }

    public void Close(bool onTarget)
    {
        if (_closing) return;
        _closing = true;
        // Captured before the fade so the page that was tapped supplies the action; the callback
        // then frees the line, raises Closed, and only then runs the action.
        var act = onTarget ? Current.OnTarget : null;
        Sound("Select", 1f, -6, "select");
        KeywordCards.Close();
        var t = CreateTween().SetParallel();
        t.TweenProperty(_spot, "modulate:a", 0f, 0.14);
        t.Chain().TweenCallback(Callable.From(() =>
        {
            QueueFree();
            Closed?.Invoke();
            act?.Invoke();
        }));
    }

    private partial class Spotlight : Control
    {
        public ChanseyLine Line;

        public override void _Draw()
        {
            var view = new Rect2(Vector2.Zero, Size);
            if (Line.Hole is not { } full) return;
            var target = full.Intersection(view);

            // A ring laid round the thing itself.
            var ring = new StyleBoxFlat { DrawCenter = false, BorderColor = Godot.Colors.White, AntiAliasing = true };
            ring.SetBorderWidthAll(4);
            ring.SetCornerRadiusAll(14);
            DrawStyleBox(ring, target);

            // ripple runs from 0 to 1 every 1.4 s. The gold ring grows from 4 to 20 px out while
            // it fades from 0.95 alpha to nothing.
            var ripple = Line.Clock % 1.4f / 1.4f;
            var pulse = new StyleBoxFlat { DrawCenter = false, BorderColor = Gold with { A = 0.95f * (1 - ripple) }, AntiAliasing = true };
            pulse.SetBorderWidthAll(4);
            pulse.SetCornerRadiusAll(16);
            DrawStyleBox(pulse, target.Grow(4 + 16 * ripple));

            // A bobbing pointer on the side of the thing nearer the middle of
            // the screen.
            var right = target.GetCenter().X < view.Size.X / 2;
            // The pointer moves 6 px either way, once every 0.9 s.
            var bob = 6 * Mathf.Sin(Line.Clock * Mathf.Tau / 0.9f);
            var tip = target.GetCenter().Y;
            var x = right ? target.End.X + 14 + bob : target.Position.X - 14 - bob;
            var dir = right ? 1 : -1;
            var p = new Vector2(x, tip);
            var tri = new[] { p, p + new Vector2(30 * dir, -18), p + new Vector2(30 * dir, 18) };
            DrawColoredPolygon(new[] { tri[0] + new Vector2(0, 3), tri[1] + new Vector2(0, 3), tri[2] + new Vector2(0, 3) },
                new Color(0, 0, 0, 0.35f));
            DrawColoredPolygon(tri, Gold);
            DrawPolyline(new[] { tri[0], tri[1], tri[2], tri[0] }, new Color("8a5a00"), 2, true);
        }
    }
}
