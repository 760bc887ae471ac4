using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art.Dressing;
using TorsaTec.Game.Hd2d;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D {
    /// <summary>A spot beside home, inside the wild band, for a watcher to stroll to and back; home itself if none is free.</summary>
    private Vector3 Stroll(RandomNumberGenerator rng, Vector3 home, System.Collections.Generic.List<Vector3> taken) {
        float side = rng.Randf() < 0.5f ? -1 : 1;
        // One try on a random side, then one on the other.
        for (int left = 0; left < 2; left++) {
            float x = home.X + side * rng.RandfRange(0.9f, Seat),
                  z = Mathf.Clamp(home.Z + rng.RandfRange(-.4f, .4f), WildFar, WildNear);
            // Home itself is left out of taken, so its own spot does not block the stroll.
            if (Livable(x, z, 0.45f, taken.Where(t => t != home).ToList()))
                return new Vector3(x, WildGround(x, z), z);
            side = -side;
        }
        return home;
    }

    /// <summary>A soft cap three to seven and a half above the ground, clear of the stands and of what is already placed.</summary>
    private Vector3? Crown(RandomNumberGenerator rng, float x0, float x1, float f, System.Collections.Generic.List<Vector3> taken) {
        if (_open == null) return null;
        for (int tries = 0; tries < 60; tries++) {
            // The spread around f widens with each failed try. By try 50 it is ±0.72, still
            // clamped to 4%..96% of the stretch.
            float x = Mathf.Lerp(x0, x1, Mathf.Clamp(f + rng.RandfRange(-.12f, .12f) * (1f + tries / 10f), .04f, .96f)),
                  z = Mathf.Lerp(WildNear, WildFar, rng.Randf());
            if (_open.Crown(x, z) is not float y || y - _open.Height(x, z) < 3.2f || y - _open.Height(x, z) > CrownHigh || UnderStands(new Vector3(x, 0, z)) || taken.Any(t => new Vector2(t.X - x, t.Z - z).Length() < 1f))
                continue;
            return new Vector3(x, y, z);
        }
        return null;
    }

    /// <summary>Open water on either side of the track, clear of what is already placed — or, where a lake may be made, a dry spot off the course within the track's depth, flagged as a new lake.</summary>
    private (Vector3 Series, bool Ducks)? Water(RandomNumberGenerator rng, float x0, float x1, float f, bool lake, System.Collections.Generic.List<Vector3> taken) {
        float X(int tries) => Mathf.Lerp(x0, x1, Mathf.Clamp(f + rng.RandfRange(-.12f, .12f) * (1f + tries / 6f), .04f, .96f));
        bool Crowded(float x, float z) => taken.Any(t => new Vector2(t.X - x, t.Z - z).Length() < 1.5f);
        for (int tries = 0; _open != null && tries < 30; tries++) {
            // Even tries look just beyond the near edge of the track, and odd tries look in the
            // wild band.
            float x = X(tries), z = tries % 2 == 0 ? TrackNearZ + Mathf.Lerp(SwimNear, 6.5f, rng.Randf()) : Mathf.Lerp(WildNear, WildFar, rng.Randf());
            if (_open.Water(x, z) is float ly && Hd2dCurve.Squeeze(new Vector3(x, 0, z)) >= KerbWidth && !Crowded(x, z))
                return (new Vector3(x, ly, z), false);
        }
        if (!lake) return null;
        for (int tries = 0; tries < 30; tries++) {
            float x = X(tries), z = Mathf.Lerp(TrackFarZ + 1.5f, TrackNearZ - 1.5f, rng.Randf());
            var at = new Vector3(x, 0, z);
            // A new lake sits on the ground height, since there is no water there yet.
            if (Hd2dCurve.Squeeze(at) >= KerbWidth && !Hd2dCurve.BetweenLegs(at) && !Crowded(x, z)) return (new Vector3(x, HeightAt(x, z), z), true);
        }
        return null;
    }

    /// <summary>A little darker in the middle and soft at the edge, so it reads as a shadow and not a rectangle.</summary>
    private static MeshInstance3D WildShadow(float size, float dark) {
        // One material and gradient are built once and shared by every shadow.
        if (_shadowMaterial == null) {
            var material = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha };
            material.AlbedoTexture = new GradientTexture2D {
                Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(.5f, .5f), FillTo = new Vector2(1f, .5f),
                Width = LadderWide, Height = LadderWide,
                Gradient = new Gradient { Colors = new[] { new Color(0f, 0f, 0f, 1f), new Color(0f, 0f, 0f, .6f), new Color(0f, 0f, 0f, 0f) }, Offsets = new[] { 0f, .5f, 1f } }
            };
            material.VertexColorUseAsAlbedo = false; material.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
            _shadowMaterial = material;
        }
        var node = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(size, size * .6f) }, MaterialOverride = _shadowMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        // The shared material is fully opaque in the middle. Per-node transparency sets how dark
        // each shadow is, so dark = 0.4 gives a transparency of 0.6.
        node.Transparency = 1f - dark;
        return node;
    }

    /// <summary>The fine thread a hanging one dangles from, reaching up above it.</summary>
    private static MeshInstance3D SilkThread(float length) {
        _silkMaterial ??= new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color("e8e4d8") };
        // The thread is never shorter than KerbTurning.
        return new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.035f, Mathf.Max(KerbTurning, length), 0.035f) }, MaterialOverride = _silkMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
    }

    /// <summary>Moves the wild ones for this frame by camera, racers and clock, snapping to twelve steps a second when pixel-drawn.</summary>
    public void AnimateWild(double t, Camera3D camera, Color tint, bool skyShot, System.Collections.Generic.IReadOnlyList<Vector2> racers = null, float sharpTop = .4f) {
        if (_wild.Count == 0) return;
        float cam = Hd2dCurve.Unwarp(camera.GlobalPosition).X;
        // When pixel-drawn, the clock is floored to twelfths of a second, so every wild one moves
        // in the same steps. For example, t = 1.30 becomes 15/12 = 1.25.
        float snap = PixelCanvas.On ? Mathf.Floor((float)t * 12f) / 12f : (float)t;
        var shade = tint * new Color(.92f, .92f, .92f, 1);
        foreach (WildOne w in _wild) {
            float p = snap + w.Phase;
            Vector3 position = w.Home;
            SpriteAnim anim = w.Anim;
            int row = 0;
            bool shown = true;
            float lift = 0;
            switch (w.Does) {
            case WildDoes.Watch: {
                // The cycle lasts ten to just under fourteen seconds, set by the phase. Each even
                // segment walks Home to Away and each odd one walks back. For the first 72% of a
                // segment it stands at the start, glancing between 35% and 55%.
                float cycle = 10 + (w.Phase % 4), j = p / cycle; int seg = Mathf.FloorToInt(j); float k = j - seg;
                Vector3 from = seg % 2 == 0 ? w.Home : w.Away, to = seg % 2 == 0 ? w.Away : w.Home;
                if (k < 0.72f || from == to) { position = from; row = k > .35f && k < .55f ? w.Glance : w.Facing; }
                else {
                    // This is smoothstep, so the walk eases in and out. With k = 0.86, the raw f
                    // is 0.5 and the eased f stays 0.5. Near either end the eased value flattens
                    // toward 0 or 1.
                    float f = (k - .72f) / (1 - .72f); f = f * f * (3 - 2 * f);
                    position = from.Lerp(to, f); row = to.X > from.X ? 2 : 6;
                    if (w.Moving != null) anim = w.Moving;
                }
                break;
            }
            case WildDoes.Flock: {
                // Takes off once the camera comes within nine of its stretch, and not after it has passed.
                bool near = cam > w.X0 - 9f && cam < w.X1;
                // Since is stamped only once, the first frame the camera is near. It is not
                // cleared when the camera leaves, so a bird that has taken off keeps flying.
                if (near && double.IsNaN(w.Since)) w.Since = t;
                // A clock that ran back sets it down again, ready to take off anew.
                if (!double.IsNaN(w.Since) && t < w.Since) w.Since = double.NaN;
                // The phase staggers take-off by up to 0.6 s, so a flock does not rise as one.
                // Until then it sits slightly sunk at -0.2.
                float n = double.IsNaN(w.Since) ? 0 : (float)(t - w.Since) - w.Phase % .6f;
                if (n <= 0) { lift = -.2f; row = w.Facing; }
                else {
                    // The climb speeds up with the square of the time. It also drifts back in Z
                    // and sideways by a phase-chosen amount between -1.3 and +1.3 per second.
                    lift = n * n * .8f + n * Seat;
                    position.Z -= n * 2.4f; position.X += n * (w.Phase % 2 - 1) * 1.3f;
                    row = 4; if (w.Moving != null) anim = w.Moving;
                    // Six seconds after take-off it is hidden for good, until the clock runs back.
                    shown = n < 6;
                }
                break;
            }
            case WildDoes.Hover: lift = BoardFloor + .9f * (w.Phase % 1) + KerbRise * Mathf.Sin(p * 1.7f); position.X += .7f * Mathf.Sin(p * .37f); row = w.Facing; break;
            case WildDoes.Hang: lift = OuterRise * Mathf.Sin(p * 1.1f); position.X += SlopeStones * Mathf.Sin(p * 1.1f); break;
            case WildDoes.Swim: {
                lift = -.2f + .06f * Mathf.Sin(p * 2.1f); position.X += .3f * Mathf.Sin(p * .5f);
                row = Mathf.Sin(p * .5f + 1.57f) > 0 ? 2 : 6;
                if (w.Ducks) {
                    // dips under while a racer is close by, taking about a third of a second either way; the step is capped at a second between frames
                    bool close = racers != null && racers.Any(r => { float d0 = w.Home.X - r.X; return d0 > TownFront && d0 < DuckNear && Mathf.Abs(r.Y - w.Home.Z) < 1.8f; });
                    // On the first frame, or after the clock ran back, the step counts as a full
                    // second. That snaps Dip straight to its target instead of easing.
                    float dt0 = double.IsNaN(w.Last) || t < w.Last ? 1f : Mathf.Min((float)(t - w.Last), 1f); w.Last = t;
                    // A rate of dt/0.35 takes Dip from 0 to 1 in 0.35 s of clock time.
                    w.Dip = Mathf.MoveToward(w.Dip, close ? 1f : 0, dt0 / .35f);
                    // It sinks up to 0.9 and is hidden once almost fully under.
                    lift -= w.Dip * .9f; shown = w.Dip < .95f;
                }
                break;
            }
            case WildDoes.High: {
                // Sets off with the sky shot once the camera is within forty of its stretch; a clock that ran back lets it set off again.
                bool near = cam > w.X0 - 40f && cam < w.X1 + 40f;
                if (!double.IsNaN(w.Since) && t < w.Since) w.Since = double.NaN;
                bool launch = double.IsNaN(w.Since) && near && skyShot;
                // TakeFlight runs only on the frame Since is first stamped. A rewind clears Since,
                // so the next sky shot plans a fresh path.
                if (launch) { w.Since = t; TakeFlight(w, camera, sharpTop); }
                float reached = double.IsNaN(w.Since) ? float.PositiveInfinity : (float)(t - w.Since) * HighSpeed;
                // Shown only over the first hundred and five of its flight.
                bool shownStill = reached < 105f;
                w.Node.Visible = shownStill; w.Shadow.Visible = shownStill;
                // A flier that is done or never launched skips all placing below. The shared show
                // and hide at the loop's end would otherwise override this.
                if (!shownStill) continue;
                Vector3 at = w.From + w.Way * reached;
                // Never below the ground or water under it or just ahead of it.
                float under = float.MinValue;
                // This samples four points: here and 3, 6 and 9 further along its way. The flier
                // then never dips into ground or water it is about to reach.
                for (int k = 0; k <= 3; k++) {
                    Vector3 a = at + w.Way * (9f * k / 3);
                    under = Mathf.Max(under, WildGround(a.X, a.Z));
                    if (_open?.Water(a.X, a.Z) is float w3) under = Mathf.Max(under, w3);
                }
                float off = w.CapFrom, limit = w.CapTo;
                // The cap moves from CapFrom to CapTo by progress along the path, clamped to 0..1.
                // Reach is at least 1, so this never divides by zero. The target stays at least
                // 1.5 over what lies under it and never below Floor.
                float along = Mathf.Lerp(off, limit, Mathf.Clamp((at - w.From).Dot(w.Way) / w.Reach, 0f, 1f)),
                      target = Mathf.Max(Mathf.Max(under + 1.5f, w.Floor), Mathf.Min(under + Mathf.Lerp(3.2f, HighUp, Mathf.Clamp(reached / 105f, 0f, 1f)), along)),
                      gap = launch || double.IsNaN(w.Last) || t < w.Last ? 0f : Mathf.Min((float)(t - w.Last), 1f);
                w.Last = t;
                // On launch it appears straight at the target height. After that it closes at most
                // 4 per second of clock, with the step capped at one second.
                w.Alt = launch ? target : Mathf.MoveToward(w.Alt, target, 4f * gap);
                w.Node.Position = Hd2dCurve.Warp(new Vector3(at.X, w.Alt + .35f * Mathf.Sin(p * 1.7f), at.Z));
                w.Node.RegionRect = w.Anim.Region(FrameAt(w.Anim, p), Mathf.Min(2, w.Anim.Rows - 1));
                w.Node.Modulate = shade;
                float gnd = WildGround(at.X, at.Z);
                if (_open?.Water(at.X, at.Z) is float wat && wat > gnd) gnd = wat;
                w.Shadow.Position = Hd2dCurve.Warp(new Vector3(at.X, gnd + OuterRise, at.Z));
                w.Shadow.Scale = Vector3.One * w.Span;
                continue;
            }
            }
            w.Node.Visible = shown;
            // The shadow is dropped once the lift reaches 3, so it isn't left lying far below.
            if (w.Shadow != null) w.Shadow.Visible = shown && lift < 3;
            if (!shown) continue;
            if (w.Node.Texture != anim.Texture) w.Node.Texture = anim.Texture;
            w.Node.RegionRect = anim.Region(FrameAt(anim, p), Mathf.Min(row, anim.Rows - 1));
            w.Node.Modulate = shade;
            // Hanging and swimming ones keep the height stored in Home. All others follow the
            // ground under where they are now.
            float ground = w.Does is WildDoes.Hang or WildDoes.Swim ? position.Y : WildGround(position.X, position.Z);
            w.Node.Position = Hd2dCurve.Warp(new Vector3(position.X, ground + lift, position.Z));
            if (w.Shadow != null) {
                w.Shadow.Position = Hd2dCurve.Warp(new Vector3(position.X, ground + .03f, position.Z));
                // The shadow spreads by 12% for each unit of lift. At a lift of 2 it is 1.24 times
                // its size.
                w.Shadow.Scale = Vector3.One * (1 + Mathf.Max(0, lift) * .12f);
            }
            if (w.Thread is { } thread) { float len = ((BoxMesh)thread.Mesh).Size.Y; thread.Position = Hd2dCurve.Warp(new Vector3(position.X, position.Y + lift + len / 2, position.Z)); }
        }
    }

    /// <summary>Sets this one's flight from two points ahead of the camera: where it starts and where it heads, with the height cap at each and a floor over the middle of the track.</summary>
    private void TakeFlight(WildOne w, Camera3D camera, float sharpTop) {
        Vector2 view = camera.GetViewport().GetVisibleRect().Size;
        float row = Mathf.Clamp(sharpTop - .06f, .25f, .45f);
        (Vector3 at, float high) HeadAt(float half, float distance) {
            float x = camera.GlobalPosition.X + half + distance * .06f, z = camera.GlobalPosition.Z - 10 - distance * .02f, frac = Mathf.Clamp(FracAtX(x), 0, 1);
            float y = camera.ProjectPosition(new Vector2(view.X / 2, view.Y * row), camera.Far * .9f).Y + .5f;
            if (TrackFar < TrackNear) for (float f = 0; f <= 1; f += .02f) { float dt = Mathf.Abs(FracAtX(x) - f), ty = TrackYAt(f); if (dt < .12f && Mathf.Abs(ty - y) < TrackNear.Y - TrackFar.Y + .15f) y = Mathf.Max(y, ty + (12 + .5f) / dt); }
            if (CourseLeft.HasValue && CourseRight.HasValue) for (float f = 0; f <= 1; f += CourseStride) {
                float dt = Mathf.Abs(FracAtX(x) - f);
                if (dt >= CourseCenter) continue;
                (Vector3 ax, float sy) = ArgsOf(f); if (ax == default) continue;
                float dx = z - ax.Z, dy = y - ax.Y, slack = CourseArgs is not null ? 0 : 2f;
                float floating = 3.5f + sy * 2.6f, span = Mathf.Sqrt(floating * floating + 15 * 15),
                      bottom = WallTight(dx, dy, 0f, floating - slack, span) ? floating - slack : CourseYAt(f);
                if (dt < CourseCenter * .82f && !WallTight(dx, dy, -.6f, floating + slack, Mathf.Sqrt(floating * floating + .36f))) bottom = Mathf.Min(bottom, dy - Mathf.Max(.4f, Hd2dCurve.WallRadius(dx) / dt));
                float height = y - 12 - bottom;
                if (height > .45f) y -= Mathf.Min(Mathf.Max(0, 2 * Hd2dCurve.WallRadius(dx) / dt - dy), height + 10 - Hd2dCurve.WaterRadius(dx) / dt);
            }
            foreach ((Vector3 ax, _) in Climbs(frac)) {
                if (Mathf.Abs(ax.X - x) < ClimbNearX && Mathf.Abs(ax.Z - z) < ClimbGenerous) continue;
                float dx = z - ax.Z, dy = y - ax.Y - 12, span = Mathf.Sqrt(dx * dx + dy * dy);
                y = Mathf.Max(y, ax.Y + 2 * (ClimbRadius + Hd2dCurve.WallRadius(dz: dx)) * span / Mathf.Abs(dx));
            }
            if (OnOutsideBend(new Vector3(x, y, z))) y = Mathf.Max(y, SlopeTop(x, z) + HangBelow + 1.4f);
            return (new Vector3(x, y, z), Hd2dCurve.WallClear(x, y, z));
        }
        (Vector3 crownAt, float crownHigh) = HeadAt(-.08f, 40f);
        (Vector3 previousAt, float previousHigh) = HeadAt(1.08f, HighFar);
        w.From = new Vector3(crownAt.X, 0, crownAt.Z);
        w.Way = new Vector3(previousAt.X - crownAt.X, 0, previousAt.Z - crownAt.Z).Normalized();
        // Reach is at least 1, so the division by it in AnimateWild stays finite.
        w.Reach = Mathf.Max(1, new Vector2(previousAt.X - crownAt.X, previousAt.Z - crownAt.Z).Length());
        w.CapFrom = crownHigh; w.CapTo = previousHigh;
        // The floor is taken at the middle of the track's depth under the starting point, plus
        // 0.5.
        w.Floor = HeightAt(crownAt.X, (TrackFarZ + TrackNearZ) / 2) + .5f;
    }

    private static string Cameo(string key) {
        // The file is read once. If it is missing, the map stays empty and every key gives null.
        if (_cameos == null) {
            _cameos = new();
            using var f = FileAccess.Open("res://content/pokemon/cameos.json", FileAccess.ModeFlags.Read);
            if (f != null) foreach (var e in System.Text.Json.JsonDocument.Parse(f.GetAsText()).RootElement.GetProperty("cameos").EnumerateArray())
                _cameos[e.GetProperty("key").GetString()] = e.GetProperty("sprite").GetString();
        }
        return _cameos.GetValueOrDefault(key);
    }

    private static int FrameAt(SpriteAnim anim, float t) {
        // Durations are counted in sixtieths of a second. Take durations of [10, 20]: the loop
        // lasts 0.5 s, and t = 0.3 gives step 18, which falls in frame 1. A total of zero is
        // raised to 1 to keep the modulus defined.
        int total = Mathf.Max(1, anim.TotalDuration), step = (int)(Mathf.PosMod(t, total / 60f) * 60);
        for (int k = 0; k < anim.Durations.Length; k++) { step -= anim.Durations[k]; if (step < 0) return k; }
        // Reached only if the durations add up to less than the step.
        return 0;
    }

    // ── what a high flier's course keeps clear of ──

    // How far along the course x lies, 0 at the start line and 1 at the finish.
    private float FracAtX(float x) => x / Mathf.Max(U, Geometry.TotalX * U);

    // The track's far and near edges at the start line.
    private Vector3 TrackFar => new(0f, HeightAt(0f, TrackFarZ), TrackFarZ);
    private Vector3 TrackNear => new(0f, HeightAt(0f, TrackNearZ), TrackNearZ);

    // The track's height, mid-lane, at a share of the course.
    private float TrackYAt(float f) => HeightAt(f * Geometry.TotalX * U, (TrackFarZ + TrackNearZ) / 2f);

    // The course's ends along the run, and the shares it is sampled at and kept clear within.
    private float? CourseLeft => 0f;
    private float? CourseRight => Geometry.TotalX * U;
    private const float CourseStride = 0.05f;
    private const float CourseCenter = 0.1f;

    // The rail's top at a share of the course.
    private float CourseYAt(float f) => TrackYAt(f) + RailHeight;

    // The mid-lane point at a share of the course, and how steeply the bends raise it there.
    private (Vector3, float) ArgsOf(float f)
    {
        float x = f * Geometry.TotalX * U, z = (TrackFarZ + TrackNearZ) / 2f;
        return (new Vector3(x, TrackYAt(f), z), Hd2dCurve.RiseTop(x));
    }

    // The ground kit's open ground, once dressed: with it the flier needs no slack.
    private TorsaTec.Art.Dressing.OpenGround CourseArgs => _open;

    // Whether (dx, dy) from the rail lies within span of it, lifted by lift, below floating.
    private static bool WallTight(float dx, float dy, float lift, float floating, float span)
        => dy < floating && dx * dx + (dy - lift) * (dy - lift) < span * span;

    // The ladders' tops within a tenth of the course of a share, with their slopes.
    private IEnumerable<(Vector3, float)> Climbs(float frac)
    {
        foreach (var (x, _, slope, top) in Ladders())
            if (Mathf.Abs(FracAtX(x) - frac) < 0.1f) yield return (new Vector3(x, top, WallZ), slope);
    }

    private const float ClimbNearX = 1.5f;
    private const float ClimbGenerous = 2f;
    private const float ClimbRadius = 1f;
    private const float HangBelow = 1.2f;

    // Whether a point lies out past the near edge where the course bends back on itself.
    private bool OnOutsideBend(Vector3 p) => Hd2dCurve.Bent && Hd2dCurve.InSwitchback(p.X) && p.Z > TrackNearZ;

    // The country's height under a point of the slope.
    private float SlopeTop(float x, float z) => CountryY(x, z);
}
