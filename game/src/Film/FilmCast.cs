using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace TorsaTec.Game.Film;

/// <summary>
/// The cast, as billboarded characters. The trainer is a dark silhouette of one painted person;
/// every other figure is its own sprite sheet, drawn at whichever of its eight facings the camera sees.
/// </summary>
public sealed partial class FilmCast : Node3D
{
    private static float Pixel => 1f / 12;
    private readonly List<Body> _pool = [];
    private sealed class Body { public required Sprite3D Node; public SpriteSet Set; public string Who = ""; public string Anim = ""; }
    private readonly Dictionary<Texture2D, Texture2D> _white = [];

    public void Show(IReadOnlyList<FilmActor> cast, double k, Camera3D camera, Color hourTint,
        Func<float, float, float, Vector3> place, Func<float, float, float, Vector3> facing, double clock = 0)
    {
        while (_pool.Count < cast.Count) _pool.Add(Make());
        var right = camera.GlobalBasis.X;
        var fwd = camera.GlobalBasis.Z;
        for (var i = 0; i < _pool.Count; i++)
        {
            var body = _pool[i];
            if (i >= cast.Count) { body.Node.Visible = false; continue; }
            var actor = cast[i];
            var (_, x, y, z, anim, bob, scale, (at, hit)) = KeyAt(actor, k);
            if (anim == "hide") { body.Node.Visible = false; continue; }
            // "Action!N..." names its swing; the part before the "!" names the sheet
            var s = anim.IndexOf('!');
            var bang = s >= 0;
            var key = bang ? anim[..s] : anim;
            var strike = bang && int.TryParse(anim.AsSpan(s + 1), out var n) ? n : -1;
            body.Node.Visible = true;
            body.Node.GlobalPosition = place(x, y, z);
            body.Node.Modulate = actor.Tint is { } tint ? new Color(tint) : hourTint;
            if (actor.Flicker > 0)
            {
                // the hot ones FLICKER, at nothing in particular: a heat mirage, a guttering flame,
                // a gust over grass. A steady glow reads as a lantern. So the tint swells and dips
                // with the run's own clock, however fast it happens to be played
                var tc = (float)clock;
                // With Flicker at 1 the two waves and the -0.04 offset keep the multiplier between
                // about 0.82 and 1.10; the per-index phase keeps neighbours out of step.
                var pulse = 1f + actor.Flicker * (0.09f * Mathf.Sin(tc * 9f + i * 1.7f) + 0.05f * Mathf.Sin(tc * 21 + i * 2.3f) - 0.04f);
                var base_ = body.Node.Modulate;
                body.Node.Modulate = new Color(base_.R * pulse, base_.G * pulse, base_.B * pulse, base_.A);
            }
            // a body is not bound to one figure: the same index is trainer today, but a sailor the run after
            if (body.Who != actor.Who) { body.Set = actor.Who == "trainer" ? null : SpriteSet.Get(actor.Who); body.Who = actor.Who; body.Anim = ""; }
            var set = body.Set;
            // Lookup order is the actor's own set, then a film sheet by name, then the set's walk
            // or idle; only when all three miss, as for the trainer, is the silhouette drawn.
            var anim_ = set?[key] ?? FilmSheets.Get(actor.Who, key) ?? set?.First("Walk", "Idle");
            if (anim_ == null) { DressTrainer(body, actor.Scale); continue; }
            var tex = hit ? White(anim_.Texture) : anim_.Texture;
            if (hit) body.Node.Modulate = Colors.White;  // the strip's own ink carries it - tinting it as well can leave it dark on dark
            // a new sprite face is a new GPU upload, so set it only when it differs
            if (body.Node.Texture != tex) body.Node.Texture = tex;
            body.Anim = anim;
            body.Node.PixelSize = Pixel * actor.Scale * (set == null ? TrainerSize : 1);
            body.Node.Offset = new Vector2(0, set?.FeetBelowCentre ?? anim_.FrameHeight / 2f); // between the feet
            var fa = facing(x, y, bob);                                                        // which way they are facing...
            var dx = fa.Dot(right); var dz = fa.Dot(fwd);
            // Atan2 gives the camera-relative heading in degrees; dividing by 45 and rounding
            // picks one of eight sectors, and the double modulo folds negatives, so -135° gives
            // -3, then 5.
            var row_ = ((int)Mathf.Round(Mathf.RadToDeg(Mathf.Atan2(dx, dz)) / 45) % 8 + 8) % 8;   // ...which of eight rows that is, and...
            // A sheet with fewer than eight rows falls back to its last row rather than reading
            // outside the texture.
            if (row_ >= anim_.Rows) row_ = Math.Min(row_, anim_.Rows - 1);
            // Keys are timed in seconds and frame durations in sixtieths, so 0.5 s past the
            // animation's start at scale 1 is tick 30; before the start it stays at zero.
            var kt = Math.Max(0, k - at) * 60 * scale;                                             // ...which of its frames, now, since the animation began
            // A swing plays once and holds its last frame, where an unmarked animation goes
            // through FrameAt.
            var frame = bang && kt >= anim_.TotalDuration ? anim_.Durations.Length - 1 : anim_.FrameAt(kt);
            if (strike >= 0) frame = Math.Min(frame, Math.Min(strike, anim_.Durations.Length - 1));   // a swing holds at its named frame
            body.Node.RegionRect = anim_.Region(frame, row_);
        }
    }

    // A struck sheet: its dark ink kept, everything else flashed white - built once per sheet.
    private Texture2D White(Texture2D sheet)
    {
        if (_white.TryGetValue(sheet, out var t)) return t;
        var img = sheet.GetImage();
        // A .res texture may be stored compressed, and its pixels cannot be read or written that way.
        // Decompressing here makes them readable whatever the importer chose; the palette strips
        // (uncompressed RGBA) are untouched by it.
        img.Decompress();
        img.Convert(Image.Format.Rgba8);
        for (var y = 0; y < img.GetHeight(); y++)
            for (var x = 0; x < img.GetWidth(); x++)
            {
                var c = img.GetPixel(x, y);
                // Half-transparent pixels are cut out, matching the sprite's Discard alpha cut;
                // only near-black ink survives as a dark outline.
                img.SetPixel(x, y, c.A <= .5f ? Colors.Transparent
                    : c.Luminance < .16f ? new Color(.10f, .08f, .12f, 1) : Colors.White);
            }
        // Cached by sheet, so the per-pixel pass runs once per sheet and not on every struck
        // frame.
        return _white[sheet] = ImageTexture.CreateFromImage(img);
    }

    /// <summary>One camera-facing sprite per actor, each its own node, kept between frames.</summary>
    private Body Make()
    {
        var s = new Sprite3D { RegionEnabled = true, PixelSize = Pixel,
            Billboard = BaseMaterial3D.BillboardModeEnum.FixedY, AlphaCut = SpriteBase3D.AlphaCutMode.Discard,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest, Shaded = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On };
        AddChild(s);
        return new Body { Node = s };
    }

    const float TrainerSize = 1.6f;   // the trainer, against the sprite game's NPCs - a story is about a person

    private Texture2D _trainer;            // one frame of a painted person, as a dark silhouette
    private float _trainerFeet;
    private void DressTrainer(Body body, float scale)
    {
        // The silhouette is built once and shared by every trainer body; a fixed seed makes it the
        // same person every run.
        if (_trainer == null)
        {
            var book = PeopleKit.Book();
            if (book != null)
            {
                var person = TorsaTec.Art.People.PeoplePainter.Pick(book, new TorsaTec.Art.Rng(7), "calm", "roar")
                    with { Posture = "standing" };
                var (tex, frames, rows, _) = PeopleKit.Strip(book, person);
                var img = tex.GetImage(); var w = tex.GetWidth() / frames; var h = tex.GetHeight() / rows;
                var one = img.GetRegion(new Rect2I(0, 0, w, h)); one.Convert(Image.Format.Rgba8);
                for (var ry = 0; ry < h; ry++) for (var rx = 0; rx < w; rx++)
                {
                    var c = one.GetPixel(rx, ry);
                    one.SetPixel(rx, ry, c.A > .5f ? new Color(.11f, .10f, .14f, 1) : Colors.Transparent);
                }
                _trainer = ImageTexture.CreateFromImage(one);
                _trainerFeet = h / 2f;
            }
        }
        // Without a people book there is no trainer texture, and the body keeps whatever it last
        // showed.
        if (_trainer == null) return;
        body.Node.Texture = _trainer;
        body.Node.RegionRect = new Rect2(Vector2.Zero, _trainer.GetSize());
        body.Node.PixelSize = Pixel * TrainerSize * scale;
        body.Node.Offset = new Vector2(0, _trainerFeet);
        body.Node.Modulate = Colors.White;
    }

    /// <summary>
    /// The actor's pose at k, inbetweened: (t, x, y, z, animation, bob, scale). An actor past its last
    /// key holds where it stands - and one with no keys at all is not there.
    /// </summary>
    public static (double t, float x, float y, float z, string anim, float bob, float scale, (double at, bool hit)) KeyAt(FilmActor actor, double k)
    {
        var key = actor.Keys;
        // An actor with no keys comes back as "hide", which Show treats as invisible.
        if (key.Count == 0) return (k, 0, 0, 0, "hide", 0, 1, (0, false));
        var b = 0;
        while (b + 1 < key.Count && ReadKey(key[b + 1]).t <= k) b++;
        var (t0, x0, y0, z0, anim, bob0, scale, hit) = ReadKey(key[b]);
        var start = b;
        while (start > 0 && ReadKey(key[start - 1]).a == anim) start--;   // an animation is timed from the key where it began
        var turnAt = ReadKey(key[start]).t;
        // Past the last key, or exactly on a key, the pose is held unblended.
        if (b + 1 >= key.Count || k <= t0) return (k, x0, y0, z0, anim, bob0, scale, (turnAt, hit));
        var (t1, x1, y1, z1, _, bob1, _, _) = ReadKey(key[b + 1]);
        // The floor on the gap keeps two keys with the same time from dividing by zero; u runs 0
        // to 1, so halfway between keys at 2 and 4 with k = 3 gives u = 0.5.
        var u = (float)((k - t0) / Math.Max(1e-6, t1 - t0));
        return (k, Mathf.Lerp(x0, x1, u), Mathf.Lerp(y0, y1, u), Mathf.Lerp(z0, z1, u), anim, Mathf.Lerp(bob0, bob1, u), scale, (turnAt, hit));
    }

    // One key: [t, x, y, z?, animation?, bob?, scale?, hit?]
    internal static (double t, float x, float y, float z, string a, float bob, float scale, bool hit) ReadKey(JsonElement[] e) =>
        (e[0].GetDouble(), e[1].GetSingle(), e[2].GetSingle(), e.Length > 3 ? e[3].GetSingle() : 0, e.Length > 4 ? e[4].GetString() ?? "Idle" : "Idle",
         e.Length > 5 ? e[5].GetSingle() : 0, e.Length > 6 ? e[6].GetSingle() : 1,
         e.Length > 7 && e[7].GetSingle() > .5f);
}
