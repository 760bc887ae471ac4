using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Un fondo decorativo para la guía de paddock: degradado en franjas sobre la pantalla, cintas
/// oblicuas que la cruzan y, grande y suave abajo, el título del bloque. Puro dibujo sobre
/// <c>_Draw</c>; el resto de la pantalla se monta encima de él.
/// </summary>
public partial class PaddockBackdrop : Control
{
    /// <summary>El título del bloque (nombre del paso, o vacío en la vista en limpio).</summary>
    public string Title = "";

    /// <summary>Matiz de las cintas — por defecto el rosa de la marca.</summary>
    public Color Band = new Color("f0457a");

    /// <summary>
    /// Ignore the mouse so this backdrop never swallows clicks meant for the controls mounted on
    /// top of it.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        var s = Size;
        var screen = CampLayout.ScreenIn(this);

        // Degradado en franjas sobre la pantalla entera.
        var from = CareerTheme.BackdropTop;
        var to = CareerTheme.BackdropBottom;
        // Twenty-four bands, each 1px taller than its share, so rounding never leaves a gap
        // between bands. Dividing by 23 makes the last band land exactly on BackdropBottom.
        for (var row = 0; row < 24; row++)
            DrawRect(new Rect2(screen.Position.X, screen.Position.Y + screen.Size.Y * row / 24f,
                screen.Size.X, screen.Size.Y / 24f + 1f), from.Lerp(to, row / 23f));

        // Una cinta oblicua que cruza la pantalla de abajo arriba.
        void Ribbon(float x, float w, Color c)
        {
            // With slant 0.88 the ribbon's top edge sits 0.88 × height to the right of its bottom
            // edge. On a 600px-high control the offset is 528px.
            const float slant = 0.55f * 1.6f;
            var run = s.Y * slant;
            // Gives the left edge at height y: x at the bottom of the control, x + run at the top.
            float Width(float y) => x + run * (s.Y - y) / s.Y;
            var top = screen.Position.Y;
            var bot = screen.End.Y;
            DrawColoredPolygon(new[]
            {
                new Vector2(Width(bot), bot), new Vector2(Width(bot) + w, bot),
                new Vector2(Width(top) + w, top), new Vector2(Width(top), top),
            }, c);
        }

        Ribbon(-520f, 260f, new Color(Band, 0.07f));
        Ribbon(-180f, 90f, new Color(Band, 0.10f));
        Ribbon(-60f, 12f, new Color(Band, 0.35f));
        // The wide pale ribbon uses more opacity on light skins, because white on a light gradient
        // would otherwise barely show.
        Ribbon(560f, 340f, new Color(CareerTheme.Skin.Light ? Colors.White : CareerTheme.FrameLight,
            CareerTheme.Skin.Light ? 0.35f : 0.06f));

        if (Title != "")
        {
            var f = CareerTheme.Display;
            var size = 150;
            var text = f.GetStringSize(Title, fontSize: size).X;
            // Shrink the title only when it is wider than 1.4 × the width, keeping that overflow.
            // For example, with width 1000 and text measuring 2100 at size 150, the size becomes
            // 150 × 1400 / 2100 = 100.
            if (text > s.X * 1.4f) size = (int)(size * s.X * 1.4f / text);
            var tint = CareerTheme.Skin.Light ? new Color(CareerTheme.FrameDark, 0.06f) : new Color(1f, 1f, 1f, 0.05f);
            DrawString(f, new Vector2(24, s.Y - 18), Title, fontSize: size, modulate: tint);
        }
    }
}
