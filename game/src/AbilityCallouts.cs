using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// Abilities happen constantly; a trigger that fires again within 8s folds into
// its own callout as a repeat instead of stacking a second one. Callouts take the
// lowest free slot and slide in from the right.
public partial class AbilityCallouts : Godot.Control
{
    public const float Seconds = 1.8f;
    public const float RepeatSeconds = 8f;
    const float Slide = .18f, Height = 52, Width = 330, Face = 48, Gap = 6;
    // `Until` is extended in place as repeats fold in.
    sealed record Callout(double At, int Racer, string Who, string Ability,
                          Color Color, Texture2D Portrait, int Slot, RaceEffect Effect,
                          int Count)
    {
        public readonly List<double> Again = new();     // times of repeats
        // The callout stays up until a while after its last repeat.
        public double Until => (Again.Count > 0 ? Again[^1] : At) + Seconds;
    }
    readonly List<Callout> _callouts = new();
    Frame _frame; double _time; float _bottom;

    public void Setup(RaceResult r)
    {
        _callouts.Clear();
        var slotEnd = new List<double>();                                        // per slot
        var open = new Dictionary<(int, string), Callout>();
        foreach (var e in r.Events)
        {
            if (e.Racer < 0 || !e.Source.StartsWith("ability:", StringComparison.Ordinal)) continue;
            // Ticks run at 20 per second, so tick 90 is 4.5s into the race.
            var at = e.Tick / 20.0;
            var front = 1;
            if (open.TryGetValue((e.Racer, e.Source), out var prev) &&
                at - (prev.Again.Count > 0 ? prev.Again[^1] : prev.At) <= RepeatSeconds)
            {
                // The same trigger firing twice in the same tick (a buff landing
                // on the tick it expires) is one pulse heard twice, not a repeat,
                // and it must not re-promote the callout to the front.
                if (at - (prev.Again.Count > 0 ? prev.Again[^1] : prev.At) < 0.05)
                    continue;
                if (at < prev.Until)                             // still up: fold in
                {
                    prev.Again.Add(at);
                    // A folded repeat keeps the slot busy until the callout's new end, so no later
                    // callout lands on top of it.
                    slotEnd[prev.Slot] = prev.Until;             // quiet from now
                    continue;
                }
                // Too late to fold into the callout that is still up, but within the repeat
                // window: the new callout carries on the count. After 2 shows plus 1 repeat it
                // starts at 4.
                front = prev.Count + prev.Again.Count + 1;       // came back
            }
            // Reuse the lowest slot whose last callout has already ended (its end time is at or
            // before now); otherwise open a new slot above the rest. Slot 0 sits at the bottom.
            var slot = slotEnd.FindIndex(t => t <= at);
            if (slot < 0) { slot = slotEnd.Count; slotEnd.Add(0); }
            slotEnd[slot] = at + Seconds;
            var r0 = r.Racers[e.Racer];
            var key = e.Source["ability:".Length..];
            // Take the racer's own ability name when the key matches it. Otherwise build a title
            // from the key, so "quick-feet" becomes "Quick Feet". Empty pieces from doubled dashes
            // pass through unchanged.
            var ability = GameText.Name("ability", key, r0.Ability.Key == key ? r0.Ability.Name
                : string.Join(' ', key.Split('-').Select(w => w.Length > 0 ? char.ToUpperInvariant(w[0]) + w[1..] : w)));
            // The credited effect tells the how: "+25% speed, 10 seconds" rather
            // than the ability's flavour text.
            var how = r.Effects?.Where(x => x.Source == e.Source && x.By == e.Racer
                && x.Start >= e.Tick && x.Start <= e.Tick + 2).ToArray() ?? Array.Empty<RaceEffect>();
            var fx = EffectLook.Strongest(how);
            var c = new Callout(at, e.Racer, GameText.Name(r0.Species), ability, RacerNode.TypeColor(r0.Species.Types[0]),
                                SpriteSet.For(r0).Portrait, slot, fx, front);
            _callouts.Add(c);
            // Later triggers from the same racer and source measure their repeat window against
            // this newest callout.
            open[(e.Racer, e.Source)] = c;
        }
        QueueRedraw();
    }

    public void UpdateFrame(Frame f, double time, float bottom)
    { _frame = f; _time = time; _bottom = bottom; QueueRedraw(); }

    public override void _Draw()
    {
        if (_frame is null) return;
        foreach (var c in _callouts)
        {
            var age = (float)(_time - c.At);
            var left = (float)(c.Until - _time);
            if (age < 0 || left <= 0) continue;
            // Ease in with a cubic ease-out over the slide time, and ease out with a square over
            // the last Slide seconds. In between e stays at 1.
            var e = age < Slide ? 1 - Mathf.Pow(1 - age / Slide, 3)            // arrives quickly
                                : Mathf.Pow(Mathf.Min(1, left / Slide), 2);    // leaves quietly
            // At e = 0 the banner sits 370px right of its resting place, which is past the 330px
            // width, so it begins off screen. Each slot stacks one banner height plus the gap
            // higher.
            var at = new Vector2(Size.X - 8 - Width + (1 - e) * 370, _bottom - 8 - Height - c.Slot * (Height + Gap));
            if (at.X >= Size.X) continue;
            // Each repeat that has played bumps the count and restarts the shine
            // from the end of the slide.
            var count = c.Count;
            foreach (var t in c.Again)
                if (_time >= t) { count++; age = Slide + (float)(_time - t); }
            Draw(c, at, age, count);
        }
    }

    void Draw(Callout c, Vector2 at, float a, int count)
    {
        var k = c.Color; var dark = k.Darkened(.7f);
        // A parallelogram banner, a shade out of true, not a rectangle.
        var skew = 18f; var x2 = Size.X + 40;
        var banner = new[] { new Vector2(at.X + skew, at.Y), new Vector2(x2, at.Y),
                             new Vector2(x2, at.Y + Height), new Vector2(at.X, at.Y + Height) };
        DrawColoredPolygon(banner, dark);
        var band = new[] { banner[0] + new Vector2(3, 3), banner[1] + new Vector2(0, 3),
                           banner[2] + new Vector2(0, -3), banner[3] + new Vector2(4, -3) };
        DrawColoredPolygon(band, k.Darkened(.2f));
        DrawColoredPolygon(new[] { band[0], band[1], band[1] + new Vector2(0, 5), band[0] + new Vector2(-2, 5) },
                           k.Lightened(.35f));
        // Once the banner has slid in, a shine sweeps across it; stair-stepped
        // when pixel art is on.
        var t = Mathf.Clamp((PixelCanvas.Step(a) - Slide) / .35f, 0f, 1);
        if (t > 0 && t < 1 && PixelCanvas.On)
        {
            var leadX = Mathf.Lerp(at.X, at.X + Width, t);
            var p = new PixelPen(this, 3, at, true);
            var white = new Color(1, 1, 1, t < .6f ? .5f : .25f);
            for (var y = at.Y + 3; y < at.Y + Height - 3; y += 3)
            {
                // Each 3px row moves left going down, so the stepped shine slants the same way as
                // the banner.
                var x = leadX + 16 * (1 - (y - at.Y) / Height);
                p.Box(new Rect2(x, y, 15, 3), white);
            }
        }
        else if (t > 0 && t < 1)
        {
            var leadX = Mathf.Lerp(at.X, at.X + Width, t);
            DrawColoredPolygon(new[]
            {
                new Vector2(leadX + skew - 4, at.Y + 3), new Vector2(leadX + skew + 12, at.Y + 3),
                new Vector2(leadX + 16, at.Y + Height - 3), new Vector2(leadX, at.Y + Height - 3)
            }, new Color(1, 1, 1, .35f * (1 - t)));
        }
        // The portrait sits square on the left.
        var box = new Rect2(at + new Vector2(skew + 6, 2), new Vector2(Face, Face));
        DrawRect(box.Grow(2), dark); DrawRect(box.Grow(1), k.Lightened(.7f));
        if (c.Portrait != null) DrawTextureRect(c.Portrait, box, false);
        var xt = box.End.X + 10;
        // Whose, then which effect beside it.
        var who = GameText.Format("race.callout.whose", new KeywordArgs().Set("racer", c.Who)).ToUpperInvariant();
        DrawString(UiTheme.Label, new Vector2(xt, at.Y + 19), who, 0,
            -1, 15, new Color(1, 1, 1, .9f));
        if (c.Effect is { } fx)
        {
            var look = EffectLook.For(fx.Key);
            var txt = $"{EffectLook.Name(fx.Key)}  {EffectLook.Lasts(fx)}";
            var w = UiTheme.Label.GetStringSize(txt, 0, -1, 14).X;
            var badge = new Rect2(xt + UiTheme.Label.GetStringSize(who, 0, -1, 15).X + 12 - 3, at.Y + 5, w + 26, 18);
            DrawRect(badge, dark with { A = .85f});
            EffectLook.DrawIcon(this, new Vector2(xt + UiTheme.Label.GetStringSize(who, 0, -1, 15).X + 12, at.Y + 7), 2, fx.Key, look.Color.Lightened(.35f));
            DrawString(UiTheme.Label, new Vector2(xt + UiTheme.Label.GetStringSize(who, 0, -1, 15).X + 31, at.Y + 19),
                txt, 0, -1, 14, Colors.White);
        }

        // The ability in white, outlined in the racer's dark colour so it holds on pale grounds.
        var name = (count > 1
            ? GameText.Format("race.callout.repeat", new KeywordArgs().Set("ability", c.Ability).Set("n", count.ToString()))
            : c.Ability).ToUpperInvariant();
        int fsz = 26;
        while (fsz > 18 && UiTheme.Display.GetStringSize(name, 0, -1, fsz).X > Width - (xt - at.X) - 8) fsz -= 2;
        var pos = new Vector2(xt, at.Y + 43);
        // The outline goes first so the white fill is drawn over its inner half.
        DrawStringOutline(UiTheme.Display, pos, name, 0, -1, fsz, 5, dark);
        DrawString(UiTheme.Display, pos, name, 0, -1, fsz, Colors.White);
    }
}
