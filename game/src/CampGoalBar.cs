/*
 * Draws a 20-pixel rounded track centred vertically, fills it from the left by Mine's share of
 * Top, and marks Theirs's share with a 3-pixel notch overhanging the track by 3 pixels each side.
 */
using System;
using Godot;

namespace TorsaTec.Game
{
  /// A proportion bar. The fill is this side's share of the target; the notch is the other side's.
  public partial class CampGoalBar : Control
  {
    public int Mine, Theirs;
    public int Top = 1;
    public Color Color = Colors.White;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;
    public override void _Draw()
    {
      var track = new Rect2(0, (Size.Y - 20) / 2, Size.X, 20);
      var bg = new StyleBoxFlat { BgColor = CareerTheme.Skin.Light ? new Color("eef1f6") : CareerTheme.Inset, AntiAliasing = true };
      bg.SetCornerRadiusAll(4);
      DrawStyleBox(bg, track);
      // Top below 1 counts as 1, and the share is clamped to 0..1. With Top 10, Mine 4 and a
      // 200-wide track, the fill is 80.
      float mine = track.Size.X * Math.Clamp(Mine / (float)Math.Max(1, Top), 0, 1);
      // A fill of a pixel or less is skipped.
      if (mine > 1)
      {
        var fill = new StyleBoxFlat { BgColor = Color, AntiAliasing = true };
        fill.SetCornerRadiusAll(4);
        DrawStyleBox(fill, new Rect2(track.Position, new Vector2(mine, track.Size.Y)));
      }
      float theirs = track.Size.X * Math.Clamp(Theirs / (float)Math.Max(1, Top), 0, 1);
      // The notch is centred on its share, then clamped to stay within the track.
      DrawRect(new Rect2(Math.Clamp(theirs - 1.5f, 0, track.Size.X - 3), track.Position.Y - 3, 3, track.Size.Y + 6), CareerTheme.Ink);
    }
  }
}
