using System;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Portrait art lookup for the Career screens.
/// </summary>
public static class CareerArt {
  /// <summary>
  /// Prefers the chosen skin's own portrait, then (for shiny) the alternate
  /// portrait, then the species' default portrait.
  /// </summary>
  public static Texture2D Portrait(Species species, bool shiny = false,
      string? skin = null) {
    var chosen = SkinArt.For(species, skin, shiny);
    if (chosen != null) {
      var overworld = SkinArt.Portrait(species, chosen);
      if (overworld != null) return overworld;
    }
    // The shiny fallback is used only when the skin lookup gives no portrait, and if that file is
    // missing too the default portrait is used.
    if (shiny) {
      var pmd = GameContent.Texture(
        $"pokemon/portraits/{species.Sprite}/0000/0001.png");
      if (pmd != null) return pmd;
    }
    return GameContent.Texture($"pokemon/portraits/{species.Sprite}.png");
  }
}

/// <summary>
/// Clickable menu card: runtime-built overlays for the flash wash and the hot
/// ring, styled without relying on any imported theme.
/// </summary>
public partial class CareerCard : PanelContainer {
  public bool Enabled = true;
  private bool _hot;
  private Panel _flash = null!;
  private Panel _ring = null!;

  public event Action? Chosen;
  public event Action<bool>? Hovered;

  public override void _Ready() {
    MouseFilter = MouseFilterEnum.Pass;
    MouseDefaultCursorShape = Enabled ? CursorShape.PointingHand : CursorShape.Arrow;
    _flash = Overlay(new StyleBoxFlat { BgColor = new Color(CareerTheme.Accent, 0.45f) });
    // The wash starts fully transparent; Flash raises it to opaque and then tweens the alpha back
    // to zero.
    _flash.Modulate = new Color(1, 1, 1, 0);
    _ring = Overlay(new StyleBoxFlat { DrawCenter = false, BorderColor = CareerTheme.Accent });
    ((StyleBoxFlat)_ring.GetThemeStylebox("panel")).SetBorderWidthAll(4);
    MouseEntered += () => { if (Enabled) Hovered?.Invoke(true); };
    MouseExited += () => { if (Enabled) Hovered?.Invoke(false); };
    Restyle();
  }

  private Panel Overlay(StyleBoxFlat style) {
    style.AntiAliasing = true;
    style.SetCornerRadiusAll(CareerTheme.Skin.Radius);
    // The overlays ignore the mouse so that hover and clicks still reach the card beneath them.
    var p = new Panel {MouseFilter = MouseFilterEnum.Ignore};
    p.AddThemeStyleboxOverride("panel", style);
    AddChild(p);
    return p;
  }

  public override void _GuiInput(InputEvent e) {
    if (!Enabled) return;
    if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
      Chosen?.Invoke();
  }

  public bool Hot {
    get => _hot;
    set {
      // Setting Hot to its current value does nothing, which avoids rebuilding the style box.
      if (_hot == value) return;
      _hot = value;
      Restyle();
    }
  }

  /// <summary>A quick accent wash on the card.</summary>
  public void Flash() {
    _flash.Modulate = Colors.White;
    CreateTween().TweenProperty(_flash, "modulate:a", 0f, 0.35)
      .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
  }

  public void SetEnabled(bool on) {
    Enabled = on;
    MouseDefaultCursorShape = on ? CursorShape.PointingHand : CursorShape.Arrow;
    Restyle();
  }

  /// <summary>
  /// The card frame's single style site: window fill with the skin's drop
  /// shadow at rest, a dim border when disabled, an accent glow when hot.
  /// Rounding from the skin radius.
  /// </summary>
  private void Restyle() {
    var style = new StyleBoxFlat {
      BgColor = Enabled ? CareerTheme.WindowFill
        : new Color(CareerTheme.WindowFill, CareerTheme.Skin.Light ? 0.5f : 0.55f),
      AntiAliasing = true};
    style.SetContentMarginAll(0);
    style.SetCornerRadiusAll(CareerTheme.Skin.Radius);
    // Hot takes precedence over the disabled state, so a disabled card that is hot shows the
    // accent glow and no dim border.
    if (_hot) {
      style.ShadowColor = new Color(CareerTheme.Accent, 0.6f);
      style.ShadowSize = 14;
    } else if (Enabled && CareerTheme.Skin.Shadow > 0) {
      style.ShadowColor = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.16f : 0.45f);
      style.ShadowSize = CareerTheme.Skin.Shadow;
      // The shadow drops downward by half its size, so a Shadow of 8 gives an offset of 4.
      style.ShadowOffset = new Vector2(0, CareerTheme.Skin.Shadow / 2f);
    } else if (!Enabled) {
      style.BorderColor = CareerTheme.Skin.Light
        ? CareerTheme.FrameMid.Darkened(0.12f) : CareerTheme.FrameMid;
      style.SetBorderWidthAll(2);
    }
    AddThemeStyleboxOverride("panel", style);
    // Restyle can run before _Ready builds the ring, for example through Hot or SetEnabled, so the
    // null check keeps those calls from failing.
    if (_ring != null) _ring.Visible = _hot;
  }
}

/// <summary>A small control-drawn lightning bolt.</summary>
public partial class CareerBolt : Control {
  public Color Color = Colors.Gray;
  public override void _Ready() {
    MouseFilter = MouseFilterEnum.Ignore;
    CustomMinimumSize = new Vector2(12, 18);
  }
  public override void _Draw() {
    var pts = new[] {
      new Vector2(6, 0), new Vector2(0, 9.5f), new Vector2(4.5f, 9.5f),
      new Vector2(3, 16), new Vector2(10, 6), new Vector2(5.5f, 6)
    };
    // Uniform scale fitting the 10x16 design box inside Size without distortion; for the 12x18
    // minimum, k = min(1.2, 1.125) = 1.125.
    float k = Math.Min(Size.X / 10f, Size.Y / 16f);
    // Centres the scaled box; at 12x18 the drawn box is 11.25x18, so the offset is (0.375, 0).
    var off = (Size - new Vector2(10, 16) * k) / 2;
    DrawColoredPolygon(pts.Select(v => off + v * k).ToArray(), Color);
  }
}
