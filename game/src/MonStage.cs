using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>Character showcase - the same idle the camp bundle uses, one notch up: the trainer's
/// Mon on a warm glow disc that holds still while the Mon bounces, the way the camp's healthy
/// Pokemon reads.</summary>
public partial class MonStage : Control
{
  public Species Species;
  public bool Shiny;
  public int Zoom = 3;
  public Color Glow = new("f0457a");

  CampMon _mon;

  public override void _Ready()
  {
    // The click passes through - the cards rotate on their own rhythm, the Mon keeps the idle
    MouseFilter = MouseFilterEnum.Ignore;
    _mon = CampMon.Make(Species, Shiny, Zoom);
    _mon.Beat(0, "Idle");
    AddChild(_mon);
    Resized += Place;
    Place();
  }

  private void Place()
  {
    if (_mon == null)
      return;
    // Never crop the sprite - the GBA scale adapts to whatever box the panel gives the stage
    float h = _mon.Height / _mon.PixelScale;
    float yb = Size.Y - 22;
    int z = Zoom;
    // Steps the scale down from Zoom until the unscaled sprite height fits the box above the
    // baseline with 4px slack, but never below 2. Example: h=40, Size.Y=142 gives yb=120; Zoom 3
    // needs 120 and fits, Zoom 4 needs 160 and drops to 3.
    while (z > 2 && h * z > yb + 4)
      z--;
    // The Mon is rebuilt only when the fitted scale changes and the box has height, so repeated
    // resizes don't restart the idle.
    if (yb > 0 && z != _mon.PixelScale)
    {
      _mon.QueueFree();
      _mon = CampMon.Make(Species, Shiny, z);
      _mon.Beat(0, "Idle");
      AddChild(_mon);
    }
    _mon.Position = new Vector2(Size.X / 2, Size.Y - 22);
    QueueRedraw();
  }

  public override void _Draw()
  {
    // An oval glow pool under the Mon, grounding it on the stage
    Vector2 c = new(Size.X / 2, Size.Y - 22);
    // Squashing Y to 0.32 turns the circles into a flat oval; the transform is reset afterwards so
    // later drawing is unaffected.
    DrawSetTransform(c, 0f, new Vector2(1f, 0.32f));
    DrawCircle(Vector2.Zero, Size.X * 0.46f, new Color(Glow, 0.18f));
    DrawCircle(Vector2.Zero, Size.X * 0.36f, CareerTheme.Skin.Light ? new Color("ffffff") : CareerTheme.FrameMid);
    DrawArc(Vector2.Zero, Size.X * 0.36f, 0, Mathf.Tau, 48, new Color(Glow, 0.8f), 4f, true);
    DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
  }
}
