using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>What one racer's active move is doing right now — the move's card and,
/// when the move opened a window, that window as a countdown. Only the camera racer
/// is called: she is the one the watcher's eye is on, and a callout on every racer
/// at once would bury the race under its own coaching.</summary>
public partial class MoveCallout : Control
{
    public const float Width = 400, Height = 64;
    const float Face = 52, Slide = 0.2f, Least = 2.5f;
    /// A move that landed nothing still says why, but for no more than this.
    const float Brief = 2f;

    sealed record Call(double At, double Until, int Racer, string Name, string Type, RaceEffect Effect, string Target, string Outcome, Texture2D Portrait, bool Signature = false, MoveInfo Move = null, IReadOnlyList<string> Types = null, bool Hit = false);
    readonly List<Call> _calls = new();
    int _me = -1;
    double _time;
    float _bottom, _right;
    bool _signatures;

    public void Setup(RaceResult r, ContentPack pack)
    {
        // A second Setup replaces the calls instead of stacking onto the previous race's.
        _calls.Clear();
        var fx = r.Effects ?? Array.Empty<RaceEffect>();
        // The move each racer last used, so a move a trick called names the trick: "Priority:
        // Detect", not "Detect".
        var last = new Dictionary<int, (string Trick, string Move, int At)>();
        foreach (var ev in r.Events)
        {
            // Events with no racer (negative index) can't belong to a callout.
            if (ev.Racer < 0) continue;
            var rv = r.Racers[ev.Racer];
            // Replay ticks run at 20 per second, so tick 100 starts the call at 5 s. _Draw turns
            // _time back into ticks with the same factor.
            double at = ev.Tick / 20d;
            var portrait = SpriteSet.For(rv).Portrait;
            if (ev.Kind == RaceEventKind.Signature && SignatureCutIns.Find(pack, ev.Source) is { } sig
                && fx.Where(x => x.Source == ev.Source && x.By == ev.Racer && x.Start >= ev.Tick && x.Start <= ev.Tick + 40).ToList() is { Count: > 0 } prop)
            {
                Add(r, ev, at, GameText.Name(sig), sig.Type, prop, portrait, signature: true);
                continue;
            }
            if (ev.Kind != RaceEventKind.Move || !ev.Source.StartsWith("move:", StringComparison.Ordinal)) continue;
            if (RaceEventReading.FollowsStrike(ev)) continue; // called in place of the move that missed — the miss already spoke
            // This strips the five-character "move:" prefix checked above to get the move's key.
            if (pack.Moves.FirstOrDefault(m => m.Key == ev.Source[5..]) is not { } move) continue;
            if (move.Family == MoveFamily.Trick && RaceEventReading.Called(ev) is { } calledKey
                && pack.Moves.FirstOrDefault(m => m.Key == calledKey) is { } calledMove)
            {
                if (ev.Landed is false)
                {
                    // Met, and walked away: it cost the trick's whole animation, so the
                    // callout answers for what it showed.
                    _calls.Add(new Call(at, at + Brief, ev.Racer, GameText.Name(move), move.Type, null, "",
                        GameText.Get("race.callout.no-effect"), portrait, Move: move, Types: rv.Species.Types));
                    continue;
                }
                var words = new KeywordArgs().Set("move", GameText.Name(calledMove), Tone.Plain);
                // The Copycat names whom it copied, so the card says Copied: not
                // Called:. Two readings of one move the replay already carries.
                string who = RaceEventReading.CopiedFrom(ev) is { } at2 && (uint)at2 < r.Racers.Length
                    ? GameText.Format("race.callout.copied", words.Set("racer", GameText.Name(r.Racers[at2].Species), Tone.Plain))
                    : GameText.Format("race.callout.called", words);
                // This remembers the trick, so the called move's own MoveUsed event, if it follows
                // within 20 ticks, is named through it.
                last[ev.Racer] = (GameText.Name(move), calledMove.Key, ev.Tick);
                // Held through the trick's strike-back, exactly as long as the
                // strikes-back branch below would hold a Bounce's own callout.
                _calls.Add(new Call(at, at + Least, ev.Racer, GameText.Name(move), move.Type, null, "", who, portrait,
                    Move: move, Types: rv.Species.Types, Hit: true));
                continue;
            }
            string moveName = GameText.Name(move);
            // The pairing only holds for 1 s (20 ticks) and only for the exact move the trick
            // called. It is removed below so it names one use at most.
            if (last.TryGetValue(ev.Racer, out var prev) && prev.Move == move.Key
                && ev.Tick - prev.At <= 20)
            {
                moveName = GameText.Format("race.callout.via", new KeywordArgs().Set("trick", prev.Trick, Tone.Plain).Set("move", moveName, Tone.Plain));
                last.Remove(ev.Racer);
            }
            // Only effects this racer's move started in the same tick or the two after count as
            // its own. Later effects from the same move key belong to later uses.
            var own = fx.Where(x => x.Source == ev.Source && x.By == ev.Racer && x.Start >= ev.Tick && x.Start <= ev.Tick + 2).ToList();
            if (own.Count == 0)
            {
                // Nothing of its own landed. A miss says so and holds the callout long
                // enough to read, and a move that struck back or drained gets told too —
                // the effects ride on the struck racer.
                if (ev.Landed is not false)
                {
                    bool drain = move.Family == MoveFamily.Drain;
                    if ((move.Family == MoveFamily.Strike || drain || RaceEventReading.Countered(ev))
                        && ev.Target >= 0 && ev.Target < r.Racers.Length)
                    {
                        int hit = RaceEventReading.HitRacers(ev).Count;
                        // A strike that reached two or more racers reports the count instead of
                        // one name. Otherwise super-effective wins over drain, and drain over a
                        // plain strike.
                        string struck = hit >= 2
                            ? GameText.Format("race.callout.strike-all", new KeywordArgs().Set("n", hit.ToString(), Tone.Plain))
                            : GameText.Format(RaceEventReading.SuperEffective(ev) ? "race.callout.strike-super" : drain ? "race.callout.drain" : "race.callout.strike",
                                new KeywordArgs().Set("racer", GameText.Name(r.Racers[ev.Target].Species), Tone.Plain));
                        _calls.Add(new Call(at, at + Least, ev.Racer, moveName, move.Type, null, "", struck, portrait, Move: move, Types: rv.Species.Types, Hit: true));
                    }
                    continue;
                }
                string outcome = RaceEventReading.Outcome(ev) switch
                {
                    MoveOutcome.Missed => GameText.Get("race.callout.missed"),
                    MoveOutcome.Blocked => GameText.Get("race.callout.blocked"),
                    _ => GameText.Get("race.callout.no-effect"),
                };
                _calls.Add(new Call(at, at + Brief, ev.Racer, moveName, move.Type, null, "", outcome, portrait, Move: move, Types: rv.Species.Types));
                continue;
            }
            Add(r, ev, at, moveName, move.Type, own, portrait, move: move);
        }
        QueueRedraw();
    }

    void Add(RaceResult r, RaceEvent ev, double at, string name, string type, List<RaceEffect> fx, Texture2D portrait, bool signature = false, MoveInfo move = null)
    {
        // An effect on the mover herself outranks the ones she put on others. Only when there is
        // none do the others' effects stand in.
        var on = fx.Where(x => x.Racer == ev.Racer).ToList(); // on her, not a steady or the other racers the move reached
        var group = on.Count > 0 ? on : fx;
        // The shown effect is the highest-ranked one, and ties go to the longest. group is never
        // empty here, because Add is only called with at least one effect.
        var main = group.OrderByDescending(EffectLook.Rank).ThenByDescending(x => x.End - x.Start).First();
        var targets = group.Where(x => x.Key == main.Key).Select(x => x.Racer).Distinct().ToList();
        // An effect on herself needs no "on" line. Otherwise one distinct racer is named, and
        // several are counted as rivals.
        string target = on.Count > 0 ? "" : targets.Count == 1
            ? GameText.Format("race.callout.on", new KeywordArgs().Set("racer", GameText.Name(r.Racers[targets[0]].Species), Tone.Plain))
            : GameText.Format("race.callout.on-rivals", new KeywordArgs().Set("n", targets.Count.ToString(), Tone.Plain));
        // The countdown follows whichever copy of the main effect ends last, so the bar doesn't
        // empty while one is still up.
        var last = group.Where(x => x.Key == main.Key).OrderByDescending(x => x.End).First();
        // A zero-length effect holds for Least + 0.5 = 3 s. Otherwise the call lasts until 0.3 s
        // past the effect's end, but never less than Least: at 10 s with End 300 it runs to 15.3
        // s; with End 210 it runs to 12.5 s.
        double until = main.Ticks == 0 ? at + Least + .5 : Math.Max(at + Least, last.End / 20d + .3);
        _calls.Add(new Call(at, until, ev.Racer,
            name, type, last, target, "", portrait, signature, move, r.Racers[ev.Racer].Species.Types));
    }

    /// The camera racer's current call: the latest one still running for her, a
    /// signature's only while signatures are shown.
    Call Current() => _calls.Where(c => c.Racer == _me && c.At <= _time && _time < c.Until
        && (_signatures || !c.Signature)).LastOrDefault();
    // The last drawn band, so a click on the screen can tell whether it landed on a
    // call — and on its condition or its door, since those open their own cards. Only
    // ever written by _Draw, and a click can only arrive between two frames.
    Call _drawn;
    Rect2 _band, _pill;

    public void UpdateFrame(double time, int me, float bottom, float right, bool signatures)
    {
        _time = time; _me = me; _bottom = bottom; _right = right; _signatures = signatures;
        // Current picks the last matching call, so a newer overlapping call for the same racer
        // replaces the older one.
        var c = Current();
        // The fade runs in and out over Slide (0.2 s) at each end. At 0.1 s in, alpha is 0.5; a
        // call shorter than 0.4 s never reaches full.
        float a = c == null ? 0 : Mathf.Min(Mathf.Clamp((float)(_time - c.At) / Slide, 0, 1), Mathf.Clamp((float)(c.Until - _time) / Slide, 0, 1));
        // In pixel mode, alpha steps in quarters so the fade matches the stepped look.
        if (PixelCanvas.On) a = Mathf.Round(a * 4) / 4;
        SelfModulate = new Color(1, 1, 1, a);
        QueueRedraw();
    }

    public override void _Draw()
    {
        _drawn = null;
        _band = _pill = default;
        var c = Current();
        if (c == null) return;
        float age = (float)(_time - c.At);
        // The slide is a cubic ease-out that drops the band 12 px into place over Slide seconds.
        float slide = 1 - Mathf.Pow(1 - Mathf.Clamp(age / Slide, 0, 1), 3);
        if (PixelCanvas.On) slide = Mathf.Round(slide * 4) / 4;
        Draw(c, new Vector2(_right - Width, Top + (1 - slide) * 12).Round());
    }

    // Sits just above the bottom it is given, with a margin under it.
    public float Top => Current() is null ? _bottom : _bottom - 8 - Height;

    void Draw(Call c, Vector2 at)
    {
        var col = RacerNode.TypeColor(c.Type);
        var band = new Rect2(at, new Vector2(Width, Height));
        _drawn = c;
        _band = band;
        DrawStyleBox(UiTheme.Window(.94f, 8, 6), band);
        // The rim is the move's colour, and stepping the type down to three tones and the
        // face behind it keeps the same shape: shaded, flat, lit, so the face reads as a
        // button rather than as a block of colour.
        var buttonRim = TileKit.Rim - col.Darkened(1f / 3f);
        var buttonFace = (TileKit.Fill - (TileKit.Rim - col)).Lightened(1f / 3f);
        var rim = new Rect2(at + TileKit.Edge, new Vector2(Face, Face));
        DrawRect(rim.Grow(1), buttonRim);
        DrawRect(rim, buttonFace);
        DrawRect(new Rect2(at + TileKit.Edge + Vector2.One, new Vector2(Face - 2, Face - 2)), col);
        if (c.Portrait != null) DrawTextureRect(c.Portrait, rim.Grow(-TileKit.Gap), false);
        float x = rim.End.X + TileKit.Gap * 2, right = at.X + Width - TileKit.Gap * 2;
        string chip = GameText.TypeName(c.Type).ToUpperInvariant();
        float cw = UiTheme.Label.GetStringSize(chip, fontSize: 12).X;
        var badge = new Rect2(x, at.Y + 9, cw + 10, 16);
        DrawRect(badge, col);
        DrawString(UiTheme.Label, new Vector2(badge.Position.X + 5, badge.End.Y - 3), chip, fontSize: 12,
            modulate: col.Luminance > .55f ? UiTheme.FrameDark with { A = 1 } : Colors.White);
        float cx = right - badge.End.X - TileKit.Gap;
        int tier = 22;
        // The name shrinks from 22 to 16 in steps of 2 until it fits. Past 16 it stays at 16 and
        // maxWidth clips it.
        for (; tier > 16 && UiTheme.Display.GetStringSize(c.Name, fontSize: tier).X > cx; tier -= 2) { }
        DrawString(UiTheme.Display, new Vector2(badge.End.X + TileKit.Gap, at.Y + 25), c.Name,
            fontSize: tier, modulate: UiTheme.Ink, width: cx);
        float y = at.Y + 31;
        if (c.Effect is { } e)
        {
            // The effect the move left, with how much of it is still up.
            double tick = _time * 20d;
            var look = EffectLook.For(e.Key);
            string left = EffectLook.Name(e.Key);
            float lw = HudKit.Small.GetStringSize(left, fontSize: 12).X;
            var tag = new Rect2(x, y, 14 + lw + TileKit.Gap * 2, 14);
            _pill = tag;
            DrawRect(tag, new Color(look.Color, UiTheme.Skin.Light ? .14f : .28f));
            EffectLook.DrawIcon(this, new Vector2(x + 4, y + 3), 2, e.Key, UiTheme.Readable(look.Color));
            DrawString(HudKit.Small, new Vector2(x + 14 + TileKit.Gap, y + 12), left, fontSize: 12, modulate: UiTheme.Readable(look.Color));
            string time = EffectLook.Time(e, tick);
            int tfs = 10;
            // The seconds get at least 60 px, so a changing number doesn't shift the layout each
            // frame.
            float timeW = Mathf.Max(60, HudKit.Number.GetStringSize(time, fontSize: tfs).X);
            // The smaller size is tried once. If it still doesn't fit, it is drawn anyway.
            if (tag.End.X + 8 + timeW > right) // a long effect name leaves the seconds nothing to stand in
            {
                tfs = 8;
                timeW = Mathf.Max(60, HudKit.Number.GetStringSize(time, fontSize: tfs).X);
            }
            if (c.Target != "")
                DrawString(HudKit.Small, new Vector2(tag.End.X + 8, y + 12), c.Target,
                    fontSize: 10, modulate: UiTheme.Muted, width: right - tag.End.X - (timeW > 60 ? timeW + 14 : 60));
            DrawString(HudKit.Number, new Vector2(right - timeW, y + 12), time, HorizontalAlignment.Right, timeW, tfs, UiTheme.Ink);
            // What is left of the effect, as a bar along the foot of the band.
            var track = new Rect2(x, at.Y + Height - 11, right - x, 6);
            DrawRect(track, TileKit.Inset);
            // The bar's width is rounded to an even pixel count, so it shrinks in 2 px steps.
            DrawRect(new Rect2(track.Position, new Vector2(Mathf.Round(track.Size.X * EffectLook.Left(e, tick) / 2) * 2, track.Size.Y)), col);
            DrawRect(new Rect2(track.Position, new Vector2(track.Size.X, 2)), new Color(1, 1, 1, .18f));
        }
        else
            DrawString(UiTheme.Label, new Vector2(x, y + 12), c.Outcome, width: right - x, fontSize: 12,
                modulate: c.Hit ? UiTheme.Ink : UiTheme.Muted);
    }

    /// Opens the card a part of the band was clicked for — its condition's when the click
    /// was on the countdown, the move's otherwise: a hover card, or a window that stays
    /// once it has been clicked.
    void Open(Call c, bool pill, bool stay)
    {
        // The anchor is rebuilt if it was freed, because the cards are positioned against it.
        if (_anchor == null || !GodotObject.IsInstanceValid(_anchor))
            AddChild(_anchor = new Control { MouseFilter = MouseFilterEnum.Ignore });
        var rect = pill ? _pill : _band;
        _anchor.Position = rect.Position;
        _anchor.Size = rect.Size;
        // The effect card only opens from the pill. Otherwise the move's card takes precedence and
        // the effect is only added to its see-also list.
        if (pill && c.Effect is { } e) { EffectLook.OpenCard(_anchor, e.Key, stay); return; }
        if (c.Move is { } move)
        {
            bool own = MoveWords.OwnType(move, c.Types ?? Array.Empty<string>());
            var see = new List<string> { "moves" };
            if (c.Effect is { } again && EffectLook.Keyword(again.Key) is { } kw) see.Add(kw);
            KeywordCards.OpenCard(_anchor, new KeywordCardContent(GameText.Name(move),
                MenuStyle.TypeColor(move.Type), GameText.Get(own ? "moves.card.num-own" : "moves.card.num"),
                GameText.Get(MoveWords.AboutKey(move)), MoveWords.Line(move, GameText.Get), MoveWords.Args(move, own, GameText.Find),
                see, "see-also"), stay);
            return;
        }
        if (c.Effect is { } e2) EffectLook.OpenCard(_anchor, e2.Key, stay);
    }

    Control _anchor;
    (Call Target, bool Pill)? _resting;
    double _restFor;

    /// The screen point at the centre of the drawn band, or of its countdown pill.
    public Vector2? Spot(bool pill) => _drawn == null || (pill && _pill.Size.X <= 0) ? null
        : GetGlobalTransformWithCanvas() * (pill ? _pill : _band).GetCenter();

    // The two doors a click can reach: null off the band, true on the countdown pill,
    // false anywhere else on the band.
    bool? SpotAt(Vector2 at) => _drawn == null || !_band.HasPoint(at) ? null
        : _pill.Size.X > 0 && _pill.Grow(3).HasPoint(at);

    public override void _Input(InputEvent e)
    {
        // A band fading in or out (alpha under one half) ignores input, so a click can't land on a
        // panel that is barely there.
        if (!IsVisibleInTree() || _drawn is not { } c || SelfModulate.A < .5f) return;
        // A click on the countdown opens the card of its effect, in place; one anywhere
        // else on the band opens the move's. A cursor resting on a part arms a hover card.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
            && MakeInputLocal(e) is InputEventMouseButton b
            && SpotAt(b.Position) is { } @in)
        {
            // The click is marked handled so it doesn't also reach whatever lies under the band.
            GetViewport().SetInputAsHandled();
            _resting = default;
            Open(c, @in, true);
        }
        else if (e is InputEventMouseMotion { Device: not -1 } && MakeInputLocal(e) is InputEventMouseMotion m)
        {
            if (SpotAt(m.Position) is not { } hover) { _resting = default; return; }
            // Motion that stays on the same part of the same call doesn't restart the hover timer.
            if (_resting is (var target, var pill) && target == c && pill == hover) return;
            _resting = (c, hover);
            _restFor = 0;
        }
    }

    // A cursor resting on a part of the band past the hover delay opens its card as a
    // hover card.
    public override void _Process(double delta)
    {
        // While a card is already open, resting arms nothing new, and the timer waits without
        // advancing.
        if (_resting is not (var c, var pill) || KeywordCards.IsOpen) return;
        if ((_restFor += delta) < KeywordCards.HoverDelay) return;
        _resting = default;
        // The card opens only if the call is still the one drawn; a call that ended during the
        // wait opens nothing.
        if (c == _drawn) Open(c, pill, stay: false);
    }
}
