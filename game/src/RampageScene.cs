using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

using static SignatureArt;

/// <summary>
/// Rampage: the racer rears up in a fury and rams a rival off the track in the close cut, then
/// charges along a rail yard in the wide cut, throwing three rivals off the sidings as it passes.
/// </summary>
public sealed class RampageScene : CutawayScene {
  private sealed record Look(int Texel, int CloudTop, Vector2 Nose, Vector2 Crown);
  // nose and crown are fractions of the frame's stand box
  private static readonly Dictionary<string, Look> Looks = new() {
    ["nidoran-m"] = new(10, 6, new Vector2(0.95f, 0.66f), new Vector2(0.62f, 0.08f)),
    ["nidorino"] = new(8, 7, new Vector2(0.95f, 0.62f), new Vector2(0.7f, 0.12f)),
    ["nidoking"] = new(6, 8, new Vector2(0.86f, 0.3f), new Vector2(0.74f, 0.04f)),
  };
  private static readonly float[] Snorts = [0.5f, 0.63f, 0.74f];
  private static readonly float[] Paws = [0.52f, 0.66f];
  private const float FullSeconds = 3.4f;
  private const float Bump = 0.28f;
  private const float Fury = 0.4f;
  private const float Charge = 0.8f;
  private const float Ram = 0.9f;
  // the yard's pan, px per second
  private const float Fly = 110f;
  // parallax rates: sky, far sheds, mid poles, near foreground
  private const float SkyRate = 0.1f, FarRate = 0.3f, MidRate = 0.6f, NearRate = 1.4f;
  private const float PanMost = 258.50003f;

  private Vector2I _v1, _o2;
  private int _w1, _h1, _feet1, _width2, _height2;
  private ImageTexture _far1, _ground1, _sky2, _far2, _mid2, _ground2;
  private static readonly Color[] Dawn = [Rgb(150, 160, 188), Rgb(184, 186, 204), Rgb(218, 204, 204), Rgb(236, 220, 208)];
  private static readonly Color Sun = Rgb(252, 236, 220), Fog = Rgb(232, 228, 230);
  private static readonly Color Shed = Rgb(158, 162, 184), ShedDark = Rgb(140, 144, 168), ShedLit = Rgb(176, 178, 198);
  private static readonly Color[] Wagons = [
    Rgb(150, 98, 88), Rgb(104, 122, 112), Rgb(128, 116, 106), Rgb(112, 108, 132),
  ];
  private static readonly Color Roof = Rgb(96, 94, 104), Wheel = Rgb(58, 56, 64);
  private static readonly Color Pole = Rgb(100, 90, 84), Wire = Rgb(90, 86, 92);
  private static readonly Color Ballast = Rgb(146, 134, 124), BallastNear = Rgb(128, 116, 106), Grit = Rgb(112, 102, 94),
    GritLit = Rgb(178, 168, 156);
  private static readonly Color Sleeper = Rgb(96, 70, 54), SleeperDark = Rgb(70, 50, 40), Rail = Rgb(118, 118, 128),
    RailLit = Rgb(222, 224, 232);
  private static readonly Color Post = Rgb(64, 62, 70), Stop = Rgb(240, 64, 40), Go = Rgb(90, 236, 130);
  private static readonly Color Weed = Rgb(84, 104, 70), WeedDark = Rgb(60, 76, 52), Cabinet = Rgb(70, 76, 86);
  // the rival's body and its outline
  private static readonly Color Rival = Rgb(66, 70, 90), RivalRim = Rgb(206, 210, 224);
  private static readonly Color Rage = Rgb(236, 36, 28), RageTint = Rgb(196, 16, 16);
  private static readonly Color Steam = Rgb(246, 246, 250), Dust = Rgb(170, 156, 142), Daze = Rgb(255, 230, 110);
  private static readonly MoveSheet SwaggerSheet = new("PRAS-Swagger"), StrikeSheet = new("PRAS-Strike");
  protected override bool Load() => Looks.TryGetValue(Species, out Look look)
    && SwaggerSheet.Sheet != null && StrikeSheet.Sheet != null
    ? (_look = look, true).Item2 : false;
  private Look _look;
  public override int CloseTexel => _look.Texel;
  public override Color NameEdge => Rgb(120, 20, 40);

  public override CutawayCue[] Cues => [
    CutawayCue.Sound(0.030f, "DUN_Tile_Step", 0.35f), CutawayCue.Sound(0.160f, "DUN_Tile_Step", FarRate),
    CutawayCue.Sound(0.260f, "DUN_Hit_Neutral", 0.7f), CutawayCue.Sound(0.340f, "DUN_Bounced", Fury),
    CutawayCue.Sound(Fury, "DUN_Rage", MidRate), CutawayCue.Cry(0.46f, 1f),
    CutawayCue.Sound(Snorts[0], "DUN_Mist", FarRate), CutawayCue.Sound(Paws[0], "DUN_Dig", FarRate),
    CutawayCue.Sound(Snorts[1], "DUN_Mist", FarRate), CutawayCue.Sound(Paws[1], "DUN_Dig", FarRate),
    CutawayCue.Sound(Snorts[2], "DUN_Mist", FarRate),
    CutawayCue.Sound(Charge, "DUN_Stomp", 0.55f), CutawayCue.Sound(0.880f, "DUN_Head_Smash", 0.65f),
    CutawayCue.Sound(1.0900f, "DUN_Stomp", Fury), CutawayCue.Sound(Hits[0] - 0.020f, "DUN_Hit_Neutral", MidRate),
    CutawayCue.Sound(1.770f, "DUN_Attack_Up", 0.5f), CutawayCue.Sound(Hits[0] + Flight, "DUN_Bounced", 0.35f),
    CutawayCue.Sound(Hits[1] - 0.020f, "DUN_Hit_Neutral", MidRate), CutawayCue.Sound(Hits[1] + Flight, "DUN_Bounced", 0.35f),
    CutawayCue.Sound(Hits[2] - 0.020f, "DUN_Hit_Neutral", MidRate), CutawayCue.Sound(ExitFrom, "DUN_Speed_Up", 0.5f),
    CutawayCue.Sound(Hits[2] + Flight, "DUN_Bounced", FarRate),
  ];

  public override void Bake(Vector2I cells) {
    _v1 = CloseCells(cells);
    _o2 = LayoutAt(cells);
    _width2 = cells.X + 4;
    _height2 = cells.Y + 4;
    BakeClose();
    BakeYard();
  }

  private float Truck(float t) {
    // rolls at 0.7w a second, eases off over 0.12s after Bump, and speeds up again after Charge
    float speed = _w1 * 0.7f, low = Mathf.Clamp((t - Bump) / 0.12f, 0f, 1f);
    // Past Bump the speed falls linearly to zero over 0.12s; low - low²/2 integrates that ramp, so
    // the eased stretch adds at most speed * 0.06 and x then holds still until Charge.
    float x = speed * Mathf.Min(t, Bump) + speed * 0.12f * (low - low * low / 2f);
    // The charge accelerates quadratically: 0.1s past Charge adds 0.03w, 0.5s adds 0.75w.
    if (t > Charge) x += _w1 * 3f * (t - Charge) * (t - Charge);
    return x;
  }
  private void BakeClose() {
    int w = _w1 = _v1.X + 2, h = _h1 = _v1.Y + 2;
    _feet1 = (int)(h * 0.84f);
    int sky = (int)(h * 0.64f);
    // The baked strips must cover the whole close cut's scroll, so the travel at StageFrom sizes
    // them, with two pixels to spare for rounding.
    float travel = Truck(StageFrom) + 2f;
    // A fixed seed keeps the sheds, wagons and grit the same on every bake, so a rebake at a new
    // size gives the same yard.
    System.Random rand = new(34);
    // far (0.4): sky, sun, sheds and a rake of wagons
    SignatureArt.Bake far = new(w + (int)(travel * 0.4f) + 4, h);
    far.Gradient(0, sky + 1, Dawn);
    int dr = Math.Max(3, h / 10);
    far.Oval((int)(w * 0.72f) - dr, (int)(h * 0.22f) - dr, (int)(w * 0.72f) + dr, (int)(h * 0.22f) + dr, Sun);
    Sheds(far, rand, sky - (int)(h * 0.08f), h * FarRate, h / 40f);
    // The rake is drawn after the sheds and consumes the same random stream, so reordering these
    // calls changes both layers.
    Rake(far, rand, sky + 1, h * 0.2f, h * 0.5f, far.Width);
    _far1 = far.Texture();
    // ground (1): ballast and the siding the racer runs along
    SignatureArt.Bake ground = new(w + (int)travel + 4, h);
    Ground(ground, rand, sky, h, h / 40f);
    Track(ground, _feet1, Math.Max(2, h / 36), Math.Max(5, h / 9));
    _ground1 = ground.Texture();
  }
  private void BakeYard() {
    Vector2I o = _o2;
    int h = _height2;
    System.Random rand = new(33);
    // sky (0.1)
    SignatureArt.Bake sky = new(_width2 + 25 + 4, h);
    sky.Gradient(0, o.Y + 58 + 2, Dawn);
    sky.Oval(o.X + 222, o.Y + 14, o.X + 236, o.Y + 28, Sun);
    // below the horizon the sky strip is plain ballast
    for (int y = o.Y + 58 + 2; y < h; y++) for (int x = 0; x < sky.Width; x++) sky.Put(x, y, Ballast);
    _sky2 = sky.Texture();
    // far (0.3): low sheds
    SignatureArt.Bake far = new(_width2 + 77 + 4, h);
    Sheds(far, rand, o.Y + 58 - 6, 34f, 1);
    _far2 = far.Texture();
    // mid (0.6): a rake of wagons under overhead catenary poles and wires
    SignatureArt.Bake mid = new(_width2 + 155 + 4, h);
    Rake(mid, rand, o.Y + 58, 18f, 40f, mid.Width);
    // Poles stand every TrackFar pixels; the loop runs one span past the width so the last wire
    // still has a pole to hang from.
    for (int x = 20; x < mid.Width + TrackFar; x += TrackFar) {
      int top = o.Y + 6;
      for (int y = top; y < o.Y + 58; y++) { mid.Put(x, y, Pole); mid.Put(x + 1, y, Mix(Pole, Fog, FarRate)); }
      for (int dx = -3; dx <= 4; dx++) mid.Put(x + dx, top + 2, Pole);
      for (int dx = -2; dx <= 3; dx++) mid.Put(x + dx, top + 5, Pole);
      foreach (int drop in (int[])[2, 5]) for (int dx = 0; dx < TrackFar; dx++) {
        float u = dx / (float)TrackFar;
        // The sag is 24·u·(1−u), deepest at mid-span: 6 pixels below the crossbar where u is 0.5.
        mid.Put(x + dx, top + drop + (int)(24 * u * (1 - u)), Wire);
      }
    }
    _mid2 = mid.Texture();
    // ground (1): ballast and four sidings
    SignatureArt.Bake near = new(_width2 + 258 + 8, h);
    Ground(near, rand, o.Y + 58, h, 1);
    Track(near, o.Y + TrackFar, 1, 4);
    Track(near, o.Y + TrackOwn, 1, 6);
    Track(near, o.Y + TrackNear, 2, 7);
    // The fourth siding sits 30 pixels below TrackNear, which no runner lands on; it only fills
    // the foreground.
    Track(near, o.Y + TrackNear + 30, 2, 8);
    _ground2 = near.Texture();
  }
  private const int TrackFar = 70, TrackOwn = 100, TrackNear = 128, Yard = 58;
  private const int Vein = 0, CloudFrom = 5, Burst = 13, Bang = 3;

  private static void Sheds(SignatureArt.Bake b, System.Random r, int foot, float tall, float u) {
    // Starting at a random negative x hides the left edge of the first building off the strip.
    for (int x = -r.Next(20); x < b.Width;) {
      int kind = r.Next(4);  // 0 a platform on posts, else a shed with a stepped roof
      int width = (int)((26 + r.Next(30)) * u);
      int high = (int)(tall * (0.45f + 0.5f * (float)r.NextDouble()));
      if (kind == 0) {
        // a walkable platform on posts instead of a wall
        int w = (int)(12 * u), top = (int)(high * 0.5f);
        for (int y = foot - top; y < foot; y++) {
          b.Put(x + 1, y, ShedDark); b.Put(x + w - 2, y, ShedDark);
          if ((y & 3) == 0) for (int dx = 1; dx < w - 1; dx++) b.Put(x + dx, y, ShedDark);
        }
        for (int y = foot - high; y < foot - top; y++) for (int dx = 0; dx < w; dx++)
          b.Put(x + dx, y, dx == 0 ? ShedLit : Shed);
        for (int dx = -1; dx <= w; dx++) b.Put(x + dx, foot - high - 1, ShedDark);
        x += w + (int)(6 * u);
        continue;
      }
      for (int y = foot - high; y < foot; y++) for (int dx = 0; dx < width; dx++) b.Put(x + dx, y, Shed);
      int step = Math.Max(3, (int)(7 * u));
      for (int dx = 0; dx < width; dx++) {
        // The roof rises in a sawtooth that repeats every step pixels, peaking at two thirds of
        // step.
        int rise = dx % step * step / Math.Max(1, step) * 2 / 3;
        for (int y = foot - high - rise; y < foot - high; y++) b.Put(x + dx, y, Shed);
        b.Put(x + dx, foot - high - rise, dx % step == step - 1 ? ShedDark : ShedLit);
      }
      for (int dx = 3; dx + 2 < width; dx += Math.Max(4, (int)(6 * u))) for (int y = foot - high + 3;
        y < foot - high + 3 + Math.Max(1, (int)(2 * u)); y++)
          for (int dy = 0; dy < Math.Max(1, (int)(2 * u)); dy++) b.Put(x + dx + dy, y, ShedDark);
      // Half the sheds get a two-pixel chimney, 10u pixels tall, at their right end.
      if (r.Next(2) == 0) for (int dy = foot - high - (int)(10 * u); dy < foot - high; dy++) {
        b.Put(x + width - 4, dy, ShedDark); b.Put(x + width - 3, dy, ShedDark);
      }
      x += width + r.Next((int)(4 * u) + 1);
    }
  }
  private static void Rake(SignatureArt.Bake b, System.Random r, int rail, float high, float length, int width) {
    int n = 0;
    for (float x = -r.Next((int)length); x < width; n++) {
      // The coat may repeat or skip a colour, since n plus a random 0 or 1 picks the index; the
      // fog mix keeps every wagon pale against the near layers.
      Color coat = Mix(Wagons[(n + r.Next(2)) % Wagons.Length], Fog, FarRate);
      int x0 = (int)x, x1 = (int)(x + length), y0 = (int)(rail - high), y1 = (int)(rail - high * 0.2f);
      for (int y = y0; y < y1; y++) for (int dx = x0; dx < x1; dx++)
        b.Put(dx, y, (dx - x0) % Math.Max(3, (int)(length / 8)) == 0 ? Mix(coat, Wheel, 0.25f) : coat);
      for (int dx = x0 - 1; dx <= x1; dx++) {
        b.Put(dx, y0 - 1, Roof);
        b.Put(dx, y0, Mix(Roof, Fog, FarRate));  // a paler line under the roof
      }
      int mid = (int)(x + length * 0.4f), pitch = (int)(length * 0.2f);
      for (int y = y0 + 2; y < y1; y++) { b.Put(mid, y, Mix(coat, Wheel, 0.5f)); b.Put(mid + pitch, y, Mix(coat, Wheel, 0.5f)); }
      int wheelR = Math.Max(1, (int)(high * 0.12f));
      foreach (float fx in (float[])[0.15f, 0.3f, 0.7f, 0.85f])
        b.Oval((int)(x + length * fx) - wheelR, rail - 2 * wheelR, (int)(x + length * fx) + wheelR, rail, Wheel);
      for (int dx = x0; dx < x1; dx++) b.Put(dx, y1, Wheel);  // the running board the trolleys roll on
      x += length + Math.Max(2, length / 10);
    }
  }
  private static void Ground(SignatureArt.Bake b, System.Random r, int top, int bottom, float u) {
    // ballast fading into the fog at the back, scattered with grit
    b.Gradient(top, bottom, [Mix(Ballast, Fog, FarRate), Ballast, BallastNear]);
    // Grit density is one speck per 14 pixels of ground area, about a third of them lit.
    for (int i = 0; i < b.Width * (bottom - top) / 14; i++) {
      b.Put(r.Next(b.Width), top + r.Next(bottom - top), r.Next(3) == 0 ? GritLit : Grit);
    }
  }
  /// <summary>
  /// A siding: slanted sleepers at a steady pitch, then a rail along each edge of the sleepers.
  /// </summary>
  private static void Track(SignatureArt.Bake b, int feet, int rail, int sleeper) {
    // The gap between sleepers is half a sleeper, at least two pixels: a 6-pixel sleeper gives a
    // 9-pixel pitch.
    int pitch = sleeper + Math.Max(2, sleeper / 2);
    for (int x = 0; x < b.Width; x += pitch) {
      for (int y = feet - sleeper / 2 - 1; y <= feet + sleeper / 2; y++)
        for (int dx = 0; dx < Math.Max(2, sleeper / 2); dx++)
          b.Put(x + dx + (y - feet) / 3, y,
            dx == 0 || y == feet + sleeper / 2 ? SleeperDark : Sleeper);
    }
    for (int x = 0; x < b.Width; x++) {
      int near = feet - sleeper / 2;
      b.Put(x, near - 1, RailLit);
      for (int i = 0; i < rail; i++) b.Put(x, near + i, Rail);
      int far = feet + sleeper / 2 - rail;
      b.Put(x, far - 1, RailLit);
      for (int i = 0; i < rail; i++) b.Put(x, far + i, Rail);
      // A dark line under the far rail separates it from the sleeper ends.
      b.Put(x, far + rail, SleeperDark);
    }
  }


  // ── the cabin —— shared between the two cuts ────────────────────────
  /// <summary>A point given as a fraction of a frame's stand box, floored to a whole pixel.</summary>
  private Vector2 OnIt(int frame, Vector2 at, Vector2 k) {
    Rect2 box = Sprite.Bounds(frame);
    // Flooring keeps attached effects on whole pixels so they do not shimmer against the sprite.
    return (at + box.Position + box.Size * k).Floor();
  }

  /// <summary>The racer's frame, tilted about its feet, ringed in a red glow when glow is above
  /// zero.</summary>
  private void DrawRacer(CanvasItem c, int frame, Vector2 at, float tilt, float glow) {
    // The pivot is the middle of the bottom edge, so tilting keeps the feet planted.
    Vector2 pivot = at + new Vector2(Sprite.Size.X / 2f, Sprite.Size.Y);
    if (glow > 0)
      foreach (Vector2 dir in (Vector2[])[Vector2.Left, Vector2.Right, Vector2.Up, Vector2.Down])
        Sprite.DrawTurned(c, frame, at + dir, Rage with { A = glow }, tilt, pivot + dir, true);
    Sprite.DrawTurned(c, frame, at, Colors.White, tilt, pivot);
  }

  /// <summary>The rival drawn by hand: an outline pass and a body pass of body, head, ears and
  /// pumping legs, then the horn.</summary>
  private static void RivalShape(PixelPen pen, Vector2 feet, float s, int step, float angle) {
    Vector2 mid = feet + new Vector2(0, -12 * s);
    // The rim pass must come first: the body pass overpaints all but its one-pixel upward fringe.
    foreach ((Vector2 shift, Color rim) in new[] { (new Vector2(0, -1), RivalRim), (Vector2.Zero, Rival) }) {
      // the outline pass sits a pixel up, then the body is drawn over it
      Vector2 P(float x, float y) => (mid + shift + new Vector2(x, y).Rotated(angle) * s).Floor();
      pen.Polygon([P(-11, -3), P(-8, -6), P(4, -7), P(10, -5), P(11, 0), P(8, 4), P(-8, 4), P(-11, 1)], rim);
      pen.Polygon([P(8, -6), P(13, -10), P(18, -8), P(19, -3), P(14, -1), P(9, -2)], rim);
      pen.Polygon([P(10, -8), P(11, -13), P(14, -10)], rim);
      pen.Polygon([P(14, -9), P(17, -13), P(17, -8)], rim);
      int thick = Math.Max(1, (int)(2.5f * s));
      pen.Line(P(-10, -2), P(-15, -6 + 2 * step), rim, Math.Max(1, (int)(1.5f * s)));  // the down ear
      foreach ((float x, int phase) in new[] { (-7f, 0), (-4f, 1), (5f, 1), (8f, 0) }) {
        // Opposite legs share a phase, so the front and back pairs swap each step.
        bool forward = (phase + step) % 2 == 0;   // legs pump in pairs
        pen.Line(P(x, 3), P(x + (forward ? 3 : -3), 11), rim, thick);
      }
    }
    {
      Vector2 P(float x, float y) => (mid + new Vector2(x, y).Rotated(angle) * s).Floor();
      pen.Dot(P(16, -6), RivalRim, Math.Max(1, (int)s));  // the horn
    }
  }

  /// <summary>A puff of steam from the nose: three discs drifting up and fading over 0.35s.</summary>
  private static void Snort(PixelPen pen, Vector2 nose, float age, float u) {
    if (age < 0 || age >= 0.35f) return;
    float rise = age / 0.35f;
    for (int i = 0; i < 3; i++) {
      // Each of the three discs sits three pixels further out; the outer ones spread apart
      // vertically as rise grows.
      Vector2 o = (nose + new Vector2(4 + 10 * rise + 3 * i, 2 + 4 * rise + (i - 1) * 2 * rise) * u).Floor();
      pen.Disc(o, (1 + 2.5f * rise - .5f * i) * u, Steam with { A = .85f * (1 - rise) });
    }
  }

  /// <summary>Dust kicked off a foot: a tuft thrown back and six grit chunks arcing out, over
  /// 0.4s.</summary>
  private static void Kick(PixelPen pen, Vector2 foot, float age, float u, int seed) {
    // Fury doubles here as the dust's 0.4s lifetime.
    if (age < 0 || age >= Fury) return;
    float t = age / Fury;
    Vector2 tuft = (foot + new Vector2(-6 * t, -3 * t) * u).Floor();
    pen.Disc(tuft, (2 + 4 * t) * u, Dust with { A = .6f * (1 - t) });
    for (int i = 0; i < 6; i++) {
      float dx = -(6 + 14 * SpeedFx.Hash(seed, i)), dy = -(10 + 14 * SpeedFx.Hash(seed, i + 9));
      // Grit falls under gravity: 60·age² pulls the chunks back down after they fly up.
      pen.Dot((foot + new Vector2(dx * age * 3, dy * age * 3 + 60 * age * age) * u).Floor(),
        (i % 2 == 0 ? Grit : GritLit) with { A = 1 - t }, Math.Max(1, (int)u));
    }
  }

  /// Where the racer stands in the close cut, its tilt and its glow.
  private (Vector2 at, float tilt, float glow) CloseRacer(float t) {
    float ground = _w1, roll = ground * 0.36f;
    float tilt = 0, glow = 0, bob = 0;
    // it bobs as it walks in
    if (t < Bump) bob = -Mathf.Abs(Mathf.Sin(t * 16)) * 2;
    // after the bump it eases five pixels on, rocking
    float board = (t - Bump) / 0.25f;
    if (board >= 0 && board < 1) {
      roll += 5 * SignatureArt.EaseOut(board);
      // The rock reuses Bump as its amplitude, a 0.28-radian peak halfway through the quarter
      // second.
      tilt = Bump * Mathf.Sin(board * Mathf.Pi);
    } else if (board >= 1) roll += 5;
    float rage = SignatureArt.EaseOut((t - Fury) / 0.15f);
    // the fury: it rears back, trembles and glows
    if (t >= Fury && t < Charge) { tilt += 0.1f * rage; roll += SignatureArt.Step(t, 30) % 2 == 0 ? .5f : -.5f; glow = rage * (.45f + .25f * Mathf.Sin(t * 30)); }
    // rampage: it drops onto its feet and charges
    if (t >= Charge) {
      float push = t - Charge;
      // Up to Ram it eases in by Bump times the width, then runs on at half a width per second
      // from there.
      roll += push < Ram - Charge ? ground * Bump * SignatureArt.EaseIn(push / (Ram - Charge)) : ground * Bump + ground * 0.5f * (t - Ram);
      tilt = 0.14f; glow = .7f; bob = -Mathf.Abs(Mathf.Sin(t * 20)) * 2;
    }
    return (new Vector2(Mathf.Round(roll - Sprite.Size.X / 2f), _feet1 - Sprite.Size.Y + 1 + Mathf.Round(bob)), tilt, glow);
  }
  /// Where the rival is in the close cut: running in to the bump, pushed ahead after it, then
  /// thrown up and away by the ram.
  private (Vector2 at, float tilt, int step) CloseRival(float t) {
    // feet sits three pixels below the racer's feet line; to is where the pushed rival stops,
    // Flight widths beyond the bump point.
    float ground = _w1, feet = _feet1 + 3, to = ground * 0.36f + ground * Flight;
    // Before the bump the rival closes at 2.2 widths a second, reaching 0.41w at Bump and so
    // starting the push where it ended.
    if (t < Bump) return (new Vector2(ground * 0.36f - (Bump - t) * 2.2f * ground + ground * 0.05f, feet),
                          0, SignatureArt.Step(t, 14) % 2);
    if (t < Ram) return (new Vector2(Mathf.Lerp(ground * 0.41f, to, SignatureArt.EaseOut((t - Bump) / 0.35f)), feet),
                          t < 0.63f ? -0.08f : 0, SignatureArt.Step(t, t < 0.63f ? 14 : 6) % 2);
    float rush = t - Ram; // thrown: up and back down in an arc, spinning
    // The arc peaks 0.34h above the feet at about 0.375s, spinning back 9 radians a second.
    return (new Vector2(to + Ram * ground * rush, feet - (1.8f * _h1 * rush - 2.4f * _h1 * rush * rush)), -9 * rush, 1);
  }
  public override void PaintClose(CanvasItem c, float t) {
    PixelPen pen = Pen(c);
    float roll = Truck(t);
    // The red wash fades in over 0.25s from Fury.
    float iv = t < Fury ? 0 : Mathf.Clamp((t - Fury) / 0.25f, 0f, 1f);
    float rage = Mathf.Max(1f, _h1 / 40f); // the close cut's unit, h / 40
    // far (0.4): sky, sun, sheds and the rake, then drifting fog bands over them
    c.DrawTexture(_far1, new Vector2(-Mathf.Round(roll * 0.4f), 0));
    int rows = 3;
    for (int i = 0; i < rows; i++) {
      float y = _h1 * (0.38f + 0.12f * i);
      pen.Box(new Rect2(0, Mathf.Round(y), _w1, Mathf.Round(_h1 * 0.08f)),
        Fog with { A = .22f + .06f * Mathf.Sin(t * 2f + i) });
    }
    // ground (1): the siding, then the red wash of the fury
    c.DrawTexture(_ground1, new Vector2(-Mathf.Round(roll), 0));
    // After the ram the wash drops from full strength to half over a quarter second and stays
    // there.
    if (iv > 0) pen.Box(new Rect2(0, 0, _w1, _h1), RageTint with { A = .26f * iv * (t >= Ram ? Mathf.Max(.5f, 1 - (t - Ram) * 2) : 1) });
    // the racer, with the swagger cloud over its crown from the fury to the ram
    var (at, cabinTilt, glow) = CloseRacer(t);
    int frame = SignatureArt.Step(t, 20);
    Vector2 crown = OnIt(frame, at, _look.Crown), nose = OnIt(frame, at, _look.Nose);
    float poseT = t - Fury - 0.04f;
    if (poseT >= 0 && t < Charge + 0.1f) {
      // Cloud frames count from 5 up to the species' CloudTop, one every 0.06s, then from 0.7s
      // frames 11 and 12 close it out.
      int pose = 5 + Math.Min(_look.CloudTop - 5, (int)(poseT / 0.06f));
      if (t >= 0.7f) pose = 11 + Math.Min(1, (int)((t - Charge + 0.1f) / 0.1f));
      SwaggerSheet.Draw(c, pose, crown + new Vector2(-8 * rage, 12 * rage), 60);
    }
    var (rv, rivalTilt, rivalStep) = CloseRival(t);
    // The rival is scaled by the racer's frame height against a 34-pixel reference.
    float rs = Sprite.Bounds(0).Size.Y / 34f;
    // Before the ram the rival is drawn under the racer; after it, RivalShape draws it again
    // below, above the burst.
    if (t < Ram) RivalShape(pen, rv, rs, rivalStep, rivalTilt);
    // dust off each paw strike, and a steady kick through the charge
    foreach (float p in Paws) Kick(pen, at + new Vector2(Sprite.Bounds(frame).Position.X + 4 * rage, Sprite.Size.Y),
      t - p, rage, (int)(p * 100));
    if (t >= Charge) {
      // PosMod restarts a fresh kick every 0.12s through the charge.
      Kick(pen, at + new Vector2(Sprite.Bounds(frame).Position.X, Sprite.Size.Y), Mathf.PosMod(t - Charge, 0.12f), rage,
        SignatureArt.Step(t, 8));
    }
    DrawRacer(c, frame, at, cabinTilt, glow);
    foreach (float st in Snorts) Snort(pen, nose, t - st, rage);
    // the swagger mark over the crown until the charge
    if (t >= 0.5f && t < Charge)
      SwaggerSheet.Draw(c, 0, crown + new Vector2(4 * rage, -2 * rage + SignatureArt.Step(t, 6) % 2), 48);
    // the bump's strike at the racer's front
    float bump = t - Bump;
    if (bump >= 0 && bump < 0.12f) StrikeSheet.Draw(c, bump < 0.06f ? 0 : 21, (at + new Vector2(Sprite.Bounds(frame).Position.X + 2, Sprite.Size.Y * 0.55f)).Floor(), 48);
    float rush = t - Ram;
    if (rush >= 0) {
      if (rush < 0.16f) {
        Vector2 bang = (nose + new Vector2(4 * rage, 0)).Floor();
        SwaggerSheet.Draw(c, 13, bang, 48);
        StrikeSheet.Draw(c, rush < 0.08f ? 3 : 4, bang, 48);  // the ram's burst at the nose
      }
      RivalShape(pen, rv, rs, rivalStep, rivalTilt);  // the rival thrown over the burst
    }
    // speed streaks through the charge
    if (t >= Charge) for (int i = 0; i < 6; i++) {
      float ry = Mathf.Round(_h1 * (.25f + SkyRate * i));
      float rx = Mathf.PosMod(SpeedFx.Hash(i, 7) * _w1 - (t - Charge) * _w1 * 3, _w1 * 1.2f) - _w1 * SkyRate;
      Vector2 a = new(Mathf.Round(rx), ry), b = new(Mathf.Round(rx) + _w1 * .15f, ry);
      pen.Line(a, b, Colors.White with { A = .5f }, 1);
    }
  }
  public override Vector2I CloseView(float t) {
    float bump = t - Bump, rush = t - Ram;
    // Outside the first 0.1s after the bump and 0.15s after the ram the view sits at its resting
    // offset of one pixel.
    if (!(bump >= 0 && bump < 0.1f || rush >= 0 && rush < 0.15f)) return new Vector2I(1, 1);
    int j = Jolt(1);
    return new Vector2I(1 + (SignatureArt.Step(t, 30) % 2 == 0 ? j : -j), 1 + (SignatureArt.Step(t, 30) % 3 == 0 ? j : -j));
  }
  // ── yard ────────────────────────────────────────────────
  private static readonly float[] Hits = [1.42f, 2.08f, 2.68f];
  /// <summary>
  /// Each rival's landing line: TrackFar tumbles it back, TrackNear throws it forward.
  /// </summary>
  private static readonly int[] Lands = [TrackFar, TrackNear, TrackFar];
  private const float Flight = 0.42f;
  private const float RivalPace = 30f;
  private const float RivalSize = 1.2f;
  private static readonly float[] Signals = [150f, 330, 520];
  /// <summary>
  /// The pan begins at StageFrom; at Fly 110px/s, PanMost 258.5 matches 2.35s of it.
  /// </summary>
  private static float Pan(float t) => Fly * Math.Max(0, t - StageFrom);
  /// The racer's course across the yard: a steady walk with a bob and a slight rock, then the
  /// exit's dash.
  private static (Vector2 at, float tilt) Course(float t) {
    float b = t - StageFrom, x = t - ExitFrom;
    // 100 is the racer's own line, the same y the rivals run on before a hit.
    Vector2 p = new(56 + 34f * b, 100 - Mathf.Abs(Mathf.Sin(t * 13)) * 3);
    if (x > 0) p.X += 160 * x + 700 * x * x;
    return (p, .05f * Mathf.Sin(t * 13));
  }
  /// <summary>
  /// The contact point is the front edge of frame 0's stand box, where the racer is at that rival's
  /// hit time.
  /// </summary>
  private float Contact(int i) { var (span, _) = Course(Hits[i]); Rect2 box = Sprite.Bounds(0); return span.X - Sprite.Size.X / 2f + box.End.X; }
  private (Vector2 at, float tilt, int step, bool axis) Runner(int i, float t) {
    float cross = Hits[i], strike = Contact(i) + 12 * RivalSize;
    float d = t - cross;
    // Before the hit the rival runs ahead of the contact point, closing at RivalPace until they
    // meet exactly at Hits[i].
    if (d < 0) return (new Vector2(strike - RivalPace * d, 100), 0, SignatureArt.Step(t, 10 + i) % 2, false);
    int far = Lands[i] == TrackFar ? -1 : 1;
    if (d < Flight) {
      float m = d / Flight;
      // The flight lifts 30 pixels at its middle above the straight line to the landing track,
      // turning three quarters of a turn, backward for the far track.
      return (new Vector2(strike + RivalPace * d, Mathf.Lerp(100, Lands[i], m) - 120 * m * (1 - m)),
        far * m * 2 * Mathf.Pi * .75f, 1, false);
    }
    float a = d - Flight;
    // Once landed the rival stays on its track and scrolls off with the pan.
    return (new Vector2(strike + RivalPace * Flight - Fly * a, Lands[i]), 0, 0, true);
  }
  public override void PaintStage(CanvasItem c, float t) {
    Vector2I o = _o2;
    PixelPen pen = Pen(c);
    float pan = Pan(t);
    c.DrawTexture(_sky2, new Vector2(-Mathf.Round(pan * SkyRate), 0));
    c.DrawTexture(_far2, new Vector2(-Mathf.Round(pan * FarRate), 0));
    // a fog band over the far sheds
    for (int y = o.Y + 34; y < o.Y + 58; y++)
      pen.Box(new Rect2(0, y, _width2, 1), Fog with { A = FarRate * (1 - Mathf.Abs(y - (o.Y + 48)) / 16f) });
    c.DrawTexture(_mid2, new Vector2(-Mathf.Round(pan * MidRate), 0));
    // ballast fading at its back edge
    for (int y = o.Y + 58 - 10; y < o.Y + 58 + 8; y++)
      pen.Box(new Rect2(0, y, _width2, 1), Fog with { A = 0.32f * (1 - Mathf.Abs(y - (o.Y + 58)) / 10f) });
    c.DrawTexture(_ground2, new Vector2(-Mathf.Round(pan), 0));
    var (span, cabinTilt) = Course(t);
    span += o;
    float near = span.X;
    // signal posts along the track, turning green once the racer is past
    foreach (float cx0 in Signals) {
      float cx = Mathf.Round(o.X + cx0 - pan);
      if (cx < -6 || cx > _width2 + 6) continue;
      int top = o.Y + 86;
      pen.Box(new Rect2(cx, top - 24, 2, 24), Post);
      pen.Box(new Rect2(cx - 2, top - 32, 6, 9), Post);  // the arm carrying the head
      // The lamp turns green once the racer's x passes the post.
      bool go = near > cx;
      Color lamp = go ? Go : Stop;
      pen.Disc(new Vector2(cx + 1, go ? top - 25 : top - 29), 4, lamp with { A = .25f });
      pen.Box(new Rect2(cx, top - (go ? 26 : 30), 2, 2), lamp);
    }
    // the runners, back to front
    var order = new List<(float y, int rival)>();
    for (int i = 0; i < Hits.Length; i++) order.Add((Runner(i, t).at.Y, i));
    // The half pixel sorts the racer just after rivals still on line 100, so it draws over them.
    order.Add((100 + 0.5f, -1));  // the cabin sorts beside rivals that just landed on the same line
    order.Sort((a, b) => a.y.CompareTo(b.y));
    int step = SignatureArt.Step(t, 24);
    Vector2 cabin = new(Mathf.Round(span.X - Sprite.Size.X / 2f), Mathf.Round(span.Y) - Sprite.Size.Y + 1);
    foreach (var (_, rival) in order) if (rival >= 0) {
      var (p, cross, rivalStep, dazed) = Runner(rival, t);
      p += o;
      // Runners more than 40 pixels off either side are skipped; the sprite fits within that.
      if (p.X < -40 || p.X > _width2 + 40) continue;
      RivalShape(pen, p.Floor(), RivalSize, rivalStep, cross);
      if (dazed) // three stars circling the head once it has landed
        for (int i = 0; i < 3; i++) {
          float a = t * 7 + i * 2 * Mathf.Pi / 3;
          pen.Dot((p + new Vector2(14 * RivalSize + 6 * Mathf.Cos(a), -24 * RivalSize + 2 * Mathf.Sin(a))).Floor(), Daze, 1);
        }
    } else {
      // a faint red glow around the racer
      Vector2 c0 = span + new Vector2(0, -Sprite.Size.Y * .45f), r0 = new Vector2(Sprite.Size.X * .45f, Sprite.Size.Y * .45f);
      pen.Oval(c0, r0, Rage with { A = .1f });
      var box = Sprite.Bounds(step);
      Kick(pen, cabin + new Vector2(box.Position.X + 2, Sprite.Size.Y), Mathf.PosMod(t, .16f), 1, SignatureArt.Step(t, 6));
      DrawRacer(c, step, cabin, cabinTilt, .5f + .2f * Mathf.Sin(t * 24));
      Vector2 nose = OnIt(step, cabin, _look.Nose);
      Snort(pen, nose, Mathf.PosMod(t - StageFrom, .36f), 1);
      SwaggerSheet.Draw(c, 0, OnIt(step, cabin, _look.Crown) + new Vector2(6, -4 + SignatureArt.Step(t, 6) % 2), 48);
    }
    // the burst over each contact, and dust where each rival lands
    for (int i = 0; i < Hits.Length; i++) {
      float since = t - Hits[i];
      if (since >= 0 && since < 0.16f) {
        // The burst scrolls left with the pan from the contact point, about 45% up the racer's
        // frame.
        Vector2 bang = new Vector2(o.X + Contact(i) - Fly * since, span.Y - Sprite.Bounds(0).Size.Y * 0.45f).Floor();
        SwaggerSheet.Draw(c, 13, bang, 48, false, 0, 96, Colors.White with { A = 0.8f });
        StrikeSheet.Draw(c, since < 0.08f ? 3 : 4, bang, 48);
      }
      float land = since - Flight;
      if (land >= 0 && land < Fury) {
        // The landing spot is sampled at the moment of touchdown and scrolled by hand afterwards.
        Vector2 foot = Runner(i, Hits[i] + Flight).at + o;
        // two puffs either side of the landing, drifting with the pan
        Kick(pen, foot - new Vector2(Fly * land, 0), land, 1, i + 40);
        Kick(pen, foot + new Vector2(16 - Fly * land, 0), land, 1, i + 50);
      }
    }
    // the foreground: cabinets and weed tufts at the near rate, one per 26px tile
    for (int k = Mathf.FloorToInt(pan * NearRate / 26) - 1; k <= Mathf.CeilToInt((pan * NearRate + _width2) / 26) + 1; k++) {
      float dx = Mathf.Round(o.X + k * 26 + 10 * SpeedFx.Hash(k, 61) - pan * NearRate);
      float baseY = _height2;
      if (SpeedFx.Hash(k, 62) < .18f) {
        pen.Box(new Rect2(dx, baseY - 16, 12, 16), Cabinet);
        pen.Box(new Rect2(dx, baseY - 16, 12, 1), Mix(Cabinet, Fog, .5f));
      } else for (int i = 0; i < 4; i++)
        pen.Line(new Vector2(dx + i * 2, baseY),
          new Vector2(dx + i * 2 + (i - 1.5f) * 2, baseY - 6 - 5 * SpeedFx.Hash(k, i)),
          i % 2 == 0 ? Weed : WeedDark, 1);
    }
    // low fog drifting across the near ground
    for (int i = 0; i < 4; i++) {
      // The fog wraps over the width plus 120 and is shifted 60 left, so each 80-pixel oval leaves
      // fully before it reappears.
      float x = Mathf.PosMod(i * 110 - pan * 1.2f - t * 12, _width2 + 120) - 60;
      Vector2 cp = new(Mathf.Round(x), o.Y + 140 + 12 * (i % 2)), r = new(40, 5);
      pen.Oval(cp, r, Fog with { A = .16f });
    }
  }
  public override Vector2I StageView(float t) {
    foreach (float h in Hits) {
      float since = t - h;
      if (since >= 0 && since < 0.12f)
        return new Vector2I(Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 2 : -2),
          Jolt(SignatureArt.Step(t, 30) % 3 == 0 ? 1 : -1));
    }
    return Vector2I.Zero;
  }
  /// The card slides in from the right over 0.12s, jolts as it lands, and slides off again at
  /// the exit.
  public override Vector2 CardShift(float t, Vector2 screen) {
    float inT = t - CardFrom;
    float x = (screen.X + 50) * (1 - SignatureArt.EaseIn(inT / 0.12f));
    float y = 0;
    // FarRate doubles here as the jolt window's end: the shake runs from 0.12s to 0.3s and dies
    // down linearly over those 0.18s.
    if (inT >= 0.12f && inT < FarRate) {
      float u = 1 - (inT - 0.12f) / 0.18f;
      x += Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 12 : -12) * u;
      y += Jolt(SignatureArt.Step(t, 30) % 3 == 0 ? 6 : -6) * u;
    }
    // Before ExitFrom the exit ease adds nothing; after it the card slides a full screen width
    // right over 0.2s.
    return new Vector2(Snap(x + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), Snap(y));
  }
  public override float Flash(float t) {
    if (t >= Bump && t < 0.32f) return Bright(.2f);
    if (t >= Ram && t < 0.95f) return Bright(.25f);
    return 0;
  }
}
