using Godot;
using System;
using System.Collections.Generic;

namespace TorsaTec.Game;

using static SignatureArt;

/// Close Combat for the fire-monkey line. In the close-up her flame swells and burns a ragged hole through a
/// paper wall. On the stage she flies out of that hole into a lit hall. She lands, roars, lands a quick
/// flurry of strikes on a wooden training dummy and finishes with a blast that throws its posts and chips
/// apart. The effects come from the PRAS move sheets.
public sealed class CloseCombatFlameScene : CutawayScene {
  private static readonly Vector2 Vp = new Vector2 (160, 58); // the hall's vanishing point
  private static readonly Vector2 Hole = new Vector2 (110, 56); // the burnt hole in the hall's back wall
  private static readonly MoveSheet Strike = new MoveSheet ("PRAS-Strike");
  private static readonly MoveSheet Spin = new MoveSheet ("PRAS-FireSpin");
  private static readonly MoveSheet Shout = new MoveSheet ("PRAS-Roar");
  private static readonly MoveSheet Blast = new MoveSheet ("PRAS-TropKick");
  private static readonly MoveSheet Dust = new MoveSheet ("PRAS-Revenge");

  /// What each evolution uses: close-up texel size, flame palette (normal and shiny), where the flame sits in
  /// the sprite, whether it is a crown, the flame's size and the number of hits.
  private sealed record Look (int Texel, uint[] Flame, uint[] ShinyFlame, Rect2I Region, bool Crown, float Size, int Hits);

  private static readonly Dictionary<string, Look> Looks = new () {
    ["chimchar"] = new Look (12, new uint[] { 0xE63131, 0xFFD631, 0xF06E6E, 0xEF6B6B }, new uint[] { 0xE63142, 0xEFE63A, 0xF78C4A }, new Rect2I (24, 15, 17, 40), false, 0.6f, 6),
    ["monferno"] = new Look (9, new uint[] { 0xCE4219, 0xFFCE42, 0xFFCE47, 0xCF3419, 0xCF2B19 }, new uint[] { 0xE63A42, 0xEFE63A }, new Rect2I (30, 0, 41, 42), false, 0.8f, 8),
    ["infernape"] = new Look (8, new uint[] { 0xE63A42, 0xF78C4A, 0xFFDE4D, 0xE6353E, 0xF88C49, 0xFFDE4A }, new uint[] { 0xE63A42, 0xF78C4A, 0xF7EF9C }, new Rect2I (20, 0, 60, 32), true, 1f, 8),
  };

  // The paper wall, its burn, and the hall's wood, glow and smoke.
  private static readonly Color Paper = Rgb (252, 238, 204);
  private static readonly Color Shadow = Rgb (92, 58, 40);
  private static readonly Color Scorch = Rgb (176, 120, 70);
  private static readonly Color Char = Rgb (52, 28, 18);
  private static readonly Color Ember = Rgb (255, 150, 40);
  private static readonly Color EmberHot = Rgb (255, 222, 120);
  private static readonly Color Wood = Rgb (112, 72, 44);
  private static readonly Color WoodDark = Rgb (70, 42, 26);
  private static readonly Color Gold = Rgb (255, 214, 140);
  private static readonly Color Haze = Rgb (255, 226, 160);
  private static readonly Color Smoke = Rgb (196, 176, 168);

  // Timing: the flame swells, burns through the wall, she lands in the hall, roars, strikes in a flurry and
  // finishes.
  private const float Swell = 0.36f, Through = 0.56f, Land = 1.45f, Roar = 1.5f, Flurry = 1.64f, Finish = 2.36f;
  private const float HitGap = 0.083333336f;

  // The hall in stage pixels: how far it sits lowered, the back wall's ends, top and foot, the dummy and the
  // floor line.
  private const int Crane = 72, WallL = 64, WallR = 256, WallTop = 14, WallFoot = 96, DummyX = 226, Floor = 124;

  // Frames and counts on the effect sheets.
  private const int Star = 0, Explode = 3, Blow = 18, BlastFrom = 12, Puff = 0;

  private static readonly Color DummyWood = Rgb (178, 116, 62), DummyShade = Rgb (124, 76, 40),
    DummyLight = Rgb (208, 150, 86), DummyEdge = Rgb (64, 36, 20);

  private Look _look;
  private BattleSprite _flameOnly;
  private ImageTexture _outside, _paper, _dojo;
  private Rect2?[] _flames = Array.Empty<Rect2?> ();
  private Vector2I _v1, _o2;
  private Vector2 _at1, _sun1;
  private Embers _motes1, _ash1, _motes2, _embers2;
  private (Vector2 Pos, Vector2 Vel, Vector2 Size, Color Color, float From)[] _chips = Array.Empty<(Vector2, Vector2, Vector2, Color, float)> ();

  protected override bool Load () {
    // The scene refuses to load for a species without a Look, or when any effect sheet is missing.
    if (!Looks.TryGetValue (Species, out var look) || SignatureArt.Fire.Sheet == null
      || Strike.Sheet == null || Spin.Sheet == null || Shout.Sheet == null || Blast.Sheet == null
      || Dust.Sheet == null)
      return false;
    _look = look;
    // The shiny palette picks out a different set of flame colours. The same set finds the flame
    // boxes and builds the flame-only sprite.
    var set = new HashSet<uint> (Shiny ? look.ShinyFlame : look.Flame);
    _flames = Sprite.Find (set, look.Region, true);
    _flameOnly = Sprite.Only (set);
    return true;
  }

  public override int CloseTexel => _look.Texel;
  public override Color NameEdge => Rgb (128, 46, 8);

  public override CutawayCue[] Cues => new[] {
    CutawayCue.Sound (0f, "DUN_Focus_Energy", 0.7f),
    CutawayCue.Sound (0.34f, "DUN_Flare_Blitz", 0.85f),
    CutawayCue.Cry (0.41f, 0.9f),
    CutawayCue.Sound (0.54f, "DUN_Ember", 0.8f),
    CutawayCue.Sound (1.08f, "DUN_Aerial_Ace", 0.7f),
    CutawayCue.Sound (1.43f, "DUN_Stomp", 0.75f),
    CutawayCue.Sound (Roar, "DUN_Flame_Wheel", 0.7f),
    CutawayCue.Sound (1.62f, "DUN_Close_Combat", 0.95f),
    CutawayCue.Sound (1.77f, "DUN_Stat_Up", 0.5f),
    CutawayCue.Sound (2.04f, "DUN_Close_Combat", 0.8f),
    CutawayCue.Sound (2.34f, "DUN_Rock_Smash", 0.95f),
    CutawayCue.Sound (2.38f, "DUN_Flare_Blitz", 0.6f),
    CutawayCue.Sound (2.93f, "DUN_Aerial_Ace", 0.7f),
  };

  /// Scene units in close-up pixels.
  private int Close (float x) => Mathf.RoundToInt (x * 8 / _look.Texel);

  /// <summary>
  /// The frame wraps onto the found flame boxes. If none were found, this is null and every flame
  /// effect that depends on it is skipped.
  /// </summary>
  private Rect2? FlameBox (int frame) => _flames.Length == 0 ? null : _flames[Mathf.PosMod (frame, _flames.Length)];

  /// Where the flame's fixed end is in a frame: near the crown's lower corner, or the foot of the flame.
  private Vector2? FlameBase (int frame) {
    if (FlameBox (frame) is not Rect2 b) return null;
    return _look.Crown ? new Vector2 (b.End.X - 2, b.End.Y - 3)
      : new Vector2 (Mathf.Round (Mathf.Lerp (b.Position.X, b.End.X, 0.6f)), b.End.Y);
  }

  /// Three flickering tongues of flame off the flame's base, scaled by k and leaning by lean.
  private void Roaring (PixelPen pen, Vector2 at, float t, float k, float lean) {
    float s = _look.Size * k;
    if (_look.Crown) {
      SignatureArt.Tongue (pen, at.X - 4, at.Y + 2, s * 16 * SignatureArt.Flicker (1, t, 0.2f), s * 12, -s * 22 + lean, 2, null);
      SignatureArt.Tongue (pen, at.X - 12, at.Y + 1, s * 13 * SignatureArt.Flicker (2, t, 0.2f), s * 10, -s * 18 + lean, 2, null);
      SignatureArt.Tongue (pen, at.X + 2, at.Y + 2, s * 20 * SignatureArt.Flicker (3, t, 0.18f), s * 11, -s * 12 + lean, Roar, null);
      return;
    }
    SignatureArt.Tongue (pen, at.X - 2 * s, at.Y, s * 14 * SignatureArt.Flicker (1, t, 0.2f), s * 9, -4 + lean, 1, null);
    SignatureArt.Tongue (pen, at.X + 2 * s, at.Y, s * 12 * SignatureArt.Flicker (2, t, 0.2f), s * 8, -1 + lean, 1, null);
    SignatureArt.Tongue (pen, at.X, at.Y, s * 20 * SignatureArt.Flicker (3, t, 0.18f), s * 11, -3 + lean, Roar, null);
  }

  public override void Bake (Vector2I cells) {
    _v1 = CloseCells (cells);
    int w = _v1.X + 2, h = _v1.Y + 2;
    var c0 = Sprite.Bounds (0);
    // She stands centred horizontally, her frame-0 bounds resting Close(5) above the bottom edge.
    _at1 = new Vector2 (Mathf.Floor (w * 0.5f - c0.GetCenter ().X), h - 1 - Close (5) - c0.End.Y);
    _sun1 = (_at1 + new Vector2 (c0.GetCenter ().X - Close (4), c0.Position.Y + c0.Size.Y * 0.35f)).Floor ();
    var b1 = new SignatureArt.Bake (w, h);
    int skyEnd = (int)(h * 0.66f), floor = h - Close (7);
    b1.Gradient (0, skyEnd, Rgb (250, 196, 120), Rgb (255, 214, 146), Rgb (255, 226, 164), Rgb (252, 190, 116));
    foreach (var (r, col) in new[] { (22, Rgb (255, 232, 170)), (15, Rgb (255, 244, 206)), (9, Rgb (255, 252, 236)) })
      b1.Oval ((int)_sun1.X - Close (r), (int)_sun1.Y - Close (r), (int)_sun1.X + Close (r), (int)_sun1.Y + Close (r), col);
    Hills (b1, skyEnd, Close (10), Rgb (204, 132, 112), 3);
    Hills (b1, skyEnd + Close (5), Close (7), Rgb (160, WallFoot, 84), 4);
    b1.Gradient (skyEnd + Close (5), floor, Rgb (160, WallFoot, 84), Rgb (132, 80, 66));
    b1.Gradient (floor, h, Rgb (150, 92, 52), Rgb (120, Crane, 40));
    for (int x = 0; x < w; x += Close (10))
      b1.Line (new[] { new Vector2 (x, floor + 1), new Vector2 (x, h) }, Rgb (96, 58, 32));
    _outside = b1.Texture ();

    var b2 = new SignatureArt.Bake (w, h);
    b2.Gradient (0, h, Rgb (238, 218, 176), Rgb (250, 234, 198), Rgb (255, 242, 212), Rgb (246, 228, 190));
    foreach (var (r, col) in new[] { (44, Rgb (253, 240, 208)), (32, Rgb (255, 245, 218)), (20, Rgb (255, 249, 228)) })
      b2.Oval ((int)_sun1.X - Close (r * 1.3f), (int)_sun1.Y - Close (r), (int)_sun1.X + Close (r * 1.3f), (int)_sun1.Y + Close (r), col);
    int slat = Close (13), lath = Close (16);
    // Slats start at the sun's X modulo the spacing, so one slat always runs through the glow's
    // centre column.
    int align = (int)_sun1.X % slat;
    for (int y = Close (3); y < h; y += lath)
      b2.Line (new[] { new Vector2 (0, y), new Vector2 (w, y) }, Wood);
    for (var x = align; x < w; x += slat) {
      // Every fourth slat is a doubled, darker post.
      bool col = (x / slat) % 4 == 2;
      for (int e = 0; e < (col ? 2 : 1); e++)
        b2.Line (new[] { new Vector2 (x + e, 0), new Vector2 (x + e, h) }, col ? WoodDark : Wood);
    }
    _paper = b2.Texture ();
    _motes1 = new Embers (Blow, new Rect2 (0, 0, w, h), 41, 2, 7, Rgb (255, 250, 226), Rgb (255, 232, 170));
    _ash1 = new Embers (26, new Rect2 (0, 0, w, h), 42, 10, 26, Char, Rgb (90, 52, 30), Ember, EmberHot);

    _o2 = LayoutAt (cells);
    BakeDojo (cells);
    _motes2 = new Embers (40, new Rect2 (_o2.X + 90, _o2.Y + 30, 200, 140), 43, 3, 9, Rgb (255, 246, 214), Haze);
    _embers2 = new Embers (50, new Rect2 (0, 0, cells.X + 4, cells.Y + 4), 44, 20, 50, SignatureArt.Yellow, SignatureArt.Orange, Godot.Colors.White);
    // A fixed seed makes the chip paths identical on every play.
    var rng = new Random (45);
    var chips = new List<(Vector2, Vector2, Vector2, Color, float)> ();
    for (int i = 0; i < _look.Hits; i++)
      for (int p = 0; p < 3; p++)
        chips.Add ((new Vector2 (30 + rng.Next (90), -60 - rng.Next (90)), new Vector2 (DummyX - 2, 66 + (i * 37 % 5) * 10 + rng.Next (5)), new Vector2 (1 + rng.Next (2), 1 + rng.Next (2)),
          p == 0 ? DummyLight : DummyWood, i));
    for (int i = 0; i < 30; i++)
      chips.Add ((new Vector2 (-110 + rng.Next (260), -70 - rng.Next (150)), new Vector2 (DummyX + rng.Next (12), 58 + rng.Next (62)), new Vector2 (2 + rng.Next (4), 1 + rng.Next (3)),
        i % 3 == 0 ? DummyShade : i % 3 == 1 ? DummyLight : DummyWood, -1));
    _chips = chips.ToArray ();
  }

  private static void Hills (SignatureArt.Bake b, int foot, int rise, Color color, int seed) {
    // The polygon is closed at both bottom corners. x runs a few pixels past the width so the last
    // ridge reaches the edge.
    var pts = new List<Vector2> { new Vector2 (0, b.Height) };
    for (int x = 0; x <= b.Width + 6; x += 3)
      pts.Add (new Vector2 (x, foot - rise * (0.5f + 0.3f * Mathf.Sin (x * 0.05f + seed) + 0.2f * Mathf.Sin (x * 0.13f + seed * 2))));
    pts.Add (new Vector2 (b.Width, b.Height));
    b.Polygon (pts, color);
  }

  /// A point of the hall in the baked image's pixels: off the layout origin, lowered by the crane's drop.
  private Vector2 W (float lx, float ly) => new Vector2 (_o2.X + lx, _o2.Y + Crane + ly);

  private void BakeDojo (Vector2I cells) {
    // Ray scales a wall point away from the vanishing point by h. h = 1 is the back wall, and
    // larger h moves toward the viewer.
    Vector2 Ray (float go, float gr, float h) => W (Vp.X + (go - Vp.X) * h, Vp.Y + (gr - Vp.Y) * h);
    int fx = cells.X + 4, fy = cells.Y + 4 + Crane;
    var b = new SignatureArt.Bake (fx, fy);
    b.Gradient (0, (int)W (0, 14).Y + 1, Rgb (30, 18, 14), Rgb (44, 27, 20), Rgb (58, 36, 26));

    // The ceiling: joists running out from the vanishing point and beams across them, then the side walls
    // with their skirting and posts.
    for (int g = 0; g <= 6; g++) {
      float go = WallL + g * (WallR - WallL) / 6f;
      b.Line (new[] { Ray (go, 14, 1), Ray (go, 14, 5) }, Rgb (26, 16, 12));
    }
    foreach (float hs in new[] { 1.4f, 1.96f, 2.74f, 3.84f }) {
      var yy = Ray (WallL, 14, hs);
      int d = (int)(2 * hs);
      b.Polygon (new[] { yy, Ray (WallR, 14, hs), Ray (WallR, 14, hs) + new Vector2 (0, d), yy + new Vector2 (0, d) }, Rgb (74, 44, 28));
      b.Line (new[] { yy + new Vector2 (0, d), Ray (WallR, 14, hs) + new Vector2 (0, d) }, Rgb (104, 64, 40));
    }
    foreach (int side in new[] { -1, 1 }) {
      float gx = side < 0 ? WallL : WallR;
      b.Polygon (new[] { W (gx, 14), W (gx, WallFoot), Ray (gx, WallFoot, 6), Ray (gx, 14, 6) }, Rgb (98, 60, 36));
      b.Polygon (new[] { Ray (gx, 66, 1), Ray (gx, 70, 1), Ray (gx, 70, 6), Ray (gx, 66, 6) }, Rgb (76, 46, 28));
      foreach (float hs in new[] { 1.5f, 2.3f, 3.4f }) {
        var yy = Ray (gx, 14, hs);
        var e = Ray (gx, WallFoot, hs);
        int d = (int)(2 * hs);
        b.Polygon (new[] { yy, yy + new Vector2 (d * side, 0), e + new Vector2 (d * side, 0), e }, Rgb (62, 38, 24));
      }
    }

    // The floor boards narrowing to the vanishing point, the back wall with its row of lanterns, and the
    // skirting along its foot.
    for (int i = 0; i < 16; i++) {
      float x0 = WallL + i * (WallR - WallL) / 16f, x1 = WallL + (i + 1) * (WallR - WallL) / 16f;
      b.Polygon (new[] { W (x0, WallFoot), W (x1, WallFoot), Ray (x1, WallFoot, 4), Ray (x0, WallFoot, 4) }, i % 2 == 0 ? Rgb (146, 88, 48) : Rgb (134, 80, 44));
    }
    b.Polygon (new[] { W (WallL, WallFoot), W (WallR, WallFoot), Ray (WallR, WallFoot, 1.28f), Ray (WallL, WallFoot, 1.28f) }, Rgb (178, 118, 70));
    for (int i = 0; i < 16; i++) {
      float x0 = WallL + i * (WallR - WallL) / 16f, x1 = WallL + (i + 1) * (WallR - WallL) / 16f;
      b.Polygon (new[] { W (x0 + 2, WallFoot), W (x1 - 2, WallFoot), Ray (x1 - 2, WallFoot, 1.14f), Ray (x0 + 2, WallFoot, 1.14f) }, Rgb (206, 150, 94));
    }
    for (int i = 0; i <= 16; i++)
      b.Line (new[] { W (WallL + i * (WallR - WallL) / 16f, WallFoot), Ray (WallL + i * (WallR - WallL) / 16f, WallFoot, 4) }, Rgb (98, 56, 30));
    for (int i = 0; i < 16; i++)
      for (float e = 1.3f + i % 3 * 0.33f; e < 4; e *= 1.9f)
        b.Line (new[] { Ray (WallL + i * (WallR - WallL) / 16f, WallFoot, e), Ray (WallL + (i + 1) * (WallR - WallL) / 16f, WallFoot, e) }, Rgb (104, 60, 32));
    b.Polygon (new[] { W (64, 14), W (256, 14), W (256, WallFoot), W (64, WallFoot) }, Rgb (78, 46, 28));
    for (int x = 68; x < 252; x += 8) { var p = W (x, 18); b.Oval ((int)p.X, (int)p.Y, (int)p.X + 4, (int)p.Y + 3, Rgb (255, 214, 150)); }
    b.Polygon (new[] { W (WallL, WallFoot - 8), W (WallR, WallFoot - 8), W (WallR, WallFoot), W (WallL, WallFoot) }, Rgb (62, 36, 22));

    // Paper screens with their slats, two to each bay, the first of the last bay opening on a garden; then
    // the posts between the bays.
    for (int bay = 0; bay < 3; bay++) {
      for (int half = 0; half < 2; half++) {
        int x0 = 67 + bay * 64 + half * 30, x1 = x0 + 30;
        if (bay == 2 && half == 0) {
          Garden (b, x0, x1);
          continue;
        }
        for (int y = 26; y < 88; y++)
          b.Line (new[] { W (x0, y), W (x1 - 1, y) }, SignatureArt.Mix (Rgb (255, 240, 200), Rgb (255, 226, 170), (y - 26) / 62f));
        for (int x = x0; x <= x1; x += 6)
          b.Line (new[] { W (x, 26), W (x, 87) }, x == x0 || x == x1 ? WoodDark : Wood);
        for (int y = 26; y < 88; y += 8)
          b.Line (new[] { W (x0, y), W (x1, y) }, y == 26 ? WoodDark : Wood);
      }
    }
    for (int x = WallL; x <= WallR; x += WallL) {
      var p = W (x - 1, 14);
      b.Polygon (new[] { p, p + new Vector2 (4, 0), p + new Vector2 (4, WallFoot - 14), p + new Vector2 (0, WallFoot - 14) }, Rgb (56, 32, 20));
    }

    // The burnt hole in the back wall: a scorched rim, a charred edge and the lit sky through it.
    var pts = new List<Vector2> ();
    var pts2 = new List<Vector2> ();
    for (int i = 0; i < 16; i++) {
      float a = Mathf.Tau * i / 16f, rr = 11 * (1 + 0.18f * Mathf.Sin (5 * a + 1.3f) + 0.1f * Mathf.Sin (11 * a));
      pts.Add (W (Hole.X + rr * Mathf.Cos (a), Hole.Y + rr * 1.1f * Mathf.Sin (a)));
      pts2.Add (W (Hole.X + (rr + 3) * Mathf.Cos (a), Hole.Y + (rr + 3) * 1.1f * Mathf.Sin (a)));
    }
    b.Polygon (pts2, Rgb (150, 92, 52));
    b.Polygon (pts.ConvertAll (p => p + (p - W (Hole.X, Hole.Y)).Normalized () * 2), Rgb (52, 28, 18));
    float top = float.MaxValue, bottom = float.MinValue;
    foreach (var p in pts) {
      top = Math.Min (top, p.Y);
      bottom = Math.Max (bottom, p.Y);
    }
    // Only rows between the hole's top and bottom are scanned, and only columns within 16 hall
    // pixels of its centre. Every outline point lies within 11 * 1.28 of the centre, so the whole
    // hole is covered.
    for (int v = (int)top; v <= (int)bottom; v++) {
      for (int x = (int)W (Hole.X - 16, 0).X; x <= (int)W (Hole.X + 16, 0).X; x++) {
        if (!Inside (pts, new Vector2 (x + 0.5f, v + 0.5f)))
          continue;
        // Below a wavy line 5 units under the centre, the hole shows a dark floor instead of the
        // sky gradient.
        bool under = v > W (0, Hole.Y + 5).Y + 2 * Mathf.Sin (x * 0.4f);
        b.Put (x, v, under ? Rgb (96, 46, 44) : SignatureArt.Mix (Rgb (255, 236, 176), Rgb (252, 156, 80), (v - top) / Math.Max (1, bottom - top)));
      }
    }
    // Two round paper lanterns hanging from the ceiling.
    foreach (var (l, c) in new[] { (96, -26), (222, -30) }) {
      b.Line (new[] { W (l, -80), W (l, c - 9) }, Rgb (30, 18, 12));
      var p = W (l, c);
      b.Oval ((int)p.X - 7, (int)p.Y - 9, (int)p.X + 7, (int)p.Y + 9, Rgb (214, 74, 40));
      b.Oval ((int)p.X - 5, (int)p.Y - 7, (int)p.X + 5, (int)p.Y + 7, Rgb (246, 132, 66));
      b.Oval ((int)p.X - 3, (int)p.Y - 4, (int)p.X + 3, (int)p.Y + 4, Rgb (255, 200, 120));
      for (int di = -6; di <= 6; di += 3)
        b.Line (new[] { p + new Vector2 (-6, di), p + new Vector2 (6, di) }, Rgb (180, 56, 32));
      b.Polygon (new[] { p + new Vector2 (-4, -10), p + new Vector2 (4, -10), p + new Vector2 (4, -8), p + new Vector2 (-4, -8) }, Rgb (40, 24, 16));
      b.Polygon (new[] { p + new Vector2 (-4, 8), p + new Vector2 (4, 8), p + new Vector2 (4, 10), p + new Vector2 (-4, 10) }, Rgb (40, 24, 16));
    }

    _dojo = b.Texture ();
  }

  /// Whether a point is inside a closed polyline by counting edge crossings horizontally.
  private static bool Inside (List<Vector2> poly, Vector2 p) {
    bool inside = false;
    // Even-odd rule: each edge the horizontal ray crosses toggles the result. The first test
    // guarantees the edge's ends differ in Y, so the division never divides by zero.
    for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) {
      if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
        && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
        inside = !inside;
    }
    return inside;
  }

  private void Garden (SignatureArt.Bake b, int x0, int x1) {
    var gy = W (x0, 26);
    int t = (int)gy.Y, f = (int)W (0, 88).Y;
    int gx = (int)gy.X, gx1 = (int)W (x1, 0).X;
    for (int y = t; y < f; y++) {
      float u = (y - t) / (float)(f - t);
      var col = u < 0.62f ? SignatureArt.Mix (Rgb (255, 210, 140), Rgb (255, 180, 108), u / 0.62f)
      : u < 0.78f ? Rgb (176, 104, 102) : Rgb (120, 76, 50);
      for (int x = gx; x < gx1; x++)
        b.Put (x, y, col);
    }
    for (int x = gx; x < gx1; x++) {
      int d = (int)(5 + 3 * Mathf.Sin (x * 0.3f));
      for (int y = t + (int)((f - t) * 0.62f) - d; y < t + (int)((f - t) * 0.62f); y++) b.Put (x, y, Rgb (204, 128, 112));
    }
    b.Line (new[] { new Vector2 (gx + 20, f - 12), new Vector2 (gx + 22, t + 20) }, Rgb (60, 34, 24));
    b.Line (new[] { new Vector2 (gx + 21, f - 12), new Vector2 (gx + 23, t + 20) }, Rgb (60, 34, 24));
    foreach (var (cx, cy, r, c) in new[] { (14, 18, 7, Rgb (176, 40, 26)), (26, 14, 8, Rgb (214, 70, 30)), (20, 8, 6, Rgb (236, 112, 40)), (8, 12, 5, Rgb (200, 56, 28)), (28, 24, 5, Rgb (176, 40, 26)) })
      b.Oval (gx + cx - r, t + cy - r, gx + cx + r, t + cy + r, c);
    for (int y = f - 6; y < f; y++) b.Line (new[] { new Vector2 (gx, y), new Vector2 (gx1 - 1, y) }, y == f - 6 ? Rgb (92, 54, 30) : Rgb (140, 86, 48));
    b.Line (new[] { new Vector2 (gx, t), new Vector2 (gx, f) }, WoodDark);
    b.Line (new[] { new Vector2 (gx1 - 1, t), new Vector2 (gx1 - 1, f) }, WoodDark);
  }

  // The hole's radius: below zero until the burn starts, closing in over the last 0.12s before Through, then
  // opening out over 0.42s.
  private float Burnt (float t) => t < Through - 0.12f ? -9
    : t < Through ? Mathf.Lerp (-9, 0, (t - (Through - 0.12f)) / 0.12f)
    : Close (64) * SignatureArt.EaseOut ((t - Through) / 0.42f);

  /// The hole's centre, moving from the flame's middle to the sprite's as it opens.
  private Vector2 HoleAt (float t) {
    var c0 = Sprite.Bounds (0);
    var from = FlameBox (0) is Rect2 f0 ? f0.GetCenter () : c0.GetCenter ();
    return _at1 + from.Lerp (c0.GetCenter (), SignatureArt.EaseOut ((t - Through) / 0.42f));
  }

  public override Vector2I CloseView (float t) =>
    t is >= Swell and < 0.46f || t is >= Through and < 0.64f
      ? new Vector2I (1 + Jolt (SignatureArt.Step (t, 24) % 2 == 0 ? 1 : -1), 1) : new Vector2I (1, 1);

  /// <summary>
  /// The close-up is drawn back to front: the outside scene and her sprite, then the paper wall
  /// over her row by row, so the hole shows the sprite and scene already drawn beneath it.
  /// </summary>
  public override void PaintClose (CanvasItem c, float t) {
    int w = _v1.X + 2, h = _v1.Y + 2;
    var pen = Pen (c);
    int f = SignatureArt.Step (t, t < Swell ? 10 : 16);
    float it = SignatureArt.EaseOut ((t - Swell) / 0.2f);
    // She holds still until 0.86, rises a little, then drops out of frame.
    float rise = t < 0.86f ? 0
      : t < 0.94f ? Close (2) * (t - 0.86f) / 0.08f
      : Close (2) - Close (40) * SignatureArt.EaseIn ((t - 0.94f) / 0.11f);
    var at = (_at1 + new Vector2 (0, rise)).Floor ();
    c.DrawTexture (_outside, Vector2.Zero);
    Sprite.Draw (c, f, at, Godot.Colors.White);
    if (FlameBase (f) is Vector2 o0) Roaring (pen, at + o0, t, 0.6f + 0.9f * it, 0);

    // The paper wall over her, run by run along each row by what each pixel is: wall, scorch, char, the
    // ember rim or the hole. Then the flame's glow while it burns.
    float hole = Burnt (t);
    var mid = HoleAt (t);
    for (int y = 0; y < h; y++) {
      int d = 0, prev = Kind (0, y, mid, hole, t);
      for (int x = 1; x <= w; x++) {
        // x == w yields the sentinel -1, which always differs from prev, so the last run of each
        // row is flushed through Run.
        int k = x < w ? Kind (x, y, mid, hole, t) : -1;
        // Runs are cut wherever the kind changes, so a row of plain paper costs one draw call
        // rather than one per pixel.
        if (k != prev) { Run (c, prev, d, x, y, f, at); d = x; prev = k; }
      }
    }
    if (t < 0.6f && FlameBox (f) is Rect2 fb) {
      var ct = at + fb.GetCenter ();
      var cp = ct.Floor ();
      float k = (1 + 0.5f * it) * SignatureArt.Flicker (7, t, 0.12f);
      pen.Oval (cp, (fb.Size * 0.4f + new Vector2 (4, 4)) * k, Gold with { A = 0.4f });
      _flameOnly.DrawClipped (c, f, at, Rgb (255, 238, 180), new Rect2 (at + fb.Position - new Vector2 (1, 1), fb.Size + new Vector2 (3, 3)), true);
      pen.Oval (cp, (fb.Size * 0.18f + new Vector2 (1, 1)) * k, Rgb (255, 252, 236));
    }
    if (t < Through) _motes1.Draw (c, t);
    if (t >= Through) {
      int bt = SignatureArt.Step (t - Through, 14);
      if (bt < 4) SignatureArt.Fire.Draw (c, 40 + bt, mid.Floor (), 48, false, 0, WallFoot);
      // The rim tongues shrink after 0.86s but never below 35%.
      float life = Mathf.Clamp (1 - (t - Through - 0.3f) / 0.25f, 0.35f, 1);
      for (int i = 0; i < 12; i++) {
        float a = Mathf.Tau * i / 12f + 0.3f;
        float r = hole * Ragged (a);
        var p = mid + new Vector2 (Mathf.Cos (a), Mathf.Sin (a)) * r;
        // Tongues whose root would fall outside the close-up are skipped.
        if (p.X < 0 || p.Y < 0 || p.X > w || p.Y > h) continue;
        SignatureArt.Tongue (pen, Mathf.Floor (p.X), Mathf.Floor (p.Y),
          Close (5 + i * 7 % 5) * life * SignatureArt.Flicker (20 + i, t, 0.3f), Close (4), -2, 1, null);
      }
      _ash1.Draw (c, t, Vector2.Zero, 6);
    }
  }

  /// How far the hole's ragged edge reaches at an angle, as a scale of its radius.
  private static float Ragged (float a) =>
    1 + 0.16f * Mathf.Sin (5 * a + 1.3f) + 0.09f * Mathf.Sin (11 * a + 0.4f) + 0.05f * Mathf.Sin (17 * a);

  /// 0: the paper wall, 1: scorch, 2: char, 3/4: the flickering ember rim, 5: the hole.
  private static int Kind (int x, int y, Vector2 mid, float hole, float t) {
    var d = new Vector2 (Mathf.Floor (x) + 0.5f - mid.X, Mathf.Floor (y) + 0.5f - mid.Y);
    // Dividing by the same Ragged profile used for the flame tongues gives the rim bands the
    // hole's ragged outline.
    float r = d.Length () / Ragged (Mathf.Atan2 (d.Y, d.X));
    // A negative hole radius can never be beaten by a length, so before the burn no pixel is the
    // hole.
    if (r < hole) return 5;
    // The ember rim needs hole > -1, so it stays off until the radius climbs past -1, about 0.55s.
    // The hash is stepped at 16 per second, so each rim pixel flips between the two ember colours
    // at that rate.
    if (hole > -1 && r < hole + 1.5f) return SpeedFx.Hash (x * 31 + y, SignatureArt.Step (t, 16)) < 0.4f ? 4 : 3;
    return r < hole + 4 ? 2 : r < hole + 8 ? 1 : 0;
  }

  private void Run (CanvasItem c, int kind, int x0, int x1, int y, int frame, Vector2 at) {
    var r = new Rect2 (x0, y, x1 - x0, 1);
    switch (kind) {
      case 0:
        c.DrawTextureRectRegion (_paper, r, r, null, false, true);
        break;
      case 1: c.DrawRect (r, Scorch); break;
      case 2: c.DrawRect (r, Char); break;
      case 3: c.DrawRect (r, Ember); break;
      case 4: c.DrawRect (r, EmberHot); break;
      // Kind 5 (the hole) draws nothing and skips the shadow, letting the outside scene and her
      // sprite show through.
      default: return;
    }
    // Her silhouette is cast on the paper, scorch and char as a shadow clipped to this run. It is
    // fainter on the burnt bands (0.6) than on the wall (0.82).
    if (kind <= 2)
      Sprite.DrawClipped (c, frame, at, Shadow with { A = kind == 0 ? 0.82f : 0.6f }, r, true);
  }

  /// How far the hall still sits lowered as it rises into place.
  private float Lift (float t) => Mathf.Round (Crane * (1 - SignatureArt.EaseBoth ((t - 1.2f) / 0.25f)));

  /// A point of the hall in stage pixels, with the lift.
  private Vector2 P (float t, float lx, float ly) => new Vector2 (_o2.X + lx, _o2.Y + ly + Lift (t));

  /// When hit i lands; past the flurry, the finish.
  private float HitAt (int i) => i < _look.Hits ? Flurry + i * HitGap : Finish;

  /// Where hit i lands on the dummy.
  private static Vector2 Spot (int i) => new (DummyX - 2, 66 + i * 37 % 5 * 10);

  /// Where her feet are: flying from the hole down to the floor, stepping up to the dummy, hopping through
  /// the flurry, then knocked back at the finish.
  private Vector2 Feet (float t) {
    if (t < Land) {
      float q = Mathf.Clamp ((t - StageFrom) / (Land - StageFrom), 0, 1);
      var via = new Vector2 (Hole.X - 6, Hole.Y + 30);
      var across = new Vector2 (132, -110);
      var down = new Vector2 (150, Floor);
      // A lerp of lerps traces a quadratic curve from beside the hole, bowing toward `across` and
      // ending at the floor spot `down`.
      return via.Lerp (across, q).Lerp (across.Lerp (down, q), q);
    }
    float fx = 216 - Sprite.Bounds (0).Size.X / 2;
    if (t < Flurry) return new Vector2 (Mathf.Lerp (150, fx, SignatureArt.EaseIn ((t - (Roar + 0.06f)) / 0.08f)), Floor);
    if (t < Finish) {
      // The clamp keeps the index on the last hit for the remainder of the flurry window after the
      // final hit has landed.
      int i = Math.Min (_look.Hits - 1, (int)((t - Flurry) / HitGap));
      // Each hit shifts her a little sideways, and some lift her off the floor.
      float lift = Species == "monferno" ? 24 + i % 3 * 10 : i % 3 == 1 ? BlastFrom : 0;
      return new Vector2 (fx + (i * 13 % 3 - 1) * 5, Floor - lift);
    }
    float q2 = SignatureArt.EaseOut ((t - Finish) / 0.18f);
    return new Vector2 (Mathf.Lerp (fx + 8, fx - 6, q2), Floor - 14 * (1 - q2));
  }

  public override Vector2I StageView (float t) {
    // A shake on landing, on the roar, on each hit, and the hardest at the finish.
    int amp = 0;
    if (t is >= Land and < 1.53f or >= 1.52f and < 1.66f) amp = 1;
    for (int i = 0; i < _look.Hits; i++)
      if (t >= HitAt (i) && t < HitAt (i) + 0.04f) amp = 1;
    if (t is >= Finish and < 2.66f)
      amp = t < 2.51f ? 2 : 1;
    amp = Jolt (amp);
    return new Vector2I (SignatureArt.Step (t, 24) % 2 == 0 ? amp : -amp, SignatureArt.Step (t, 24) % 3 == 0 ? amp : 0);
  }

  /// The card drops in, jolts sideways on the later hits and the finish, and falls away at the exit.
  public override Vector2 CardShift (float t, Vector2 screen) {
    float o = t - CardFrom;
    float x = 0, spin = screen.Y * 0.5f * (1 - SignatureArt.EaseOut (o / 0.16f));
    for (int i = 0; i <= _look.Hits; i++) {
      float ht = HitAt (i);
      // Only hits after 1.91s jolt the card. With 8 hits, that starts at hit 4 (1.97s), while hit
      // 3 at 1.89s does not. The finish (i == Hits) jolts 16 and ordinary hits jolt 6, alternating
      // direction.
      if (ht > 1.91f && t >= ht && t < ht + 0.05f)
        x = Jolt (i == _look.Hits ? 16 : 6) * (i % 2 == 0 ? 1 : -1);
    }
    return new Vector2 (Snap (x), Snap (spin + screen.Y * SignatureArt.EaseIn ((t - ExitFrom) / 0.2f)));
  }

  /// The hit a full impact frame shows on, if any: the third, the sixth and the finish.
  private int Impact (float t) {
    if (SpeedFx.Reduced) return -1;
    // With 6 hits, index 6 is the finish. The i <= Hits test drops any index above that.
    foreach (int i in new[] { 2, 5, _look.Hits })
      if (i <= _look.Hits && t >= HitAt (i) && t < HitAt (i) + 0.067f) return i;
    return -1;
  }

  public override void PaintStage (CanvasItem c, float t) {
    Vector2 Q (float x, float y) => P (t, x, y);

    float lift = Lift (t);
    c.DrawTexture (_dojo, new Vector2 (0, -Crane + lift));
    var pen = Pen (c);
    int g = _o2.X * 2 + Layout.X;

    // Haze falling from the hole and the left bay, the lanterns' glow, and smoke rising from the hole.
    pen.Polygon (new[] { Q (Hole.X - 9, Hole.Y - 6), Q (Hole.X + 9, Hole.Y - 9), Q (Hole.X + 64, Vp.Y + 88), Q (Hole.X + 34, Vp.Y + 94) },
      Haze with { A = 0.16f });
    pen.Polygon (new[] { Q (195, 88), Q (225, 88), Q (270, 180), Q (224, 180) },
      Haze with { A = 0.2f });
    foreach (var fp in new[] { new Vector2 (96, -26), new Vector2 (222, -30) }) {
      var q = Q (fp.X, fp.Y).Floor ();
      pen.Oval (q, new Vector2 (15, 17) * SignatureArt.Flicker ((int)fp.X, t, 0.06f), Rgb (255, 170, 90) with { A = 0.18f });
    }
    for (int i = 0; i < 4; i++) {
      float z = Mathf.PosMod (t * 0.7f + i * 0.25f, 1);
      var q = Q (Hole.X + 3 * Mathf.Sin (z * 6 + i), Hole.Y - 4 - z * 34).Floor ();
      pen.Blob (new[] { (q, new Vector2 (4 + 5 * z, 3 + 4 * z)), (q + new Vector2 (3, -2), new Vector2 (3 + 3 * z, 2 + 3 * z)) }, Smoke with { A = 0.5f * (1 - z) });
    }
    _motes2.Draw (c, t, new Vector2 (0, lift));
    DrawDummy (c, pen, t);

    // Her, with the fire spin behind and in front of her from the roar.
    var fe = Feet (t);
    float exit = SignatureArt.EaseIn ((t - ExitFrom) / 0.3f);
    // She uses the faster frame rate while airborne, on the flight in and on lifted flurry hits.
    bool hopping = t < Land || (t is >= Flurry and < 2.54f && fe.Y < Floor);
    int frame = SignatureArt.Step (t, hopping ? BlastFrom : 20);
    var bounds = Sprite.Bounds (frame);
    var mouth = (Q (fe.X, fe.Y) - new Vector2 (bounds.GetCenter ().X - exit * 320, bounds.End.Y - 1)).Floor ();
    var center = mouth + bounds.GetCenter ();
    float open = SignatureArt.EaseOut ((t - Roar) / 0.2f);
    int br = SignatureArt.Step (t - Roar, 16);
    // The fire spin is split around her: even sheet frames are drawn here behind her and odd ones
    // after her sprite, for eight steps at 16 per second.
    if (t >= Roar && br < 8)
      Spin.Draw (c, (br / 2) * 2, center.Floor (), 48, false, 0, WallFoot);
    // Dust on either side of her feet when she lands.
    if (t >= Land && t < CardFrom && SignatureArt.Step (t - Land, 14) < 4) {
      var fl = Q (fe.X, fe.Y + 2).Floor ();
      Dust.Draw (c, SignatureArt.Step (t - Land, 14), fl + new Vector2 (-18, 0), 62, false, 0, WallFoot);
      Dust.Draw (c, SignatureArt.Step (t - Land, 14), fl + new Vector2 (18, 0), 62, true, 0, WallFoot);
    }
    // During the flurry, an orange afterimage where she stood a pace before.
    if (t >= Flurry && t < 2.46f) {
      // The afterimage sits where Feet was one hit earlier.
      var prev = Feet (t - HitGap);
      var pb = (Q (prev.X, prev.Y) - new Vector2 (bounds.GetCenter ().X, bounds.End.Y - 1)).Floor ();
      Sprite.Draw (c, frame, pb, Rgb (255, 150, 60) with { A = 0.45f }, true);
    }
    for (int i = 3; i >= 1 && exit > 0; i--)
      Sprite.Draw (c, frame, (mouth - new Vector2 (i * 22, 0)), Rgb (255, 160, 60) with { A = (4 - i) / 7f }, true);
    Sprite.Draw (c, frame, mouth, Godot.Colors.White);
    if (t is >= Roar and < 1.56f || t is >= Finish and < 2.41f)
      Sprite.Draw (c, frame, mouth, Godot.Colors.White with { A = Bright (0.6f) }, true);
    if (FlameBase (frame) is Vector2 o)
      Roaring (pen, mouth + o, t, 0.7f + 0.8f * open, -10 * exit);
    if (t >= Roar && br < 8)
      Spin.Draw (c, (br / 2) * 2 + 1, center.Floor (), 48, false, 0, WallFoot);
    if (t >= Roar && t < CardFrom) {
      var roll = SignatureArt.Step (t - Roar, 12) % 3;
      var whoosh = center + new Vector2 (0, -bounds.Size.Y * 0.3f);
      Shout.Draw (c, roll, (whoosh + new Vector2 (-30, 0)).Floor (), 48, false, 0, WallFoot);
      Shout.Draw (c, roll, (whoosh + new Vector2 (30, 0)).Floor (), 48, true, 0, WallFoot);
    }
    for (int i = 0; i < _look.Hits; i++) {
      float hp = t - HitAt (i);
      if (hp is < 0 or >= 0.17f) continue;
      var f = Q (Spot (i).X, Spot (i).Y).Floor ();
      int burst = SignatureArt.Step (hp, 24);
      if (burst < 2) Strike.Draw (c, 0, f, 48, false, 0, WallFoot);
      if (i % 2 == 1 && burst < 3) Strike.Draw (c, Blow + Math.Min (1, burst), f + new Vector2 (-6, 0), 48, false, 0, WallFoot);
      SignatureArt.Fire.Draw (c, 40 + Math.Min (3, burst), f + new Vector2 (4, 2), 48, false, 0, WallFoot);
    }
    // The finisher: strikes over the dummy, a blast and fire at its foot, and the roar once more.
    float bt = t - Finish;
    if (bt >= 0) {
      int burst = SignatureArt.Step (bt, 16);
      var f = Q (232, 84).Floor ();
      if (burst < 2) Strike.Draw (c, 3 + burst, f, 48, false, 0, WallFoot);
      if (burst < 3) Blast.Draw (c, BlastFrom + burst, Q (232, Floor + 2).Floor (), 80, false, 0, WallFoot);
      if (burst < 8) SignatureArt.Fire.Draw (c, 6 + burst, Q (232, Floor + 2).Floor (), 62, false, 0, WallFoot);
      if (burst < 4) {
        var whoosh = center + new Vector2 (0, -bounds.Size.Y * 0.3f);
        Shout.Draw (c, burst % 3, (whoosh + new Vector2 (-30, 0)).Floor (), 48, false, 0, WallFoot);
        Shout.Draw (c, burst % 3, (whoosh + new Vector2 (30, 0)).Floor (), 48, true, 0, WallFoot);
      }
    }

    DrawChips (pen, t);
    _embers2.Draw (c, t, Vector2.Zero, 20 + 60 * exit);

    int imp = Impact (t);
    if (imp >= 0) {
      // On an impact frame everything above the letterbox line is darkened, then lines are drawn
      // radiating from the struck spot.
      int top = _o2.Y * 2 + Layout.Y;
      pen.Box (new Rect2 (0, 0, g, top), Rgb (30, 6, 4));
      var core = imp == _look.Hits ? Q (232, 84) : Q (Spot (imp).X, Spot (imp).Y);
      for (int i = 0; i < 14; i++) {
        float a = Mathf.Tau * i / 14f + 0.2f;
        var cut = core.Floor ();
        var to = (core + new Vector2 (Mathf.Cos (a), Mathf.Sin (a)) * 300).Floor ();
        pen.Line (cut, to, i % 2 == 0 ? Rgb (150, 24, 12) : Rgb (96, 14, 8), 2);
      }
      // A pale bar over the dummy, and her in orange.
      pen.Box (new Rect2 (Q (DummyX, 56), new Vector2 (12, 68)), Rgb (255, 236, 214));
      Sprite.Draw (c, frame, mouth, Rgb (255, 120, 40), true);
      Strike.Draw (c, 0, core.Floor (), 48, false, 0, WallFoot);
      Strike.Draw (c, 0, core.Floor () + new Vector2 (0, -1), 48, false, 0, WallFoot);
    }
  }

  /// The training dummy: its base, three arms that are knocked off by their hits, and two posts that fly
  /// apart after the finish.
  private void DrawDummy (CanvasItem c, PixelPen pen, float t) {
    float bt = t - Finish;
    pen.Box (new Rect2 (P (t, 218, 120), new Vector2 (28, 4)), DummyEdge);
    pen.Box (new Rect2 (P (t, 219, 120), new Vector2 (26, 2)), DummyShade);
    foreach (var (y, n, wlen) in new[] { (70f, 2, 13), (79f, 5, 11), (102f, 99, 14) }) {
      // An arm is drawn until its hit lands. The 99 arm can never be reached by a hit index, so
      // only the finish removes it.
      if (n < _look.Hits ? t >= HitAt (n) : bt >= 0) continue;
      var p = P (t, DummyX - wlen, y);
      pen.Box (new Rect2 (p + new Vector2 (0, -1), new Vector2 (wlen, 4)), DummyEdge);
      pen.Box (new Rect2 (p, new Vector2 (wlen, 2)), DummyWood);
      pen.Box (new Rect2 (p, new Vector2 (wlen, 1)), DummyLight);
    }
    for (int k = 0; k < 2; k++) {
      var drift = Vector2.Zero;
      if (bt >= 0) {
        // Each post flies off under constant gravity (380 px/s² downward). It is dropped entirely
        // after 0.9s.
        drift = (k == 0 ? new Vector2 (-70, -110) : new Vector2 (110, -130)) * bt + new Vector2 (0, 380) * bt * bt;
        if (bt > 0.9f) continue;
      }
      var p = (P (t, DummyX + k * 6, 56) + drift).Floor ();
      pen.Box (new Rect2 (p + new Vector2 (-1, 1), new Vector2 (8, 64)), DummyEdge);
      pen.Box (new Rect2 (p, new Vector2 (6, 63)), k == 0 ? DummyWood : DummyShade);
      pen.Box (new Rect2 (p + new Vector2 (k == 0 ? 1 : 0, 0), new Vector2 (2, 63)), k == 0 ? DummyLight : DummyWood);
      for (int oy = 64; oy < Floor - 8; oy += 14) pen.Box (new Rect2 (p + new Vector2 (0, oy - 56), new Vector2 (6, 1)), DummyShade);
      pen.Box (new Rect2 (p + new Vector2 (-1, -1), new Vector2 (8, 2)), DummyEdge);
    }
  }

  /// Wood chips thrown off the dummy by each hit and scattered at the finish, falling under gravity.
  private void DrawChips (PixelPen pen, float t) {
    int top = _o2.Y * 2 + Layout.Y;
    foreach (var (off, at, sz, k, id) in _chips) {
      // A chip lives for one second from its hit, or from the finish when id is -1. Each frame it
      // is drawn at its start plus its velocity times age plus a 300·e² fall.
      float e = t - (id < 0 ? Finish : HitAt ((int)id));
      if (e is < 0 or > 1) continue;
      var at2 = P (t, at.X, at.Y) + off * e + new Vector2 (0, 300 * e * e);
      // Chips are drawn only while above the letterbox top.
      if (at2.Y < top) pen.Box (new Rect2 (at2.Floor (), sz), k);
    }
  }

  public override float Flash (float t) => t >= Through && t < 0.61f ? Bright (0.35f)
    : t is >= 2.427f and < 2.48f ? Bright (0.5f) : 0;
}
