/*
 * Draws a racer's short-lived effect overlays in Godot: signature flares with rising motes or
 * motifs, move bursts and projectiles, lingering spell auras, hit stars, hazard spikes or webs,
 * shield reactions, and status tint flashes. Routines that take a front flag draw only the part
 * meant behind the body (false) or in front of it (true), so orbiting pieces can pass behind the
 * sprite. Most share one sizing rule: body height is footY minus headY but at least 16, radius r
 * is half that clamped to 14..34, and mid sits halfway up the body. Ages usually pass through Step
 * first, and each effect ends or fades at its own cutoff.
 */
using System;
using Godot;
using TorsaTec.Sim;
using TorsaTec.Art;
namespace TorsaTec.Game;

public partial class RacerNode : Node2D {
  /// <summary>
  /// Draws one signature flare at age a. The back layer gets early spokes, two ground ring waves
  /// and a squashed glow, then the mote type may add its own shapes, and last 14 staggered
  /// particles are drawn as motif sprites or plain motes; scale multiplies r.
  /// </summary>
  void DrawFlare(CanvasItem canvas, bool front, (Color, Mote) look, float a, float scale = 1f, SignatureMotifs.Motif motif = null) {
    var (color, mote) = look;
    a = Step(a);

    var light = color.Lightened(0.45f);
    var shade = color.Darkened(0.65f);
    // Stays 1 until a reaches half of FlareSeconds, then falls linearly; at a = 0.75·FlareSeconds
    // it is 0.5.
    float strength = Mathf.Min(1f, 2f - 2f * a / FlareSeconds);
    float body = Mathf.Max(16f, _footY - _headY);
    // E.g. body 40 gives r 20, body 100 gives 50 clamped to 34, and the minimum body 16 gives 8
    // raised to 14.
    float r = Mathf.Clamp(body * 0.5f, 14f, 34f) * scale;
    var mid = new Vector2(0, _footY - body * 0.5f);

    if (!front) {
      // Eight spokes early on: a dark pass fat, then a lighter body.
      if (a < 0.3f) {
        for (int i = 0; i < 8; i++) {
          Vector2 ray = Vector2.Right.Rotated(i * Mathf.Tau / 8 + Mathf.Pi / 8);
          // k runs 0..1 across the first 0.3 of age, sliding each spoke from 0.6r–1.1r out to
          // 1.8r–2.5r while it fades.
          float k = a / 0.3f;
          Vector2 from = mid + ray * r * (0.6f + 1.2f * k), to = mid + ray * r * (1.1f + 1.4f * k);
          // The dark line reaches one unit past each end so it outlines the lighter line drawn
          // over it.
          canvas.DrawLine(from - ray, to + ray, new Color(shade, 0.6f * (1 - k)), 6);
          canvas.DrawLine(from, to, new Color(light, 1 - k), 4);
        }
      }
      for (int wave = 0; wave < 2; wave++) {
        // Each wave lasts 0.6 of age and the second starts 0.2 later, so wave 0 covers 0..0.6 and
        // wave 1 covers 0.2..0.8.
        float gk = (a - wave * 0.2f) / 0.6f;
        if (gk is < 0 or > 1) {
          continue;
        }
        float ringR = r * (0.6f + FlareSeconds * gk);
        // The 0.38 y-radius flattens the ring so it lies on the ground at the feet.
        DrawEllipse(canvas, new Vector2(0, _footY), ringR, ringR * 0.38f,
          new Color(shade, 0.6f * (1 - gk)), 6, 0, Mathf.Tau);
        DrawEllipse(canvas, new Vector2(0, _footY), ringR, ringR * 0.38f,
          new Color(light, 1 - gk), 4, 0, Mathf.Tau);
      }

      // The y-scale body·0.62/r stretches the circles into ellipses matching body height; the
      // reset after them keeps later draws unsquashed.
      canvas.DrawSetTransform(mid, 0f, new Vector2(1, body * 0.62f / r));
      canvas.DrawCircle(Vector2.Zero, r * 1.2f, new Color(color, 0.25f * strength));
      canvas.DrawCircle(Vector2.Zero, r * 0.9f, new Color(light, 0.3f * strength));
      canvas.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    switch (mote) {
      case Mote.Shield:
        if (!front) {
          return;
        }
        // wob grows from 0 to 1 over the first 0.15 of age, so the shield pops open.
        float wob = Mathf.Min(1f, a / 0.15f);
        DrawEllipse(canvas, mid, r * 1.25f * wob, body * WaveSeconds * wob, new Color(Colors.White, strength), 3, 0, Mathf.Tau);
        // The inner ring is only the arc from 1.1π to 1.4π, a short coloured highlight; the return
        // skips particles for shields.
        DrawEllipse(canvas, mid, r * 1.25f * wob - 4, body * WaveSeconds * wob - 4, new Color(color, 0.8f * strength), 2, Mathf.Pi * 1.1f, Mathf.Pi * 1.4f);
        return;
      case Mote.Swirl:
        float swell = r * (1.6f + 1.6f * a / FlareSeconds);
        for (int loop = 0; loop < 4; loop++) {
          // Loop 0 sits 4 above the feet and loop 3 at footY minus body, with the others evenly
          // between.
          float y = _footY - 4 - loop * (body - 4) / 3f; // bottom to top
          float width = swell * (0.7f + 0.25f * loop);
          // turn advances 7 radians per unit of age and each loop starts 1.9 radians further
          // round, so the loops spin out of step.
          float turn = a * 7 + loop * 1.9f;
          for (int i = 0; i <= 9; i++) { // the black underpass
            float u = turn + i * 0.2f;
            // Y grows downward, so a positive sine is the lower, nearer half of the loop and goes
            // in the front layer; the rest goes behind.
            if (Mathf.Sin(u + 0.1f) > 0 == front) {
              canvas.DrawLine(At(u), At(u + 0.2f), new Color(shade, strength), 7);
              canvas.DrawLine(At(u), At(u + 0.2f), new Color(light, strength * (0.4f + 0.06f * i)), 3);
            }
          }
          // Local function that captures this loop's width and y; the 0.28 factor flattens each
          // loop into a ground-level ellipse.
          Vector2 At(float u) => new Vector2(Mathf.Cos(u) * width, y + Mathf.Sin(u) * width * 0.28f);
          for (int i = 0; i < 5; i++) { // flecks orbiting the same loop
            float u = turn + 2.3f + i * 1.1f;
            if (Mathf.Sin(u) > 0 == front) {
              canvas.DrawRect(new Rect2(At(u) - new Vector2(3, 3), new Vector2(7, 7)), new Color(shade, strength));
              canvas.DrawRect(new Rect2(At(u) - new Vector2(1, 1), new Vector2(3, 3)), new Color(color, strength));
            }
          }
        }
        return;
      case Mote.Anger:
        if (front) {
          // Anger chevrons throb ±20% in size above the head; break rather than return lets
          // particles still follow.
          float pulse = 1 + 0.2f * Mathf.Sin(a * 14);
          Vector2 head = new Vector2(0, _headY - 12);
          for (int w = 0; w < 2; w++) { // black pass, then the body colour
            for (int i = 0; i < 4; i++) {
              Vector2 ray = Vector2.Right.Rotated(i * Mathf.Tau / 4) * pulse;
              Vector2 inner = ray.Orthogonal();
              // Each corner is pushed out diagonally, and the polyline draws an L from there along
              // both axes.
              Vector2 tail = head + (ray + inner) * 3;
              canvas.DrawPolyline(new[] { tail + inner * 7, tail, tail + ray * 7 }, w == 0 ? new Color(shade, strength) : new Color(color, strength), w == 0 ? 6 : 3);
            }
          }
        }
        break;
    }

    for (int k = 0; k < 14; k++) {
      // Particle k starts 0.06·k later and lives 0.8 of age, so the last one (k = 13) starts at
      // 0.78 and ends at 1.58.
      float d = (a - k * 0.06f) / 0.8f;
      if (d is < 0 or > 1)
        continue;
      if (motif != null) {
        // With a motif only even k draw: k%4 == 0 in front and k%4 == 2 behind.
        if (k % 2 == 1 || k % 4 < 2 != front)
          continue;
        // Sign puts front motifs right and back ones left; the magnitude 0.85..1.17 mixes in
        // Info.Index, e.g. k = 4, Index = 1 gives (28+3)%5 = 1, so 0.93.
        float s = (k % 4 == 0 ? 1 : -1) * (0.85f + ((k * 7 + Info.Index * 3) % 5) * 0.08f);
        var at = new Vector2(s * r * 1.1f + 3 * Mathf.Sin(d * 7 + k), _footY - 2 - d * (body + 16)); // a little wander
        float rot;
        if (!motif.Aligned) {
          rot = 0.35f * Mathf.Sin(d * 5 + k);
        } else {
          // Aligned motifs face against _motion, turned a further half turn when Back is set.
          var away = -_motion; // the opposite way the caster went
          rot = away.Angle() + (motif.Back ? Mathf.Pi : 0);
        }
        // Size shrinks to 65% by the end of the particle's life while alpha eases out as 1 − d².
        SignatureMotifs.Draw(canvas, motif, at, r * 0.62f * (1 - 0.35f * d), rot, k, color, 1 - d * d);
        continue;
      }
      DrawMote(canvas, front, mote, color, k, d, k * Mathf.Tau / 14 + a * 4, 1 - d * d, r, body);
    }
  }

  /// <summary>
  /// Draws particle k of a mote kind, rising from just above the feet to body+16 above as life goes
  /// 0..1. Flame, Bubble and Anger choose a layer by k%4 &lt; 2; Leaf and Spark orbit by spin, with
  /// the cosine setting x and a positive sine putting them in front.
  /// </summary>
  void DrawMote(CanvasItem canvas, bool front, Mote mote, Color color, int k, float life, float spin, float alpha, float half, float body) {
    // Alternates sides by parity; e.g. k = 3, Index = 0 gives (21%5)·0.1 = 0.1, so −0.85.
    float side = (k % 2 == 0 ? 1 : -1) * (0.75f + (k * 7 + Info.Index * 3) % 5 * 0.1f);
    var at = new Vector2(side * half, _footY - 2 - life * (body + 16));
    bool near = k % 4 < 2;
    var light = color.Lightened(0.45f);
    var shade = color.Darkened(0.65f);
    switch (mote) {
      case Mote.Flame:
        if (near != front) {
          return;
        }
        at.X += 3 * Mathf.Sin(life * 9 + k);
        DrawFlame(canvas, at, 9 * (1 - 0.5f * life), new Color(color, alpha), new Color(TypeColor("electric"), alpha));
        break;
      case Mote.Leaf:
        if (Mathf.Sin(spin) > 0 != front) {
          return;
        }
        at.X = Mathf.Cos(spin) * half * 1.2f;
        var tip = Vector2.Up.Rotated(spin * 2) * 8;
        var edge = tip.Orthogonal() * 0.45f;
        var leaf = new[] { at + tip, at + edge, at - tip, at - edge, at + tip };
        // The range drops the repeated closing point for the fill; the outline uses all five so it
        // closes.
        canvas.DrawColoredPolygon(leaf[..4], new Color(light, alpha));
        canvas.DrawPolyline(leaf, new Color(shade, alpha), 2);
        canvas.DrawLine(at + tip, at - tip, new Color(shade, alpha), 1);
        break;
      case Mote.Bubble:
        if (near != front) {
          return;
        }
        at.X += 4 * Mathf.Sin(life * 7 + k);
        // Bubbles swell from radius 3 to 7 over their life; the white dot is an upper-left glint.
        float radius = 3 + 4 * life;
        canvas.DrawArc(at, radius, 0, Mathf.Tau, 12, new Color(shade, alpha), 4);
        canvas.DrawArc(at, radius, 0, Mathf.Tau, 12, new Color(light, alpha), 2);
        canvas.DrawCircle(at + new Vector2(-radius * 0.4f, -radius * 0.4f), 1.5f, new Color(Colors.White, alpha));
        break;
      case Mote.Spark:
        if (Mathf.Sin(spin) > 0 != front) {
          return;
        }
        at.X = Mathf.Cos(spin) * half * 1.2f;
        float size = 8 * (1 - 0.5f * life);
        DrawSparkle(canvas, at, size + 3, new Color(shade, alpha));
        DrawSparkle(canvas, at, size, new Color(color, alpha));
        break;
      case Mote.Anger:
        if (near != front) {
          return;
        }
        canvas.DrawLine(at, at + new Vector2(0, -14), new Color(color, alpha), 3);
        break;
    }
  }

  /// <summary>
  /// Back layer shows a type burst for the first 0.5 of move age, using the PmdFx frame when
  /// PixelCanvas is on and that draw succeeds, else two stars. Front layer flies a projectile to
  /// each target.
  /// </summary>
  void DrawMove(CanvasItem canvas, bool front) {
    string type = MoveLookType(_move, _moveAge);
    var color = TypeColor(type);
    var light = color.Lightened(0.6f);
    var shade = color.Darkened(0.65f);
    float a = _moveAge;
    float body = Mathf.Max(16f, _footY - _headY);
    float r = Mathf.Clamp(body * 0.5f, 14f, 34f);
    var mid = new Vector2(0, _footY - body * 0.5f);
    if (!front) {
      if (a > 0.5f) {
        return;
      }
      string fx = "Pfx_Type_" + type;
      // The frame is chosen from the 0..1 progress a/0.5.
      if (PixelCanvas.On && PmdFx.Draw(canvas, fx, PmdFx.FrameAt(fx, a / 0.5f), mid.Round(), Colors.White, 1, false, false, 2f, float.PositiveInfinity)) {
        return;
      }
      float grow = Mathf.Min(1f, a / 0.12f);
      // grow reaches full size by 0.12; fade holds at 1 until 0.25 and reaches 0 at 0.5.
      float fade = Mathf.Min(1f, 2f - a / 0.25f);
      DrawStar(canvas, mid, r * 1.9f * grow, r * 1.15f * grow, 8, a * 2, new Color(color, 0.9f * fade), new Color(shade, fade), 4);
      DrawStar(canvas, mid, r * 1.3f * grow, r * 0.8f * grow, 8, a * 2, new Color(light, fade), null, 4);
      return;
    }
    foreach (var (target, outcome) in _move.Targets) {
      // t is 0 at age 0.1 and 1 at 0.45; only misses continue to 1.25 and fly past, the rest
      // vanish on arrival.
      float t = (a - 0.1f) / 0.35f;
      if (t is < 0 or > 1.25f) {
        continue;
      }
      if (outcome != Outcome.Miss && t > 1) {
        continue;
      }
      var from = mid + new Vector2(r * 0.8f, 0);
      // Target shield centre expressed relative to this racer.
      var to = target.Position - Position + target.Shield.Center;
      if (outcome is Outcome.Absorb or Outcome.Protect) {
        // Absorbed or protected shots stop at the target's shield rim, not its centre.
        to += target.ShieldEdge(from - to);
      }
      // Copy reverses the flight, from the target back to this racer's middle.
      if (outcome == Outcome.Copy) {
        (from, to) = (to, mid);
      }
      // Oldest trail dot first so the head (trail 0) is drawn on top; each dot lags 0.1 of t.
      for (int trail = 3; trail >= 0; trail--) {
        float v = Mathf.Max(0f, t - trail * 0.1f);
        // The arc peaks 16 px up at v = 0.5; past v = 1 Lerp keeps moving beyond the target while
        // the clamp keeps the height flat.
        var at = from.Lerp(to, v) + new Vector2(0, -Mathf.Sin(Mathf.Min(1f, v) * Mathf.Pi) * 16f);
        // Absorbed shots shrink in their last quarter, e.g. v = 0.9 gives 0.4 of full size, never
        // below 0.3.
        float size = (9 - trail * 2) * (outcome == Outcome.Absorb ? Mathf.Clamp((1 - v) * 4, 0.3f, 1f) : 1f);
        // Alpha stays 1 up to t = 1 and falls to 0 at 1.25, which only misses reach.
        float alpha = Mathf.Min(1f, 5f - 4f * t);
        canvas.DrawCircle(at, size + 2, new Color(shade, alpha));
        canvas.DrawCircle(at, size, new Color(trail == 0 ? light : color, alpha));
        if (trail == 0) {
          canvas.DrawCircle(at + new Vector2(-3, -3), 2.5f, new Color(Colors.White, alpha));
        }
      }
    }
  }

  /// <summary>
  /// Returns the type that colours a move: its own when nothing was called, the called move's
  /// otherwise, except a "random move" cycles Roulette entries for the first 0.3 of age.
  /// </summary>
  static string MoveLookType(MoveUse use, float age) {
    var called = use.Called;
    if (called is null) {
      return use.Move.Type;
    }
    if (use.Move.Note != "random move" || age >= 0.3f) {
      return called.Type;
    }
    // Index is floor(age·StepRate) wrapped by the Roulette length.
    return Roulette[(int)(age * StepRate) % Roulette.Length];
  }

  /// <summary>
  /// For the first 0.6 of age, when _signatureStar is set, draws a type-coloured star burst; the
  /// flare is drawn every time.
  /// </summary>
  void DrawSignature(CanvasItem canvas, bool front) {
    float a = Step(_signatureAge);
    if (a < 0.6f && _signatureStar) {
      var color = TypeColor(_signature);
      float body = Mathf.Max(16f, _footY - _headY);
      // The burst shrinks to 60% while _firing is set.
      float r = Mathf.Clamp(body * 0.5f, 14f, 34f) * _signatureScale * (_firing != null ? 0.6f : 1f);
      // Grows in over 0.1 and shrinks over the last 0.2, e.g. at 0.5 it is min(1, 0.1/0.2) = 0.5.
      float grow = Mathf.Min(1f, a / 0.1f) * Mathf.Min(1f, (0.6f - a) / 0.2f);
      var mid = new Vector2(0, _footY - body * 0.5f);
      // Even j land on outer tips and odd j on inner notches, the whole star turning by −a.
      Vector2 At(int j, float radius) => mid + Vector2.Right.Rotated(-a + j * Mathf.Pi / RareBurstStars) * radius;
      float outer = r * 2.6f * grow, inner = r * 1.3f * grow;
      if (!front) {
        DrawStar(canvas, mid, outer, inner, RareBurstStars, -a, null, StarInk, 10);
        DrawStar(canvas, mid, outer, inner, RareBurstStars, -a, color, color.Darkened(0.65f), 4);
        DrawStar(canvas, mid, r * 1.8f * grow, r * 0.9f * grow, RareBurstStars, -a, color.Lightened(0.6f), null, 4);
      } else if (outer > 0) {
        for (int k = 0; k < RareBurstStars; k++) {
          var tip = At(2 * k, outer);
          var left = tip.Lerp(At(2 * k - 1, inner), 0.5f);
          var right = tip.Lerp(At(2 * k + 1, inner), 0.5f);
          canvas.DrawPolyline(new[] { left, tip, right }, StarInk, 8);
          canvas.DrawColoredPolygon(new[] { left, tip, right }, color);
        }
      }
    }
    var motif = _firing?.Look.Motif;
    // Motifs whose flow is Face are withheld from the flare.
    DrawFlare(canvas, front, SignatureLook(_signature), a, _signatureScale,
      motif != null && motif.Flow != SignatureMotifs.Flow.Face ? motif : null);
  }

  /// <summary>
  /// Draws a lasting spell aura with six cycling motes.
  /// </summary>
  void DrawSpell(CanvasItem canvas, bool front) {
    var (color, mote) = SignatureLook(_spell);
    float a = Step(_spellAge);
    // Fades in between age 0.8 and 1.2 and out as _spellLeft drops below 0.5; e.g. age 1.0 with 2
    // left gives 0.5.
    float fade = Mathf.Min(1f, _spellLeft / 0.5f) * Mathf.Clamp((a - 0.8f) / 0.4f, 0f, 1f);
    if (fade <= 0) {
      return;
    }
    float body = Mathf.Max(16f, _footY - _headY);
    float r = Mathf.Clamp(body * 0.5f, 14f, 34f) * _spellScale;
    if (!front) {
      // The glow covers at least r, or 80% of the scaled sprite width if larger.
      float glow = Mathf.Max(r, 0.8f * _sprites.HalfWidth * 2f * _spellScale);
      float pulse = 1 + 0.08f * Mathf.Sin(a * 3 + Info.Index);
      var light = color.Lightened(0.45f);
      // Squashes the glow so its height matches half the body plus 6.
      canvas.DrawSetTransform(new Vector2(0, _footY - body * 0.5f), 0f, new Vector2(1, (body * 0.5f + 6) / (glow + 6)));
      canvas.DrawCircle(Vector2.Zero, (glow + 12) * pulse, new Color(color, 0.3f * fade));
      canvas.DrawCircle(Vector2.Zero, (glow + 4) * pulse, new Color(light, 0.35f * fade));
      canvas.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
      float ring = (glow + 8) * pulse;
      DrawEllipse(canvas, new Vector2(0, _footY), ring, ring * 0.38f, new Color(color.Darkened(0.65f), 0.6f * fade), 5, 0, Mathf.Tau);
      DrawEllipse(canvas, new Vector2(0, _footY), ring, ring * 0.38f, new Color(light, 0.9f * fade), 2.5f, 0, Mathf.Tau);
    }
    for (int k = 0; k < 6; k++) {
      // Six motes cycle with a period of 1.4 of age, staggered by a sixth; PosMod wraps life into
      // 0..1.
      float life = Mathf.PosMod(a / 1.4f + k / 6f, 1f);
      // 2·sin is capped at 1, so each mote is fully visible between life 1/6 and 5/6 and fades at
      // both ends.
      float alpha = fade * Mathf.Min(1f, 2f * Mathf.Sin(Mathf.Pi * life));
      DrawMote(canvas, front, mote, color, k, life, k * Mathf.Tau / 6 + a * 2, alpha, r, body);
    }
  }

  /// <summary>
  /// Draws the hit reaction on _fx for 0.35 of age; a pending hazard replaces the star with the
  /// hazard's back layer.
  /// </summary>
  void DrawHit() {
    float a = Step(_hitAge);
    if (a > 0.35f) {
      return;
    }
    if (_hazard != null) {
      DrawHazard(_fx, false);
      return;
    }
    var color = TypeColor(_hitType);
    float body = Mathf.Max(16f, _footY - _headY);
    float r = Mathf.Clamp(body * 0.5f, 14f, 34f);
    float grow = Mathf.Min(1f, a / 0.06f);
    // Holds at 1 until 0.25 and reaches 0 at 0.35, the same cutoff as the early return.
    float fade = Mathf.Min(1f, 3.5f - a / 0.1f);
    var at = new Vector2(-r * 0.3f, _footY - body * 0.55f);
    DrawStar(_fx, at, r * 1.9f * grow, r * 0.7f * grow, 10, 0.3f, new Color(Colors.White, fade), new Color(color.Darkened(0.65f), fade), 4);
    DrawStar(_fx, at, r * 1.2f * grow, r * 0.5f * grow, 10, 0.3f, new Color(color.Lightened(0.3f), fade), null, 4);
  }

  /// <summary>
  /// Draws a hazard at the feet on an ellipse rx wide and 9 high: a web for sticky-web, otherwise a
  /// star and seven spikes.
  /// </summary>
  void DrawHazard(CanvasItem canvas, bool front) {
    float a = Step(_hitAge);
    if (a > 0.35f) {
      return;
    }
    var color = TypeColor(_hazard.Type);
    float r = Mathf.Clamp(Mathf.Max(16f, _footY - _headY) * 0.5f, 14f, 34f);
    float grow = Mathf.Min(1f, a / 0.06f);
    float fade = Mathf.Min(1f, 3.5f - a / 0.1f);
    var foot = new Vector2(0, _footY);
    var ink = new Color(color.Darkened(0.65f), fade);
    float rx = r * 1.3f * grow, ry = 9 * grow;
    if (_hazard.Key == "sticky-web") {
      for (int k = 0; k < 8; k++) {
        float angle = (k + 0.5f) * Mathf.Tau / 8;
        // Spokes with a positive sine lie below the feet, nearer the viewer, so they go in the
        // front layer.
        if (Mathf.Sin(angle) > 0 != front) {
          continue;
        }
        var end = foot + new Vector2(Mathf.Cos(angle) * rx, Mathf.Sin(angle) * ry);
        canvas.DrawLine(foot, end, ink, 4);
        canvas.DrawLine(foot, end, new Color(Colors.White, fade), 2);
      }
      for (int n = 1; n <= 2; n++) {
        // Front takes the lower half-ellipse 0..π and back the upper π..2π, so the two layers join
        // into full rings.
        float from = front ? 0f : Mathf.Pi;
        float to = from + Mathf.Pi;
        DrawEllipse(canvas, foot, rx * n / 2.2f, ry * n / 2.2f, ink, 4, from, to);
        DrawEllipse(canvas, foot, rx * n / 2.2f, ry * n / 2.2f, new Color(Colors.White, fade), 2, from, to);
      }
      return;
    }
    if (!front) {
      DrawStar(canvas, foot + new Vector2(0, -r * 0.4f), r * 1.4f * grow, r * 0.6f * grow, 10, 0.3f, new Color(Colors.White, fade), ink, 4);
    }
    // Spikes rise over 0.08, hold until 0.2 and sink to nothing at 0.35.
    float rise = Mathf.Min(1f, a / 0.08f) * (1 - Mathf.Max(0f, a - 0.2f) / 0.15f);
    for (int k = 0; k < 7; k++) {
      float angle = (k + 0.5f) * Mathf.Tau / 7;
      if (Mathf.Sin(angle) > 0 != front) {
        continue;
      }
      var at = foot + new Vector2(Mathf.Cos(angle) * rx, Mathf.Sin(angle) * ry);
      float height = (k % 2 == 0 ? 16 : 12) * rise;
      var spike = new[] { at + new Vector2(-5, 0), at + new Vector2(0, -height), at + new Vector2(5, 0), at + new Vector2(-5, 0) };
      canvas.DrawColoredPolygon(spike[..3], new Color(color.Lightened(0.15f), fade));
      canvas.DrawPolyline(spike, ink, 2);
    }
  }

  void DrawShrug() {
    // Requires _shrug to hold a value.
    var (_, type, outcome, source) = _shrug.Value;
    float a = Step(_shrugAge);
    var color = TypeColor(type);
    var (center, rx, ry) = Shield;
    // Holds at 1 until 0.3 and reaches 0 at 0.5.
    float fade = Mathf.Min(1f, (0.5f - a) / 0.2f);
    if (outcome == Outcome.Absorb) {
      // Absorb collapses the ring from 1.5 to 0.2 of the shield over 0.3 of age while it fades.
      float k = Mathf.Min(1f, a / 0.3f);
      float size = Mathf.Lerp(1.5f, 0.2f, k);
      DrawEllipse(_fx, center, rx * size, ry * size, new Color(color.Darkened(0.65f), 1 - k), 6, 0, Mathf.Tau);
      DrawEllipse(_fx, center, rx * size, ry * size, new Color(color.Lightened(0.4f), 1 - k), 3, 0, Mathf.Tau);
      return;
    }
    // Direction from this shield's centre to the source's shield centre, both in this racer's
    // space; a zero vector falls back to Left.
    var dir = source.Position + source.Shield.Center - Position - center;
    dir = dir == Vector2.Zero ? Vector2.Left : dir.Normalized();
    float grow = Mathf.Min(1f, a / 0.06f);
    // The angle in the same cos·rx, sin·ry form the rim uses, so the bright arc centres where the
    // shot lands.
    float facing = Mathf.Atan2(dir.Y / ry, dir.X / rx);
    bool protect = outcome == Outcome.Protect;
    var tint = protect ? ProtectColor : Colors.White;
    var rim = new Vector2[24];
    for (int k = 0; k < rim.Length; k++) {
      rim[k] = center + new Vector2(Mathf.Cos(k * Mathf.Tau / 24) * rx, Mathf.Sin(k * Mathf.Tau / 24) * ry) * grow;
    }
    _fx.DrawColoredPolygon(rim, new Color(tint, (protect ? 0.35f : 0.15f) * fade));
    DrawEllipse(_fx, center, rx * grow, ry * grow, new Color(tint.Darkened(0.7f), (protect ? 1f : 0.5f) * fade), 6, 0, Mathf.Tau);
    DrawEllipse(_fx, center, rx * grow, ry * grow, new Color(tint, (protect ? 1f : 0.6f) * fade), protect ? 4 : 2, 0, Mathf.Tau);
    // The highlighted arc spans 1.1 radians each side of that angle.
    DrawEllipse(_fx, center, rx * grow, ry * grow, new Color(tint.Darkened(0.7f), fade), 8, facing - 1.1f, facing + 1.1f);
    DrawEllipse(_fx, center, rx * grow, ry * grow, new Color(Colors.White, fade), 4, facing - 1.1f, facing + 1.1f);
    if (protect) {
      DrawSparkle(_fx, center + new Vector2(-rx * 0.55f, -ry * 0.6f) * grow, 8, new Color(Colors.White, fade));
    }
    var hit = center + ShieldEdge(dir);
    float burst = Mathf.Min(1f, a / 0.35f);
    for (int k = 0; k < 5; k++) {
      // Five sparkles fan from −1 to +1 radian around dir, flying from 4 to 32 px out while
      // shrinking and fading.
      DrawSparkle(_fx, hit + dir.Rotated((k - 2) * 0.5f) * (4 + burst * 28), 8 * (1 - burst * 0.5f), new Color(color.Lightened(0.2f), 1 - burst));
    }
  }

  (Vector2 Center, float RadiusX, float RadiusY) Shield {
    get {
      float body = Mathf.Max(16f, _footY - _headY);
      // E.g. body 40 gives centre (0, footY−20), rx 20·1.4+4 = 32 and ry 30.
      return (new Vector2(0, _footY - body * 0.5f), Mathf.Clamp(body * 0.5f, 14f, 34f) * 1.4f + 4, body * 0.5f + 10);
    }
  }

  /// <summary>
  /// Scales dir onto the shield ellipse x²/rx² + y²/ry² = 1; with rx 32, dir (1, 0) returns (32,
  /// 0). A zero dir points Left.
  /// </summary>
  Vector2 ShieldEdge(Vector2 dir) {
    var (_, rx, ry) = Shield;
    if (dir == Vector2.Zero) {
      dir = Vector2.Left;
    }
    return dir / Mathf.Sqrt(dir.X * dir.X / (rx * rx) + dir.Y * dir.Y / (ry * ry));
  }

  /// <summary>
  /// Checks paralysis while stumbling first, then frozen, then poison or burn; anything else gives
  /// white.
  /// </summary>
  Color StatusFlash() {
    if (_status == RacerStatus.Paralysis && _action == RacerAction.Stumble) {
      // The flash repeats every 0.2 of _t.
      return Flash(StatusColor(_status), (float)(_t % 0.2), 0.4f, 2.5f);
    }
    if (_status == RacerStatus.Frozen) {
      return FrozenTint;
    }
    if (_status is not (RacerStatus.Poison or RacerStatus.Burn)) {
      return Colors.White;
    }
    // A 2-unit cycle flashing for its first 0.5; the 1.5 offset makes the first flash begin at
    // status age 0.5.
    float phase = (_statusAge + 1.5f) % 2f;
    if (!(phase < 0.5f)) {
      return Colors.White;
    }
    return Flash(StatusColor(_status), phase, 0.5f, 2f);
  }

  /// <summary>
  /// Sleep and Drowsy share one fixed blue; statuses not listed give white.
  /// </summary>
  public static Color StatusColor(RacerStatus s) {
    switch (s) {
      case RacerStatus.Poison:
        return TypeColor("poison");
      case RacerStatus.Burn:
        return TypeColor("fire");
      case RacerStatus.Paralysis:
        return TypeColor("electric");
      case RacerStatus.Sleep:
      case RacerStatus.Drowsy:
        return new Color("90b8f8");
      case RacerStatus.Confused:
        return TypeColor("psychic");
      case RacerStatus.Frozen:
        return TypeColor("ice");
      default:
        return Colors.White;
    }
  }
}
