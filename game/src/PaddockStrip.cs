using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// La carrera en una franja: cada paso del rumbo pintado con su color — con su nombre
/// cuando cabe y una marca encima si tiene desvío —, y la cinta de meta a cuadros a la
/// derecha.
/// </summary>
public partial class PaddockStrip : Control
{
    public Course Course = null!;

    private const float Flag = 14;
    private const float BarTop = 4;
    private const float BarHeight = 26;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Deferred so the zones are laid out from the strip's final Size rather than its size at
        // _Ready.
        Callable.From(Zones).CallDeferred();
    }

    /// <summary>
    /// Una zona de aclaración por paso: tocada, cuenta qué paso es. Se montan diferidas,
    /// cuando la franja ya tiene su tamaño.
    /// </summary>
    private void Zones()
    {
        // Flag pixels on the right are kept for the checkered finish. Every course unit maps to
        // the same width, so segments are proportional to their Length.
        var scale = (Size.X - Flag) / Course.Length;
        float x = 0;
        var offset = 0;
        for (var i = 0; i < Course.Segments.Length; i++)
        {
            var s = Course.Segments[i];
            // Copies taken for the closure. The loop variable i is shared across iterations, and
            // offset keeps changing, so the tooltip needs its own values.
            var at = offset;
            var index = i;
            var zone = new Control()
            {
                Position = new Vector2(x, 0),
                Size = new Vector2(System.Math.Max(4, s.Length * scale), BarTop + BarHeight + 4),
                MouseFilter = MouseFilterEnum.Pass,
            };
            AddChild(zone);
            InfoTips.Attach(zone, () => PaddockText.Segment(Course, index, at));
            x += s.Length * scale;
            offset += s.Length;
        }
    }

    public override void _Draw()
    {
        var w = Size.X - Flag;
        var scale = w / Course.Length;
        float x = 0;
        var ink = CareerTheme.FrameDark;
        // The dark frame is drawn first and 2px larger on every side, so it shows as a border
        // around the segments.
        DrawRect(new Rect2(-2, BarTop - 2, w + 4, BarHeight + 4), ink);
        foreach (var s in Course.Segments)
        {
            var seg = s.Length * scale;
            var c = CourseMap.KindColor(s);
            DrawRect(new Rect2(x, BarTop, seg, BarHeight), c);
            DrawRect(new Rect2(x, BarTop, seg, 3), c.Lightened(0.25f));
            // A fork is marked by a 4px stripe above the bar: white when the fork leads to a Fly
            // segment, purple otherwise.
            if (s.Fork != null) DrawRect(new Rect2(x, -2, seg, 4), s.Fork.Kind == SegmentKind.Fly ? Colors.White : new Color("b794f4"));
            var label = Label(s);
            var font = CareerTheme.Label;
            var lw = font.GetStringSize(label, fontSize: 13).X;
            // The name is drawn only when it fits with 3px spare on each side. Empty labels are
            // skipped.
            if (label != "" && lw + 6 <= seg)
                DrawString(font, new Vector2(x + (seg - lw) / 2, BarTop + BarHeight - 8), label,
                    fontSize: 13, modulate: c.Luminance > 0.55f ? new Color(CareerTheme.FrameDark, 0.85f) : new Color(1f, 1f, 1f, 0.95f));
            // Dividers go only between segments, never on the bar's left edge.
            if (x > 0) DrawRect(new Rect2(x - 1, BarTop, 2, BarHeight), ink);
            x += seg;
        }

        // A 3 × 6 checker of 4px cells. At w + 2 it is 12px wide, so it fits inside the 14px Flag
        // reserve.
        for (var row = 0; row < 6; row++)
            for (var col = 0; col < 3; col++)
                DrawRect(new Rect2(w + 2 + col * 4, BarTop + 1 + row * 4, 4, 4),
                    (row + col) % 2 == 0 ? Colors.White : ink);
    }

    private static string Label(Segment s) => (s.Kind switch
    {
        SegmentKind.Swim => GameText.Get("paddock.kind.swim"),
        SegmentKind.Fly => GameText.Get("paddock.kind.fly"),
        SegmentKind.Climb => GameText.Get("paddock.kind.climb"),
        SegmentKind.Hazard => PaddockText.HazardName(s.Hazard),
        SegmentKind.Berry => GameText.Get("paddock.kind.berry"),
        SegmentKind.Focus => GameText.Get("paddock.kind.focus"),
        SegmentKind.Final => GameText.Get("paddock.kind.final"),
        _ => GameText.Get("paddock.kind.run"),
    }).ToUpperInvariant();
}

/// <summary>
/// El icono de una marca del paddock, el mismo dondequiera que aparezca: triángulo en
/// contorno o relleno, anillo y doble anillo.
/// </summary>
public partial class MarkIcon : Control
{
    public Career.PaddockMark Mark;

    /// <summary>Tinta propia cuando el icono va sobre un relleno.</summary>
    public Color? Ink;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(22, 22);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw() => Draw(this, Size / 2, Mathf.Min(Size.X, Size.Y) / 2 - 2, Mark, 1f, Ink);

    /// <summary>
    /// El signo de una marca dibujado sobre cualquier lienzo (triángulo, anillo o doble anillo).
    /// </summary>
    public static void Draw(CanvasItem on, Vector2 c, float r, Career.PaddockMark mark, float alpha = 1f, Color? ink = null)
    {
        var col = ink ?? PaddockText.MarkColor(mark);
        // The alpha overrides any alpha carried by the ink or the mark colour.
        col.A = alpha;
        switch (mark)
        {
            case Career.PaddockMark.Outsider:
            case Career.PaddockMark.Third:
                {
                    var tri = new[] { c + new Vector2(0, -r), c + new Vector2(r * 0.95f, r * 0.75f), c + new Vector2(-r * 0.95f, r * 0.75f) };
                    if (mark == Career.PaddockMark.Third)
                        on.DrawColoredPolygon(tri, col);
                    else
                        on.DrawPolyline(new[] { tri[0], tri[1], tri[2], tri[0] }, col, 2.5f, true);
                    break;
                }
            case Career.PaddockMark.Second:
                on.DrawArc(c, r * 0.85f, 0, Mathf.Tau, 32, col, 3f, true);
                break;
            case Career.PaddockMark.Favourite:
                on.DrawArc(c, r, 0, Mathf.Tau, 32, col, 2.5f, true);
                on.DrawArc(c, r * 0.5f, 0, Mathf.Tau, 24, col, 2.5f, true);
                break;
        }
    }
}

/// <summary>
/// Los colores de los puestos de salida: cada puesto con su pareja de fondo y letra.
/// </summary>
public static class GateColors
{
    /// <summary>
    /// Las ocho parejas de puesto; con más de 8 participantes los puestos altos las
    /// comparten.
    /// </summary>
    private static readonly (Color Bg, Color Fg)[] Frames =
    {
        (new Color("ffffff"), new Color("1f2a44")),
        (new Color("1f2a44"), new Color("ffffff")),
        (new Color("e2484f"), new Color("ffffff")),
        (new Color("2f7cf6"), new Color("ffffff")),
        (new Color("f8d030"), new Color("1f2a44")),
        (new Color("2fae6b"), new Color("ffffff")),
        (new Color("f08a1c"), new Color("ffffff")),
        (new Color("f58fb5"), new Color("1f2a44"))
    };

    /// <summary>
    /// De qué color es este puesto, en un tablero con <paramref name="runners"/>
    /// participantes: con hasta ocho, el suyo; con más, los últimos puestos comparten
    /// color de dos en dos dentro de <see cref="Frames"/>.
    /// </summary>
    public static int Frame(int gate, int runners)
    {
        // Gates up to `over` keep their own colour, and the ones after it share colours in pairs.
        // With 10 runners, over = 6: gates 7–8 get colour 7 and gates 9–10 get colour 8. From 16
        // runners on, over = 0 and every colour is shared by two gates.
        var over = System.Math.Max(0, 8 - System.Math.Max(0, runners - 8));
        return gate <= over ? gate : over + (gate - over + 1) / 2;
    }

    /// <summary>
    /// The clamp keeps the index inside the eight pairs. With more than 16 runners, gates past 16
    /// compute colour 9 or higher and all fall back to colour 8. Gate 0 or negative gates fall back
    /// to colour 1.
    /// </summary>
    public static (Color Bg, Color Fg) Of(int gate, int runners) => Frames[System.Math.Clamp(Frame(gate, runners), 1, 8) - 1];

    /// <summary>
    /// La pareja para el puesto <paramref name="gate"/> con la letra legible.
    ///
    /// Si la letra del puesto no alcanza el contraste, se prueba la otra (oscura o blanca);
    /// si tampoco, el fondo se ajusta con <see cref="CareerTheme.FillFor"/>.
    /// </summary>
    public static (Color Bg, Color Fg) Print(int gate, int runners)
    {
        var (bg, fg) = Of(gate, runners);
        // Minimum contrast ratio that the chosen text/background pair must reach.
        const float need = 4.55f;
        var white = Colors.White;
        var dark = new Color("1f2a44");
        if (CareerTheme.Contrast(fg, bg) >= need) return (bg, fg);

        // Si no, la letra contraria: oscura en vez de blanca, o blanca.
        var ink = fg == white ? dark : white;
        if (CareerTheme.Contrast(ink, bg) >= need) return (bg, ink);
        // If neither ink reaches the threshold, the background is adjusted and the original text
        // colour is kept.
        return (CareerTheme.FillFor(bg, fg, need), fg);
    }

    /// <summary>
    /// La chapa de un puesto: su número sobre la pareja legible del puesto.
    /// </summary>
    public static PanelContainer Chip(int gate, int runners, int width = 28)
    {
        var (bg, fg) = Print(gate, runners);
        var chip = new PanelContainer()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(width, 0),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        // Near-white chips get a grey border so they stay visible on light panels.
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(bg, bg.Luminance > 0.9f ? new Color("c5cede") : null, 2, 1, false, 4));
        var label = CareerTheme.Text(gate.ToString(), CareerTheme.Data, 17, fg);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        chip.AddChild(label);
        return chip;
    }
}

/// <summary>
/// Una barra de valor contra un máximo, con una marca opcional, para que las comparaciones
/// se vean a golpe de ojo y no de memoria. Solo dibuja; no guarda nada aparte.
/// </summary>
public partial class CompareBar : Control
{
    public float Value;
    public float Max = 1f;
    public float Mark = -1f;
    public Color Fill = Colors.White;
    public Color MarkColor = Colors.Black;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        var size = Size;
        var box = new Rect2(Vector2.Zero, size);
        var under = new StyleBoxFlat { BgColor = CareerTheme.Inset, AntiAliasing = true };
        under.SetCornerRadiusAll((int)(size.Y / 2));
        under.BorderColor = CareerTheme.Skin.Light ? CareerTheme.FrameMid.Darkened(0.08f) : CareerTheme.FrameDark;
        under.SetBorderWidthAll(1);
        DrawStyleBox(under, box);
        // The divisor is at least 1, so a Max of zero or below 1 is treated as 1. This keeps the
        // division from failing, and the fraction is clamped to 0–1.
        var fraction = Mathf.Clamp(Value / System.Math.Max(1, Max), 0f, 1f);
        if (fraction > 0f)
        {
            var fill = new StyleBoxFlat { BgColor = Fill, AntiAliasing = true };
            fill.SetCornerRadiusAll((int)(size.Y / 2) - 1);
            // The fill is at least as wide as it is tall, so the rounded ends never collapse into
            // a thin sliver when the fraction is small.
            DrawStyleBox(fill, new Rect2(1, 1, System.Math.Max(size.Y - 2, (size.X - 2) * fraction), size.Y - 2));
        }
        // A negative Mark means no marker is drawn.
        if (Mark >= 0f)
        {
            // The marker is placed on the same 1px-inset track as the fill, so a Mark equal to
            // Value lines up with the fill's end.
            var mark = 1 + (size.X - 2) * Mathf.Clamp(Mark / System.Math.Max(1, Max), 0f, 1f);
            DrawRect(new Rect2(mark - 1.5f, -3, 3, size.Y + 6), MarkColor);
        }
    }
}
