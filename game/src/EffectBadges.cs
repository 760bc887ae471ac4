/*
 * Draws effect badges over racers on screen, with a popup card for each badge. Setup groups the
 * race's effects by racer. UpdateFrame then passes in each frame's time, own racer, near flags,
 * held flag and panel rects. _Draw places one badge per near racer, or a fading name label for a
 * far one, and nudges each clear of rects already placed. It records every badge it draws in
 * _hits. _Input and _Process read those hits: a click opens a card that stays, and resting the
 * pointer for KeywordCards.HoverDelay opens one that doesn't.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Draws the strongest effect badge over each nearby racer and a short name flash for racers
/// that are far off. Clicking or resting the mouse on a badge opens its card.
/// </summary>
public partial class EffectBadges : Control
{
    public const double FlashSeconds = 2.6;
    const double PopSeconds = 0.25;
    const float Lift = 4;
    const float SkillTag = 25;
    const float Rival = 2, Yours = 3;

    RaceView _view;
    RaceResult _result;
    List<RaceEffect>[] _on = System.Array.Empty<List<RaceEffect>>();
    /// <summary>
    /// Per racer, the badge last drawn and when its pop started. An entry is removed when that
    /// racer shows no badge, so its next badge pops again.
    /// </summary>
    readonly Dictionary<int, (RaceEffect E, double Since)> _shown = new();
    double _time;
    int _me = -1;
    bool _held;
    bool[] _near = System.Array.Empty<bool>();
    Rect2[] _panels = System.Array.Empty<Rect2>();
    readonly List<(Rect2 Rect, string Key)> _hits = new();
    Control _anchor;
    (Rect2 Rect, string Key)? _resting;
    double _restFor;

    public EffectBadges() { }
    public EffectBadges(RaceView view) => _view = view;

    public void Setup(RaceResult r)
    {
        _result = r;
        _on = Enumerable.Range(0, r.Racers.Length).Select(_ => new List<RaceEffect>()).ToArray();
        foreach (var e in EffectLook.WithCharges(r))
            if (e.Racer >= 0 && e.Racer < _on.Length) _on[e.Racer].Add(e);
        _shown.Clear();
        QueueRedraw();
    }

    public void UpdateFrame(double time, int me, bool[] near, bool held, params Rect2[] panels)
    {
        _time = time; _me = me; _near = near; _held = held; _panels = panels;
        QueueRedraw();
    }

    public IEnumerable<RaceEffect> On(int racer, int tick) =>
        racer < 0 || racer >= _on.Length ? System.Linq.Enumerable.Empty<RaceEffect>() : _on[racer].Where(e => e.On(tick));

    public override void _Draw()
    {
        _hits.Clear();
        if (_result == null || _view.Racers.Count != _on.Length) return;
        // Effects are timed in ticks at 20 per second, so _time 1.53 gives clock 30.6 and tick 30.
        double clock = _time * 20;
        int now = (int)clock;
        Vector2 size = Size;
        // What's already down this frame, dealt before anyone's budged.
        var placed = new List<Rect2>(SpeedFx.SkillNames);
        foreach (var r in _view.Racers)
            if (r.ScreenTag is { } t) placed.Add(t.Grow(2));
        int origin = _me; // my racer drawn first so the rest back off
        // Own racer first, then left to right by screen X, so racers drawn earlier keep their spot
        // and later ones are moved off it.
        foreach (int i in Enumerable.Range(0, _on.Length).OrderBy(i => i == origin ? 0 : 1).ThenBy(i => _view.Racers[i].ScreenBody.X))
        {
            var racer = _view.Racers[i];
            if (!racer.IsVisibleInTree()) { _shown.Remove(i); continue; }
            Vector2 head = racer.ScreenTop;
            // A 40 px margin keeps badges for heads just past the edge.
            if (head.X < -40 || head.X > size.X + 40 || head.Y < -40 || head.Y > size.Y + 40) { _shown.Remove(i); continue; }

            var strongest = EffectLook.Strongest(On(i, now));
            if (strongest == null) { _shown.Remove(i); continue; }

            // Racers past the end of _near count as near.
            if (i < _near.Length && !_near[i])
            {
                _shown.Remove(i);
                FlashName(i, racer, head, size, placed, now);
                continue;
            }

            // A new or changed strongest effect starts with no pop time.
            if (!_shown.TryGetValue(i, out var s) || s.E != strongest) s = (strongest, double.NaN);
            // While held, Since stays unset, so age stays 0 and the badge keeps its popped size. A
            // Since later than _time is also reset.
            if (double.IsNaN(s.Since) || s.Since > _time) { if (!_held) s.Since = _time; }
            _shown[i] = s;
            float age = double.IsNaN(s.Since) ? 0 : (float)(_time - s.Since);
            bool mine = i == _me;
            // For the first 0.25 s band grows by 1. A rival goes from 3 to 2, giving pixel 25.5
            // then 17 and a badge side of 51 then 34.
            float band = (mine ? Yours : Rival) + (age < PopSeconds ? 1 : 0);
            float pixel = 8.5f * band;
            Rect2? tag = mine ? racer.ScreenTag : null;
            // Each skill tag showing at playback speed 2 or less lifts the badge by 25 px.
            float tagRows = _view.PlaybackSpeed <= 2 ? racer.SkillTagsShowing(_time) * SkillTag : 0;
            // Beside its own tag, the badge sits just left of it, centred on it. Otherwise it sits
            // above the head, and the own racer's badge is raised 3·band more to make room for the
            // pointer below it.
            Rect2 rect = tag is { } tr
                ? new Rect2(tr.Position.X - 2 * pixel - 2, tr.GetCenter().Y - pixel, 2 * pixel, 2 * pixel)
                : new Rect2(head.X - pixel, head.Y - Lift - tagRows - 2 * pixel - (mine ? 3 * band : 0), 2 * pixel, 2 * pixel);
            rect = StepClear(rect, placed, out bool clear);
            // A badge whose centre is under a panel, or that still overlaps after two moves, is
            // neither drawn nor made clickable.
            if (Under(rect) || !clear) continue;
            placed.Add(rect);
            _hits.Add((rect, EffectLook.CardKey(strongest)));
            EffectLook.DrawBadge(this, rect.GetCenter(), band, strongest.Key,
                EffectLook.Left(strongest, clock), 1f, mine ? UiTheme.Gold : null);
            if (mine && tag == null) // alone up here: a pointer-nose to say this badge is yours
            {
                var at = new Vector2(rect.GetCenter().X - 1, rect.End.Y).Round();
                var pen = new PixelPen(this, 2, at);
                var gold = UiTheme.Gold;
                pen.Row(-2, 0, 5, gold); pen.Row(-1, 1, 3, gold); pen.Row(0, 2, 1, gold);
            }
        }
    }

    /// <summary>Where the first badge drawn this frame sits, on the canvas.</summary>
    public Vector2? FirstBadge()
    {
        if (_hits.Count == 0) return null;
        // Converts the first hit's local centre to canvas coordinates.
        return GetGlobalTransformWithCanvas() * _hits[0].Rect.GetCenter();
    }

    (Rect2 Rect, string Key)? HitAt(Vector2 at)
    {
        // Searching from last to first makes the later-drawn badge win where the grown 4 px
        // margins overlap.
        for (int i = _hits.Count - 1; i >= 0; i--)
            if (_hits[i].Rect.Grow(4).HasPoint(at)) return _hits[i];
        return null;
    }

    Control Anchor(Rect2 rect)
    {
        // One ignored-mouse child is reused, and rebuilt if it was freed. It is moved onto the
        // badge so the card opens against it.
        if (_anchor == null || !GodotObject.IsInstanceValid(_anchor))
        {
            _anchor = new Control { MouseFilter = MouseFilterEnum.Ignore };
            AddChild(_anchor);
        }
        _anchor.Position = rect.Position;
        _anchor.Size = rect.Size;
        return _anchor;
    }

    public override void _Input(InputEvent e)
    {
        if (!IsVisibleInTree() || _hits.Count == 0) return;
        // A left press on a badge consumes the event and drops any pending hover before opening a
        // card that stays.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } && MakeInputLocal(e) is InputEventMouseButton b)
            if (HitAt(b.Position) is { } hit)
            {
                GetViewport().SetInputAsHandled();
                _resting = null;
                EffectLook.OpenCard(Anchor(hit.Rect), hit.Key, stay: true);
            }
        if (e is InputEventMouseMotion && e.Device != -1 && MakeInputLocal(e) is InputEventMouseMotion m)
        {
            var here = HitAt(m.Position);
            // The hover timer restarts only when the key under the pointer changes, so moving
            // within one badge keeps counting.
            if (here?.Key != _resting?.Key)
            {
                _resting = here;
                _restFor = 0;
            }
        }
    }

    public override void _Process(double delta)
    {
        if (_resting is not { } hit || KeywordCards.IsOpen) return;
        // After the delay the card opens once, because _resting is cleared.
        if ((_restFor += delta) < KeywordCards.HoverDelay) return;
        _resting = null;
        EffectLook.OpenCard(Anchor(hit.Rect), hit.Key, stay: false);
    }

    void FlashName(int i, RacerNode node, Vector2 top, Vector2 size, List<Rect2> placed, int now)
    {
        // Shows the latest-starting active effect that isn't from "bump".
        var fresh = On(i, now).Where(x => x.Source != "bump").OrderByDescending(x => x.Start).FirstOrDefault();
        if (fresh == null) return;
        // Start is in ticks, so dividing by 20 gives seconds since it began.
        float t = (float)(_time - fresh.Start / 20.0);
        if (t < 0 || t >= FlashSeconds) return;
        float f = PixelCanvas.Step(t) / (float)FlashSeconds;
        // Alpha rises from 0.15 to 1 over the first 20% of the 2.6 s, holds until 60%, then falls
        // back to 0.15.
        float a = f < .2f ? Mathf.Lerp(.15f, 1, f / .2f) : f < .6f ? 1 : Mathf.Lerp(1, .15f, (f - .6f) / .4f);
        var font = UiTheme.Label;
        string text = GameText.Name(node.Info.Species);
        var w = font.GetStringSize(text, fontSize: 15);
        float tags = _view.PlaybackSpeed <= 2 ? node.SkillTagsShowing(_time) * SkillTag : 0;
        var rect = new Rect2(top.X - w.X / 2 - 10, top.Y - 4 - tags - 24, w.X + 18, 22);
        rect = StepClear(rect, placed, out bool clear);
        if (Under(rect) || !clear) return;
        placed.Add(rect);
        // Rounded only after placement, so the recorded rect is unrounded but drawing lands on
        // whole pixels.
        rect.Position = rect.Position.Round();
        DrawRect(rect, new Color(0.12f, 0.16f, 0.27f, .85f * a));
        DrawRect(new Rect2(rect.Position, new Vector2(4, rect.Size.Y)), new Color(EffectLook.For(fresh.Key).Color, a));
        DrawString(font, new Vector2(rect.Position.X + 11, rect.End.Y - 6), text, fontSize: 15, modulate: new Color(1, 1, 1, a));
    }

    /// <summary>
    /// Only the centre is tested, so a label may hang partly over a panel.
    /// </summary>
    bool Under(Rect2 rect) => _panels.Any(p => p.HasPoint(rect.GetCenter()));

    /// <summary>Slides the rect up, at most twice, until it isn't sitting on a skill tag or an effect already up this frame.</summary>
    static Rect2 StepClear(Rect2 rect, List<Rect2> placed, out bool clear)
    {
        for (int pass = 0; pass <= 2; pass++)
        {
            // Grow(-1) lets rects that just touch pass.
            int blocker = placed.FindIndex(x => x.Grow(-1).Intersects(rect));
            if (blocker < 0) { clear = true; return rect; }
            // Moves it 2 px above the blocker's top. A rect 34 tall blocked by one whose top is at
            // y 90 goes to y 54.
            if (pass < 2) rect.Position = new Vector2(rect.Position.X, placed[blocker].Position.Y - rect.Size.Y - 2);
        }
        clear = false;
        return rect;
    }
}
