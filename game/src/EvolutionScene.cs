using Godot;
using System;
using System.Collections.Generic;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The mid-camp evolution — a Gen 6 fight-style sequence played on our own feet, the way
/// HatchScene is. Timings from GEN6_BTLEFFECT_EFFSEQ.GFL FE_evolution_start/end (screen flash,
/// pokemon wobble, EVT_Fade_White, EVT_Battle_Flash) and datE4 shinka_demo. Our
/// CatchText00003=Argh!-style "what?" is the start line; CatchText00007=The moment of
/// evolution is the After hook (the ninjask line lands there in Career).
/// </summary>
public partial class EvolutionScene : Control
{
    public required Species From;
    public required Species To;
    public required string Name0;
    public bool Shiny;
    public StatBlock? Jump;
    public string? After;
    public double? AutoAfter;
    /// <summary>false disables the cancel button entirely — evolving is the whole point at Run end.</summary>
    public bool CanStop = true;
    /// <summary>Scripted pressure-release for previews/tests: raise Stop at this time, and
    /// CancelHolds picks between B (hold the Everstone) and the Stop button, so
    /// <see cref="HeldEverstone"/> is reachable on cue like MoveChange's ResolveHold.</summary>
    public double? CancelAt;
    public bool CancelHolds;
    /// <summary>What settled the cancel chooser: true = held the Everstone, false = Stopped.</summary>
    public bool HeldEverstone { get; private set; }
    public bool Everstone;
    /// <summary>true if it evolved, false if the player made it Stop. Fires once.</summary>
    public event Action<bool>? Done;
    /// <summary>The evolved's CatchText00007 line was acknowledged (after its clearing-the-mon
    /// debrief) — Derby fires this via MoveChange.After then, not at function end.</summary>
    public event Action? Congratulated;

    // The ball animation's FE_evolution_start → FE_evolution_end (FrameEff_evolution.EFFSEQ):
    // a full screen flash over 5f; pkmn.SetWink each cycle (we swap species); the pokemon
    // WhiteOut→WhiteIn'd amp 0→1 over 20f, fast at first (ease-out) and slow at the end;
    // feet step 2/f → 0→1 over the whole; then the kept-from-start oval glow+rays; the flash
    // fades over 29f and the trimmed pokemon picture flips (old off, new on) for good; then the
    // rays subside, EVT_Fade_White+WhiteOut over 11f, and the world slides down off the glow
    // (worldpos wait). EVT_Battle_Flash/WhiteOut live in sounds/battle/material/. The rays are
    // GetAngleX drawn into the pokemon texture at 1024px (level, 1px/4° — "3px ±1°" at our
    // 256px crop ≈ 7.3px at 1024), strength = ease(amp).
    private const double Intro = 1.1, GlowEnd = 1.9, FlashAt = 5;
    private CampMon _old = null!, _new = null!;
    private CampDialogue _box = null!;
    private Button _stop = null!, _hold = null!;
    private ColorRect _flash = null!;
    private double _t, _nextSwap;
    private bool _cancelled, _finished, _glowing;
    private float _rays, _spin;
    private Node2D _glow = null!;
    private readonly RandomNumberGenerator _rng = new();
    private readonly List<(Vector2 At, float Born, float Size)> _sparks = new();
    private static readonly Vector2 Feet = new(640, 420);

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // Masked to non-negative so the seed is stable for one species name within a run;
        // string.GetHashCode is randomized per process in .NET, so sparks differ between runs.
        _rng.Seed = (ulong)(From.Name.GetHashCode() & 0x7fffffff);
        _glow = new Node2D();
        _glow.Draw += DrawGlow;
        AddChild(_glow);
        PixelCanvas.Make(this, 0, true, 0, new Rect2(0, 0, 1280, 720), 4f)?.Take(_glow);
        // Everything world-space rides one node — world.position.y = lerpf(1,2.5,stepto(f,40,60))
        // is the pan DOWN off the glow (GScreenEffect, EFFSEQ_WORLDPOS at f=123/245/278).
        var world = new Node2D();
        AddChild(world);

        _old = CampMon.Make(From, Shiny, 4);
        _new = CampMon.Make(To, Shiny, 4);
        foreach (var m in new[] { _old, _new })
        {
            m.Position = Feet;
            m.Beat(0, "Idle");
            world.AddChild(m);
        }

        _new.Visible = false;
        _flash = CampLayout.Bleed(new ColorRect { Color = new Color(1, 1, 1, 0), MouseFilter = MouseFilterEnum.Ignore });
        AddChild(_flash);

        _box = new CampDialogue { AutoAfter = AutoAfter };
        AddChild(_box);
        _box.Tell(GameText.Format("camp.evolve.what", new KeywordArgs().Set("name", Name0)));

        _stop = new Button
        {
            Text = GameText.Get("camp.evolve.stop"),
            Position = new Vector2(1040, 290),
            CustomMinimumSize = new Vector2(180, CareerTheme.Tap(60)),
            Visible = false
        };
        _stop.AddThemeFontOverride("font", GD.Load<Font>("res://content/fonts/BarlowCondensed-ExtraBoldItalic.ttf"));
        _stop.AddThemeFontSizeOverride("font_size", CareerTheme.Size(30));
        _stop.Pressed += () => Cancel(false);
        AddChild(_stop);
        // The Everstone's own answer (HoldItemEvolution's ParentalBond-style hold): B holds the
        // stone, re-rolls the same mart-line pick, and plays on as if the stone never caught.
        _hold = new Button
        {
            Text = GameText.Get("camp.evolve.hold"),
            Position = new Vector2(940, 290 + _stop.CustomMinimumSize.Y + 12),
            CustomMinimumSize = new Vector2(280, CareerTheme.Tap(56)),
            Visible = false
        };
        _hold.AddThemeFontOverride("font", GD.Load<Font>("res://content/fonts/BarlowCondensed-ExtraBoldItalic.ttf"));
        _hold.AddThemeFontSizeOverride("font_size", CareerTheme.Size(26));
        _hold.Pressed += () => Cancel(true);
        CampTip.Attach(_hold, () => new CampTipText(
            GameText.Get("camp.evolve.hold-tip.title"),
            GameText.Format("camp.evolve.hold-tip.body", new KeywordArgs().Set("name", Name0)),
            GameText.Get("camp.evolve.hold-tip.foot"), new Color("9aa3b5"), null));
        AddChild(_hold);

        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate:a", 1.0, 0.3);
    }

    public override void _Process(double delta)
    {
        _t += delta;
        _spin += (float)delta * (0.4f + 2.2f * _rays);
        // Fires at most once: Cancel sets _cancelled, and the guard also stops it after Evolve has
        // run or before Intro (Cancel itself refuses _t < Intro, so an early CancelAt keeps
        // retrying each frame until Intro).
        if (CancelAt is double at && _t >= at && !_cancelled && !_finished)
            Cancel(CancelHolds);
        if (!_cancelled && !_finished)
        {
            if (_t >= Intro && _t < GlowEnd)
            {
                if (!_glowing)
                {
                    _glowing = true;
                    CampSound.Fanfare("EVT_Evolution_Start");
                }
                // Set every frame of the glow phase rather than once, so the buttons only appear
                // after Intro, which matches Cancel's _t < Intro guard.
                _stop.Visible = CanStop;
                _hold.Visible = CanStop && Everstone;
                // Linear 0→1 across Intro..GlowEnd; e.g. at _t = 1.5, amp = (1.5 - 1.1) / 0.8 =
                // 0.5, giving Whiten 0.5 and _rays 0.25.
                float amp = (float)((_t - Intro) / (GlowEnd - Intro));
                _old.Whiten = amp;
                _rays = amp * 0.5f;
            }
            else if (_t >= GlowEnd && _t < FlashAt)
            {
                // f runs 0→1 over GlowEnd..FlashAt (3.1 s); rays continue from 0.5 where the glow
                // phase left them up to 1.
                float f = (float)((_t - GlowEnd) / (FlashAt - GlowEnd));
                _old.Whiten = _new.Whiten = 1f;
                _rays = 0.5f + 0.5f * f;
                if (_t >= _nextSwap)
                {
                    // Exactly one of the two mons is visible; each swap flips which one.
                    bool wasOld = !_new.Visible;
                    _new.Visible = wasOld;
                    _old.Visible = !wasOld;
                    // Swap interval shrinks from 0.42 s at f = 0 to 0.045 s at f = 1; pitch rises
                    // with it, 0.8 → 2.0.
                    _nextSwap = _t + Mathf.Lerp(0.42f, 0.045f, Mathf.Pow(f, 0.8f)); // ease-in like the effect
                    CampSound.Sfx("Select", 0.8f + 1.2f * f, -8f);
                }
                // Spawn chance per frame scales with delta, giving about 6 sparks/s at f = 0
                // rising to about 36/s at f = 1, independent of frame rate.
                if (_rng.Randf() < delta * (6 + 30 * f))
                    Spark();
            }
            else if (_t >= FlashAt)
                Evolve();
        }
        // Sparks live 1.2 s, matching the life divisor in DrawGlow; pruning runs even after the
        // outcome so the last ones fade out.
        _sparks.RemoveAll(s => _t - s.Born > 1.2);
        QueueRedraw();
    }

    private void Spark()
    {
        float a = _rng.RandfRange(0, Mathf.Tau), r = _rng.RandfRange(40, 190);
        _sparks.Add((Feet + new Vector2(0, -90) + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.8f) * r,
            (float)_t, _rng.RandfRange(6, 14)));
    }

    private void Evolve()
    {
        // Set first so _Process stops calling Evolve on later frames while the tween runs.
        _finished = true;
        _stop.Visible = _hold.Visible = false;
        _old.Visible = false;
        _new.Visible = true;
        _new.Whiten = 1f;
        for (int i = 0; i < 24; i++)
            Spark();
        CampSound.Sfx("EVT_Battle_Flash");
        CampSound.Sfx("EVT_Fade_White", 1f, -4f);
        var tw = CreateTween();
        tw.TweenProperty(_flash, "color:a", 1.0, 0.08);
        tw.TweenProperty(_flash, "color:a", 0.0, 0.7);
        // Parallel to the fade-out: the new mon starts un-whitening 0.15 s into the 0.7 s flash
        // decay.
        tw.Parallel().TweenMethod(Callable.From<float>(v => _new.Whiten = v), 1f, 0f, 0.9).SetDelay(0.15);
        tw.Parallel().TweenMethod(Callable.From<float>(v => _rays = v), 1f, 0.25f, 1.2);
        tw.TweenCallback(Callable.From(() =>
        {
            _new.Beat(0, "Charge", "Idle", "Idle");
            CampSound.Cry(To);
            CampSound.Fanfare("JoinTeam");
            // Closed and Said are subscribed only here, after the reveal, so Done and
            // Congratulated cannot fire from the earlier "what?" line.
            _box.Closed += () => Finish(true);
            var chips = new List<CampChip> { new(GameText.Name(To).ToUpperInvariant(), CareerTheme.TypeColor(To.Types[0])) };
            // Only nonzero stat changes get a chip; the first chip always shows the evolved name
            // in its first type's colour.
            if (Jump != null)
                for (int i = 0; i < 5; i++)
                    if (Jump[i] != 0)
                        chips.Add(new(CampExplain.StatShort(i) + " " + CareerTheme.Signed(Jump[i]), CareerTheme.StatColors[i]));
            _box.Said += () => Congratulated?.Invoke();
            _box.Say(GameText.Format("camp.evolve.done", new KeywordArgs().Set("name", Name0).Set("to", GameText.Name(To))) + (After != null ? " " + After : ""), chips.ToArray());
        }));
    }

    private void Cancel(bool hold)
    {
        // The guards make Cancel a no-op once either outcome is decided, before the glow starts,
        // or when CanStop is false, so key, button and CancelAt paths can all call it freely.
        if (_cancelled || _finished || _t < Intro || !CanStop) return;
        _cancelled = true;
        // Holding only counts when Everstone is set; a hold request without it settles as a plain
        // Stop.
        HeldEverstone = hold && Everstone;
        _stop.Visible = _hold.Visible = false;
        // FE_evolution_start cancel=1: PMSE_FINISH_DOWN + EVT_Cancel + AMEF_DOWN (stat_down.se)
        CampSound.Sfx("Cancel");
        CampSound.Sfx("DUN_Stat_Down", 0.8f, -4f);
        // Cancel can land mid-swap with the new mon showing; this forces the old one back.
        _old.Visible = true;
        _new.Visible = false;
        var tw = CreateTween();
        // Tweens start from the current Whiten and _rays, so a cancel mid-glow eases back from
        // wherever the sequence stood.
        tw.TweenMethod(Callable.From<float>(v => _old.Whiten = v), _old.Whiten, 0f, 0.5);
        tw.Parallel().TweenMethod(Callable.From<float>(v => _rays = v), _rays, 0f, 0.6);
        tw.TweenCallback(Callable.From(() =>
        {
            _old.Beat(0, "Idle");
            // Finish runs when the box is closed; Finish(false) reports a Stop or a held stone
            // alike, and HeldEverstone tells them apart.
            _box.Closed += () => Finish(false);
            _box.Say(GameText.Format(HeldEverstone ? "camp.evolve.held" : "camp.evolve.stopped", new KeywordArgs().Set("name", Name0)),
                HeldEverstone ? new[] { new CampChip(GameText.Get("camp.evolve.held-chip"), new Color("8a94aa")) } : null);
        }));
    }

    private void Finish(bool evolved)
    {
        // Done fires before the fade, so listeners react while the scene is still visible; the
        // node frees itself after 0.3 s.
        Done?.Invoke(evolved);
        var tw = CreateTween();
        tw.TweenProperty(this, "modulate:a", 0.0, 0.3);
        tw.TweenCallback(Callable.From(QueueFree));
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // The classic back-out — KEY_B in Career CampPanel._UnhandledKeyInput, KEY_ESCAPE in
        // Derby MoveChange: Stop while it's showing; E holds the Everstone.
        if (e is InputEventKey { Pressed: true, Echo: false } k && (k.Keycode == Key.B || k.Keycode == Key.Escape))
        {
            // Keyed on _stop.Visible, so B/Escape only act during the glow-to-flash window and
            // only when CanStop is set.
            if (_stop.Visible) { Cancel(false); GetViewport().SetInputAsHandled(); }
        }
        else if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.E } && _hold.Visible)
        {
            // E requires the hold button to be showing, which needs both CanStop and Everstone.
            Cancel(true); GetViewport().SetInputAsHandled();
        }
    }

    public override void _Draw()
    {
        DrawRect(CampLayout.ScreenIn(this), new Color(0.04f, 0.05f, 0.16f, 0.86f));
        // The glow node draws on its own, so it is asked to redraw whenever the backdrop does.
        _glow.QueueRedraw();
    }

    private void DrawGlow()
    {
        var g = _glow;
        var o = Feet + new Vector2(0, -90);
        // Skipped below 0.01 so the idle and finished states draw no faint rays.
        if (_rays > 0.01f)
        {
            // GetAngleX: 180 rays at 2°, color(1,1,0.8,l), alpha*2, drawn on the picture
            for (int i = 0; i < 14; i++)
            {
                // 14 wedges each 0.18 rad wide, rotating with _spin, which speeds up as _rays
                // grows (0.4 → 2.6 rad/s).
                float a = _spin + Mathf.Tau * i / 14, w = 0.09f;
                g.DrawColoredPolygon(new Vector2[]
                {
                    o, o + new Vector2(Mathf.Cos(a - w), Mathf.Sin(a - w)) * 900, o + new Vector2(Mathf.Cos(a + w), Mathf.Sin(a + w)) * 900
                }, new Color(1f, 0.95f, 0.75f, 0.10f * _rays));
            }
            for (int i = 5; i >= 1; i--)
                g.DrawCircle(o, 40 * i * (0.6f + 0.4f * _rays), new Color(1f, 0.97f, 0.85f, 0.05f * _rays));
        }
        g.DrawColoredPolygon(CampMon.Ellipse(Feet, 120, 22, 20), new Color(0.6f, 0.75f, 1f, 0.18f));
        var pen = new PixelPen(g);
        foreach (var (at, born, size) in _sparks)
        {
            // Life is stepped to whole cells then normalised by the 1.2 s lifespan; size shrinks
            // to zero and the spark rises 60 px over that life.
            float life = PixelCanvas.Step((float)(_t - born)) / 1.2f; // radius/y close in whole cells
            float s = size * (1 - life);
            // Sparks under a pixel are skipped rather than drawn as specks.
            if (s < 1) continue;
            var at2 = at + new Vector2(0, -60 * life);
            var c = new Color(1f, 1f, 0.85f, 1 - life);
            if (PixelCanvas.On)
                pen.Sparkle(at2, s > 9 ? 2 : 1, c, new Color(1, 1, 1, 1 - life));
            else
            {
                g.DrawColoredPolygon(new[] { at2 + new Vector2(0, -s), at2 + new Vector2(s * 0.25f, 0), at2 + new Vector2(0, s), at2 + new Vector2(-s * 0.25f, 0) }, c);
                g.DrawColoredPolygon(new[] { at2 + new Vector2(-s, 0), at2 + new Vector2(0, s * 0.25f), at2 + new Vector2(s, 0), at2 + new Vector2(0, -s * 0.25f) }, c);
            }
        }
    }
}
