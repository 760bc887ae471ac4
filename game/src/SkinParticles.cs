/*
 * Runs a small pixel particle system over one sprite cell. Step rescans the cell's RGBA bytes into
 * body, accent, part and opacity maps, rolls a spawn chance for each declared effect, then ages,
 * moves and culls every live particle. Draw paints auras first, then collects every particle's
 * pixels and rims before painting them. Draw relies on the cell size, opacity grid and clock that
 * the last Step left behind, so a Step must come first. Spawning, motion and plotting all branch
 * on a particle's Kind string, and stamp kinds defer to the skin's own frames and motion. One
 * seeded Random feeds every random draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design.Skins;

namespace TorsaTec.Game;

/// <summary>
/// A skin's particle effects: the built-in kinds (embers, wisps, sparks,
/// bubbles, stars, petals, hearts, confetti, snow, aura) and the stamp-based
/// fall/rise/drift/pop/float effects that draw the skin's own small shapes.
/// Each declared effect carries its own speed, colour and rim, and spawns
/// more or less often with how live it is.
///
/// Particles start from the sprite's body pixels (or named parts), or from
/// the top of the cell for the falling kinds, and are plotted pixel by pixel.
/// </summary>
public sealed class SkinParticles
{
    /// <summary>
    /// Pastel palette; each petal takes one entry at random and ignores the effect's declared
    /// colour.
    /// </summary>
    private static readonly Color[] Petals =
        [new Color("ffc0d8"), new Color("ff9ec4"), new Color("fff0f6")];

    /// <summary>
    /// Fallback confetti palette, used only when the effect declares no ramp.
    /// </summary>
    private static readonly Color[] Confetti =
    [
        new Color("ffd23f"), new Color("ff5f90"), new Color("3fa7ff"),
        new Color("3ed27a"), new Color("ffffff"), new Color("c46bff"),
    ];

    private readonly SkinFx _fx;
    private readonly Random _random;
    /// <summary>
    /// Particles currently alive; spawning appends to it and aging removes from it in place.
    /// </summary>
    private readonly List<P> _live = [];
    /// <summary>
    /// Cell-local coordinates of every fully opaque pixel, rebuilt by Read; From hands back this
    /// list itself, so callers must not change it.
    /// </summary>
    private readonly List<Vector2I> _body = [];
    /// <summary>
    /// Opaque pixels whose blue byte has its 2 bit set; wisps prefer these to the whole body.
    /// </summary>
    private readonly List<Vector2I> _accent = [];
    /// <summary>
    /// Opaque pixels grouped by part index, which is the red byte minus one; a red byte of zero
    /// marks no part.
    /// </summary>
    private readonly Dictionary<int, List<Vector2I>> _parts = [];
    /// <summary>
    /// Row-major opacity grid of the cell, _w by _h, read by the aura; it is reallocated only when
    /// the cell's area changes.
    /// </summary>
    private bool[] _solid = [];
    /// <summary>
    /// Per-Draw scratch maps from pixel to colour, cleared and reused on each call.
    /// </summary>
    private readonly Dictionary<Vector2I, Color> _ink = [];
    private readonly Dictionary<Vector2I, Color> _rims = [];
    /// <summary>
    /// Overall spawn multiplier, fixed at construction.
    /// </summary>
    private readonly float _rate;
    /// <summary>
    /// Sum of clamped step times; the aura's pulse and marching dots run off it.
    /// </summary>
    private float _time;

    public SkinParticles(SkinFx fx, int seed, float rate = 1)
    {
        _fx = fx;
        _random = new Random(seed);
        // Reduced skins spawn at half the requested rate, so rate 2 with Reduced gives 1.
        _rate = (fx.Reduced ? 0.5f : 1) * rate;
    }

    /// <summary>True when the skin declares any particle effects.</summary>
    public bool Any => _fx.Particles.Length > 0;

    /// <summary>True while any particle is live, or an aura is still
    /// strong enough to show, so the page keeps painting.</summary>
    public bool Showing => _live.Count > 0 ||
        _fx.Particles.Any(e => e.Kind == "aura" && _fx.Live(e) > 0);

    /// <summary>A kind's own base colour — used only when it declares none.</summary>
    private static Color Default(string kind) => kind switch
    {
        "embers" => new Color("ffb347"),
        "wisps" => new Color("9dff8a"),
        "sparks" => new Color("aefcff"),
        "bubbles" => new Color("dffcff"),
        "aura" => new Color("a040ff"),
        _ => Colors.White,
    };

    /// <summary>
    /// What the last Read scanned: the buffer, matched by reference, plus the cell rectangle; a
    /// match skips the rescan.
    /// </summary>
    private (byte[] fx, int x, int y, int width, int height) _from;
    /// <summary>
    /// Cell width and height in pixels, set by Read.
    /// </summary>
    private int _w, _h;
    /// <summary>The effect that's being spawned — read for its speed and
    /// rate, so nothing below has to thread it through every call.</summary>
    private SkinEffect _spawning;

    /// <summary>
    /// Scans the cell out of an RGBA buffer that is width pixels wide, filling the body, accent,
    /// part and opacity maps relative to the cell's top-left corner.
    /// </summary>
    private void Read(byte[] fx, int width, (int x, int y, int width, int height) cell)
    {
        if (_from.fx == fx && _from.x == cell.x && _from.y == cell.y &&
            _from.width == cell.width && _from.height == cell.height)
        {
            return;
        }
        _from = (fx, cell.x, cell.y, cell.width, cell.height);

        int width2 = cell.width, height = cell.height;
        _w = width2;
        _h = height;
        _body.Clear();
        _accent.Clear();
        _parts.Clear();
        // A cell of the same area keeps the old grid, since every entry is rewritten below.
        if (_solid.Length != _w * _h)
        {
            _solid = new bool[_w * _h];
        }

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width2; x++)
            {
                // Byte offset in the full buffer: with cell (4, 2) and width 64, cell pixel (1, 0)
                // sits at ((2 + 0) * 64 + 4 + 1) * 4 = 532, with its alpha at 535.
                var i = ((cell.y + y) * width + cell.x + x) * 4;
                // Only full alpha counts as body, and a pixel whose alpha byte lies past the
                // buffer's end reads as empty rather than throwing.
                var solid = i + 3 < fx.Length && fx[i + 3] == 255;
                _solid[y * _w + x] = solid;
                if (!solid)
                {
                    continue;
                }
                var at = new Vector2I(x, y);
                _body.Add(at);
                // The blue byte carries flags; the 2 bit marks an accent pixel.
                if ((fx[i + 2] & 2) != 0)
                {
                    _accent.Add(at);
                }
                // Red 1 means part 0, red 2 means part 1, and so on.
                if (fx[i] > 0)
                {
                    if (!_parts.TryGetValue(fx[i] - 1, out var list))
                    {
                        _parts[fx[i] - 1] = list = [];
                    }
                    list.Add(at);
                }
            }
        }
    }

    /// <summary>The pixels a spawn comes off — the whole body, or only the
    /// skin's named parts.</summary>
    private List<Vector2I> From(string[] names)
    {
        // No names means the whole body, returned as the shared list.
        if (names.Length == 0)
        {
            return _body;
        }
        var list = new List<Vector2I>();
        // Names are matched against the skin's part table and pixels are looked up by that part's
        // index; parts with no pixels in this cell add nothing, so the result can be empty and the
        // caller then skips spawning.
        foreach (var part in _fx.Parts.Parts)
        {
            if (names.Contains(part.Name) && _parts.TryGetValue(part.Index, out var pixels))
            {
                list.AddRange(pixels);
            }
        }
        return list;
    }

    /// <summary>
    /// Callers check Count first, since Random.Next(0) returns 0 and indexing an empty list throws.
    /// </summary>
    private Vector2I Pick(List<Vector2I> from) => from[_random.Next(from.Count)];

    /// <summary>
    /// Each read draws a fresh value, so every R in one expression is independent, and the order of
    /// the reads fixes what a seed produces.
    /// </summary>
    private float R => (float)_random.NextDouble();

    /// <summary>Whether to spawn this frame: the per-second rate scaled by the
    /// overall rate, how live the effect is, its speed and its rate over the
    /// current moments.</summary>
    private bool Chance(float perSecond, float dt)
    {
        // At dt 1/60 with 16 per second and every other factor at 1, the chance is about 0.27 per
        // frame. At most one particle per effect spawns per step, so a product above 1 still
        // yields just one.
        return R < perSecond * _rate * _fx.Live(_spawning) *
            (float)(_spawning.Speed * _spawning.Rate(_fx.Moments)) * dt;
    }

    /// <summary>
    /// Advances all effects by dt seconds over a cell given as (x, y, width, height) inside a
    /// buffer that is width pixels wide: rescan, spawn per effect, then age, move and cull.
    /// </summary>
    public void Step(float dt, byte[] fx, int width, (int x, int y, int width, int height) cell)
    {
        // A zero or negative step neither rescans, spawns nor ages anything.
        if (dt <= 0)
        {
            return;
        }
        // A stall counts as at most a tenth of a second, so dt 0.5 becomes 0.1 and a hitch neither
        // sprays a burst nor makes particles jump.
        dt = Math.Min(dt, 0.1f);
        _time += dt;
        // Read has to run before spawning, because every spawn picks from the maps it fills.
        Read(fx, width, cell);

        foreach (var e in _fx.Particles)
        {
            // Chance reads this field, so it must be set before any spawn for this effect.
            _spawning = e;
            // Marks where this effect's new particles begin, so the loop after the switch tags
            // only them.
            var before = _live.Count;
            var colour = e.Color is { } code ? SkinFx.ColorOf(code) : Default(e.Kind);
            var from = e.From;
            switch (e.Kind)
            {
                case "embers" or "wisps":
                    // Embers honour the effect's From parts, while wisps ignore them and rise from
                    // accent pixels if there are any, else from the whole body.
                    var wander = e.Kind == "embers" ? From(from) : _accent.Count > 0 ? _accent : _body;
                    if (wander.Count > 0 && Chance(e.Kind == "embers" ? 16 : 7, dt))
                    {
                        var at = Pick(wander);
                        // Kind stays "embers" or "wisps" so that aging and Plot can tell them
                        // apart; each rises at 8 to 16 px/s, drifts up to 3 px/s sideways and
                        // lives 0.6 to 1.2 s.
                        _live.Add(new P { Kind = e.Kind, X = at.X, Y = at.Y,
                            Vx = (R - 0.5f) * 6, Vy = -(8 + R * 8),
                            Max = 0.6f + R * 0.6f, C = colour });
                    }
                    break;

                case "sparks":
                    var off = From(from);
                    if (off.Count > 0 && Chance(1.6f, dt))
                    {
                        var at = Pick(off);
                        // Sparks never move; Dir and Seed shape the zigzag that Plot draws from
                        // the spawn point for 0.18 s.
                        _live.Add(new P { Kind = "spark", X = at.X, Y = at.Y,
                            Dir = R * MathF.PI * 2, Max = 0.18f, C = colour, Seed = R });
                    }
                    break;

                case "bubbles":
                    // Bubbles always come off the whole body and ignore From.
                    if (_body.Count > 0 && Chance(3, dt))
                    {
                        var at = Pick(_body);
                        _live.Add(new P { Kind = "bubble", X = at.X, Y = at.Y,
                            Vy = -10, Max = 1.4f, C = colour, Phase = R * 6 });
                    }
                    break;

                case "stars":
                    var pick = From(from);
                    if (pick.Count > 0 && Chance(7, dt))
                    {
                        var at = Pick(pick);
                        _live.Add(new P { Kind = "star", X = at.X, Y = at.Y, Max = 0.8f, C = colour });
                    }
                    break;

                case "petals":
                    // Falling kinds enter along the top of the cell, so their rate scales with
                    // width: 5 per second at 48 pixels wide, 10 at 96.
                    if (Chance(5 * _w / 48f, dt))
                    {
                        // X runs from -2 to _w + 10 because petals drift left at 5 to 9 px/s, so
                        // those born right of the cell blow into it.
                        _live.Add(new P { Kind = "petal", X = R * (_w + 12) - 2, Y = -2,
                            Vx = -5 - R * 4, Vy = 7 + R * 5, Max = 14,
                            C = Petals[_random.Next(Petals.Length)], Phase = R * 6 });
                    }
                    break;

                case "hearts":
                    if (_body.Count > 0 && Chance(1.6f, dt))
                    {
                        var at = Pick(_body);
                        // Hearts get no C, because Plot paints them in fixed pinks whatever the
                        // effect's colour.
                        _live.Add(new P { Kind = "heart", X = at.X, Y = at.Y,
                            Vy = -9, Max = 1.4f, Phase = R * 6 });
                    }
                    break;

                case "confetti":
                    if (Chance(16 * _w / 96f, dt))
                    {
                        _live.Add(new P { Kind = "conf", X = R * _w, Y = -2,
                            Vx = (R - 0.5f) * 12, Vy = 13 + R * 10, Max = 10,
                            C = e.Ramp.Length > 0
                                ? SkinFx.ColorOf(e.Ramp[_random.Next(e.Ramp.Length)])
                                : Confetti[_random.Next(Confetti.Length)],
                            Phase = R * 6 });
                    }
                    break;

                case "snow":
                    if (Chance(9 * _w / 96f, dt))
                    {
                        _live.Add(new P { Kind = "snow", X = R * (_w + 10), Y = -2,
                            Vx = -6, Vy = 9 + R * 6, Max = 12,
                            C = colour, Big = R < 0.25f, Phase = R * 6 });
                    }
                    break;

                default:
                    // Every other kind draws the skin's stamp; a kind without one spawns nothing.
                    if (e.Stamp is { } stamp)
                    {
                        Spawn(e, stamp, dt);
                    }
                    break;
            }

            // Speed and rim are copied onto each new particle so that it keeps them while it ages.
            for (var i = before; i < _live.Count; i++)
            {
                _live[i].Pace = (float)e.Speed;
                _live[i].Rim = e.Rim;
            }
        }

        // Holds the clamped step, because dt is rescaled for each particle below.
        var idle = dt;
        // Walking backwards lets RemoveAt drop the current particle without skipping the next one.
        for (var i = _live.Count - 1; i >= 0; i--)
        {
            var p = _live[i];
            // A particle ages at its effect's pace: pace 2 with a 0.05 s step ages it 0.1 s, so it
            // also dies sooner in real time.
            dt = idle * p.Pace;
            p.Life += dt;
            // Sparks and stars have no case here and stay where they spawned.
            switch (p.Kind)
            {
                case "embers" or "wisps":
                    p.X += p.Vx * dt;
                    p.Y += p.Vy * dt;
                    break;
                case "bubble":
                    p.X += MathF.Sin(p.Life * 6 + p.Phase) * 0.3f;
                    p.Y += p.Vy * dt;
                    break;
                case "petal":
                    p.X += (p.Vx + MathF.Sin(p.Life * 2.2f + p.Phase) * 6) * dt;
                    p.Y += p.Vy * dt;
                    break;
                case "heart":
                    p.X += MathF.Sin(p.Life * 5 + p.Phase) * 0.25f;
                    p.Y += p.Vy * dt;
                    break;
                case "conf":
                    p.X += (p.Vx + MathF.Sin(p.Life * 4 + p.Phase) * 5) * dt;
                    p.Y += p.Vy * dt;
                    p.Vx *= 0.98f;
                    break;
                case "snow":
                    p.X += (p.Vx + MathF.Sin(p.Life * 2 + p.Phase) * 4) * dt;
                    p.Y += p.Vy * dt;
                    break;
                case "stamp":
                    Move(p, dt);
                    break;
            }
            // && binds tighter than ||, so a particle dies when its life runs out, or when it is a
            // falling kind that has passed two pixels below the cell or six to its left.
            if (p.Life > p.Max || (p.Kind is "petal" or "conf" or "snow" ||
                p.Stamp?.Motion == "fall") && (p.Y > _h + 2 || p.X < -6))
            {
                _live.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// One particle's mutable state in cell pixels and seconds; Life counts up toward Max, Phase
    /// offsets its wobble, and Dir and Seed shape sparks.
    /// </summary>
    private sealed class P
    {
        public string Kind = "";
        public float X, Y, Vx, Vy, Life, Max, Phase, Dir, Seed, Pace = 1;
        public Color C;
        public bool Big;
        /// <summary>Drawn as its skin's own art rather than as a named kind.</summary>
        public SkinStamp? Stamp;
        /// <summary>Whether it gets a rim — the skin's choice.</summary>
        public bool Rim = true;
        /// <summary>The stamp's colours: the effect's own, or shades derived
        /// from the stamp's base colour.</summary>
        public Color[] Ink = [];
    }

    /// <summary>
    /// Paints through set in cell coordinates, using the size, opacity grid and clock from the last
    /// Step.
    /// </summary>
    public void Draw(Action<int, int, Color> set)
    {
        foreach (var e in _fx.Particles)
        {
            if (e.Kind == "aura")
            {
                // Auras go straight to set before any particle, so particle pixels landing on a
                // halo are painted over it.
                Aura(set, e.Color is { } code ? SkinFx.ColorOf(code) : Default("aura"),
                    (float)e.Speed, _fx.Live(e));
            }
        }

        // Every particle's pixels are collected first, with the rim pixels
        // around those that ask for one; a rim is then drawn only where no
        // particle pixel lands, and the particles over it.
        _ink.Clear();
        _rims.Clear();
        foreach (var p in _live)
        {
            // Only particles that take a rim collect their own pixels.
            var mine = p.Rim ? new List<Vector2I>() : null;
            Plot(p, (x, y, c) =>
            {
                var at = new Vector2I(x, y);
                // A later particle overwrites an earlier one where they share a pixel.
                _ink[at] = c;
                mine?.Add(at);
            });
            if (mine != null)
            {
                foreach (var at in mine)
                {
                    foreach (var side in Sides)
                    {
                        // The first particle to claim a neighbouring pixel fixes its rim colour,
                        // and later claims leave it alone.
                        if (!_rims.ContainsKey(at + side))
                        {
                            _rims[at + side] = _ink[at];
                        }
                    }
                }
            }
        }
        // Rims land only on pixels no particle covers, so a rim never cuts into another particle.
        foreach (var (at, c) in _rims)
        {
            if (!_ink.ContainsKey(at))
            {
                set(at.X, at.Y, Rim(c));
            }
        }
        foreach (var (at, c) in _ink)
        {
            set(at.X, at.Y, c);
        }
    }

    /// <summary>
    /// The four edge neighbours that take a rim; diagonals get none.
    /// </summary>
    private static readonly Vector2I[] Sides =
        [Vector2I.Right, Vector2I.Left, Vector2I.Down, Vector2I.Up];

    /// <summary>A rim pixel's shade: the particle's colour, darkened and faded.</summary>
    private static Color Rim(Color c) => new(c.Darkened(0.78f), 0.6f * c.A);

    /// <summary>Plots one particle's pixels; the caller adds the rims once
    /// every pixel is known.</summary>
    private void Plot(P p, Action<int, int, Color> set)
    {
        // Fraction of life used, 0 at birth and about 1 at death; the looks below key off it.
        var t = p.Life / p.Max;
        var x = Mathf.RoundToInt(p.X);
        var y = Mathf.RoundToInt(p.Y);
        switch (p.Kind)
        {
            case "embers" or "wisps":
            {
                // Embers and wisps cool in three stages: their own colour for the first 40%, then
                // 45% of the way to a deep blue until 75%, then 75% of the way toward near-black.
                var c = t < 0.4f ? p.C
                    : t < 0.75f ? p.C.Lerp(new Color("283c78"), 0.45f)
                    : p.C.Lerp(new Color("141428"), 0.75f);
                set(x, y, c);
                // Young wisps add a pixel above and a tip two pixels up that swaps sides every
                // tenth of a second.
                if (p.Kind == "wisps" && t < 0.6f)
                {
                    set(x, y - 1, c);
                    set(x + ((int)(p.Life * 10) % 2 == 1 ? 1 : -1), y - 2, c.Lerp(Colors.White, 0.3f));
                }
                break;
            }
            case "spark":
            {
                // Seeding from Seed and Life * 30 redraws the same zigzag within each thirtieth of
                // a second of life and a new one after that, so the spark crackles.
                var rng = new Random((int)(p.Seed * 1e6f) + (int)(p.Life * 30));
                int sx = x, sy = y;
                // Five steps of about 2 pixels along Dir, each with up to a pixel of jitter; the
                // first two pixels are white.
                for (var i = 0; i < 5; i++)
                {
                    sx += Mathf.RoundToInt(MathF.Cos(p.Dir) * 2 + ((float)rng.NextDouble() - .5f) * 2);
                    sy += Mathf.RoundToInt(MathF.Sin(p.Dir) * 2 + ((float)rng.NextDouble() - .5f) * 2);
                    set(sx, sy, i < 2 ? Colors.White : p.C);
                }
                break;
            }
            case "bubble":
            {
                (int, int)[] offsets = [(0, -1), (1, 0), (0, 1), (-1, 0)];
                // Four pixels around an empty centre make the ring.
                for (var i = 0; i < offsets.Length; i++)
                {
                    set(x + offsets[i].Item1, y + offsets[i].Item2, p.C);
                }
                // The top pixel is overwritten with a white highlight until the last fifth of
                // life.
                if (t < 0.8f)
                {
                    set(x, y - 1, Colors.White);
                }
                break;
            }
            case "star":
            {
                // Flare rises from 0 to 1 at mid-life and falls back. Above 0.45, about 15% to 85%
                // of life, the centre turns white inside a cross. Above 0.85, about 32% to 68%,
                // tips two pixels out are added.
                var flare = MathF.Sin(t * MathF.PI);
                set(x, y, flare > 0.45f ? Colors.White : p.C);
                if (flare > 0.45f)
                {
                    (int, int)[] offsets = [(1, 0), (-1, 0), (0, 1), (0, -1)];
                    for (var i = 0; i < offsets.Length; i++)
                    {
                        set(x + offsets[i].Item1, y + offsets[i].Item2, p.C);
                    }
                }
                if (flare > 0.85f)
                {
                    (int, int)[] offsets = [(2, 0), (-2, 0), (0, 2), (0, -2)];
                    for (var i = 0; i < offsets.Length; i++)
                    {
                        set(x + offsets[i].Item1, y + offsets[i].Item2, p.C.Darkened(0.2f));
                    }
                }
                break;
            }
            case "petal":
                set(x, y, p.C);
                set(x + 1, y + ((int)(p.Life * 4 + p.Phase) & 1), p.C.Lerp(new Color("c83c6e"), 0.35f));
                break;
            case "heart":
            {
                // In its last fifth of life the heart blinks, skipped on every other twentieth of
                // a second.
                if (t > 0.8f && ((int)(p.Life * 20) & 1) == 1)
                {
                    break;
                }
                (int, int)[] offsets = [
                    (-1, -1), (1, -1), (-1, 0), (0, 0), (1, 0), (0, 1)];
                // Two lobes, a row of three and a point below, then the top-left lobe is repainted
                // as a highlight.
                for (var i = 0; i < offsets.Length; i++)
                {
                    set(x + offsets[i].Item1, y + offsets[i].Item2, new Color("ff5484"));
                }
                set(x - 1, y - 1, new Color("ffd6e2"));
                break;
            }
            case "conf":
                set(x, y, p.C);
                // The second pixel flips between the right side and a darker pixel below every
                // eighth of a second, so the piece tumbles.
                if (((int)(p.Life * 8 + p.Phase) & 1) == 1)
                {
                    set(x + 1, y, p.C);
                }
                else
                {
                    set(x, y + 1, p.C.Darkened(0.3f));
                }
                break;
            case "snow":
                set(x, y, p.C);
                if (p.Big)
                {
                    (int, int)[] offsets = [(1, 0), (-1, 0), (0, 1), (0, -1)];
                    for (var i = 0; i < offsets.Length; i++)
                    {
                        set(x + offsets[i].Item1, y + offsets[i].Item2, p.C.Darkened(0.12f));
                    }
                }
                break;
            case "stamp":
                DrawStamp(p, x, y, set);
                break;
        }
    }

    /// <summary>Spawns a stamp particle — the skin's own small shape, moving
    /// by the stamp's motion and coloured by the effect's colours or by
    /// shades of the stamp's own colour.</summary>
    private void Spawn(SkinEffect e, SkinStamp stamp, float dt)
    {
        // The source pixels and colours are both worked out on every call, whether or not anything
        // spawns.
        var from = From(e.From);
        var ink = Ink(e, stamp);

        switch (stamp.Motion)
        {
            case "fall":
                // Falling stamps enter along the cell's top edge at the petal's width-scaled rate
                // and never use From.
                if (Chance(5 * _w / 48f, dt))
                {
                    _live.Add(new P { Kind = "stamp", Stamp = stamp, Ink = ink,
                        X = R * (_w + 12) - 2, Y = -3,
                        Vx = -4 - R * 4, Vy = 6 + R * 4,
                        Max = 14, Phase = R * 6 });
                }
                break;

            case "rise":
                // Rising stamps spawn 3 per second for smoke, 7 for flames and 2.2 otherwise;
                // flames also live shorter, 0.5 to 0.8 s.
                if (from.Count > 0 && Chance(e.Kind == "smoke" ? 3 : e.Kind == "flames" ? 7 : 2.2f, dt))
                {
                    var at = Pick(from);
                    // Born one pixel above the picked body pixel.
                    _live.Add(new P { Kind = "stamp", Stamp = stamp, Ink = ink,
                        X = at.X, Y = at.Y - 1,
                        Vx = (R - 0.5f) * 4, Vy = -(7 + R * 5),
                        Max = e.Kind == "flames" ? 0.5f + R * 0.3f : 1.1f + R * 0.5f, Phase = R * 6 });
                }
                break;

            case "drift":
                if (from.Count > 0 && Chance(4, dt))
                {
                    var at = Pick(from);
                    // Drift heads left at 8 to 14 px/s while creeping up 1 to 4 px/s.
                    _live.Add(new P { Kind = "stamp", Stamp = stamp, Ink = ink,
                        X = at.X, Y = at.Y,
                        Vx = -(8 + R * 6), Vy = -(1 + R * 3),
                        Max = 0.8f + R * 0.4f, Phase = R * 6 });
                }
                break;

            case "pop":
                if (from.Count > 0 && Chance(2.5f, dt))
                {
                    var at = Pick(from);
                    // The launch angle is straight up plus or minus 1.2 radians at 14 px/s, and
                    // Move then pulls it down.
                    var a = -MathF.PI / 2 + (R - .5f) * 2.4f;
                    _live.Add(new P { Kind = "stamp", Stamp = stamp, Ink = ink,
                        X = at.X, Y = at.Y,
                        Vx = MathF.Cos(a) * 14, Vy = MathF.Sin(a) * 14,
                        Max = 0.55f + R * 0.25f, Phase = R * 6 });
                }
                break;

            case "float":
                if (from.Count > 0 && Chance(3, dt))
                {
                    var at = Pick(from);
                    // Float has no sideways speed; it climbs 3 to 6 px/s while Move adds a small
                    // sway.
                    _live.Add(new P { Kind = "stamp", Stamp = stamp, Ink = ink,
                        X = at.X, Y = at.Y, Vy = -(3 + R * 3),
                        Max = 1.2f + R * 0.6f, Phase = R * 6 });
                }
                break;
        }
    }

    /// <summary>A stamp's colours: the effect's own, else the stamp's base,
    /// a light shade and two dark ones.</summary>
    private static Color[] Ink(SkinEffect e, SkinStamp stamp)
    {
        // Declared colours are used as given, in order, for the codes '1', '2' and up.
        if (e.Colours.Length > 0)
        {
            return e.Colours.Select(SkinFx.ColorOf).ToArray();
        }
        var colour = SkinFx.ColorOf(stamp.Colour);
        // Without declared colours, codes '1' to '4' get the base, a shade 55% toward white, and
        // two shades darkened by 35% and 60%.
        return [colour, colour.Lerp(Colors.White, .55f), colour.Darkened(.35f), colour.Darkened(.6f)];
    }

    private static void Move(P p, float dt)
    {
        // Every "stamp" particle is created in Spawn with its Stamp set.
        switch (p.Stamp!.Motion)
        {
            case "fall":
                p.X += (p.Vx + MathF.Sin(p.Life * 2.2f + p.Phase) * 6) * dt;
                p.Y += p.Vy * dt;
                break;
            case "rise":
                p.X += (p.Vx + MathF.Sin(p.Life * 5 + p.Phase) * 3) * dt;
                p.Y += p.Vy * dt;
                break;
            case "drift":
                p.X += p.Vx * dt;
                p.Y += p.Vy * dt;
                break;
            case "pop":
                // Gravity of 40 px/s²: at pace 1, a pop launched straight up at 14 px/s peaks
                // after 0.35 s.
                p.Vy += 40 * dt;
                p.X += p.Vx * dt;
                p.Y += p.Vy * dt;
                break;
            case "float":
                p.X += MathF.Sin(p.Life * 3 + p.Phase) * 0.25f;
                p.Y += p.Vy * dt;
                break;
        }
    }

    private static void DrawStamp(P p, int x, int y, Action<int, int, Color> set)
    {
        var stamp = p.Stamp!;
        var frames = stamp.Frames;
        // With "life", the frames play once across the lifespan: 4 frames at Life/Max 0.6 show
        // frame 2, and the last frame holds at the end. Otherwise they loop at 6 per second from a
        // phase-shifted start.
        var frame = stamp.Animate == "life"
            ? Math.Min(frames.Length - 1, (int)(p.Life / p.Max * frames.Length))
            : ((int)(p.Life * 6 + p.Phase)) % frames.Length;
        // A float twinkles, laying the mark aside for a beat every so often.
        if (stamp.Motion == "float" && (int)(p.Life * 8 + p.Phase * 3) % 7 == 0)
        {
            return;
        }
        // A frame is a list of rows with one character per pixel; the first row's width and the
        // row count centre it on the particle.
        var rows = frames[frame];
        var left = x - rows[0].Length / 2;
        var top = y - rows.Length / 2;
        for (var ty = 0; ty < rows.Length; ty++)
        {
            for (var tx = 0; tx < rows[ty].Length; tx++)
            {
                var code = rows[ty][tx];
                // '.' leaves the pixel transparent.
                if (code == '.')
                {
                    continue;
                }
                // 'w' is white, and a digit n picks Ink[n - 1], with digits past the end clamped
                // to the last colour.
                var colour = code == 'w' ? Colors.White : p.Ink[Math.Min(code - '1', p.Ink.Length - 1)];
                set(left + tx, top + ty, colour);
            }
        }
    }

    /// <summary>An aura: a pulsing halo ring just outside the body, with a
    /// faint dotted second ring when the pulse is strong.</summary>
    private void Aura(Action<int, int, Color> set, Color colour, float pace, float strength)
    {
        // Anything outside the cell counts as empty.
        bool Solid(int x, int y) => x >= 0 && y >= 0 && x < _w && y < _h && _solid[y * _w + x];
        var time = _time * pace;
        // The pulse swings from 0 to 1 and back every π/2, about 1.57 s, at pace 1.
        var pulse = (MathF.Sin(time * 4) + 1) / 2;
        var dim = colour.Lerp(new Color("0a0014"), 0.55f);
        // Ticks 8 times per paced second and shifts the dotted pattern.
        var frame = (int)(time * 8);

        // One ring just outside the body — crisp, like a glow from inside it.
        // Everything outside the cell reads as empty, so the ring wraps the
        // cell's edges too.
        for (var y = -2; y < _h + 2; y++)
        {
            // The scan reaches two pixels past each edge so that both rings can wrap a body
            // touching the cell border.
            for (var x = -2; x < _w + 2; x++)
            {
                if (Solid(x, y))
                {
                    continue;
                }
                if (Solid(x - 1, y) || Solid(x + 1, y) || Solid(x, y - 1) || Solid(x, y + 1))
                {
                    // In the strong half of the pulse the ring is solid and full colour; otherwise
                    // every other pixel shows in the dim shade, and because the checkerboard
                    // shifts each tick, the dots march.
                    if (((x + y + frame) & 1) == 1 || pulse > 0.5f)
                    {
                        set(x, y, new Color(pulse > 0.5f ? colour : dim, 0.85f * strength));
                    }
                    continue;
                }
                // Two pixels out: a faint dotted second ring that only the
                // strong part of the pulse draws, so the halo breathes outward.
                if (pulse > 0.6f && (x + y & 1) == 0 &&
                    (Solid(x - 2, y) || Solid(x + 2, y) || Solid(x, y - 2) || Solid(x, y + 2)))
                {
                    set(x, y, new Color(dim, 0.7f * strength));
                }
            }
        }
    }
}
