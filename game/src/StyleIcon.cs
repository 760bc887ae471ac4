using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// One RunningStyle as pixel art: a barchart with that style's column standing tallest, drawn in UiTheme's
/// palette - teal for the racer's own column inside a dark ring, muted for the rest.
/// </summary>
public partial class StyleIcon : Control
{
    public const float Width = 28;

    /// <summary>
    /// The teal of the racer's own column.
    /// </summary>
    public static readonly Color Lit = new("19a7c2");

    /// <summary>The pen's texel size.</summary>
    private const int Texel = 2;

    private RunningStyle _style;

    public RunningStyle Style { set { _style = value; QueueRedraw(); } get => _style; }

    /// <summary>
    /// Column order left to right: Escape, Lead, Chaser, Closer.
    /// </summary>
    public static int Bar(RunningStyle s) => s switch
    {
        RunningStyle.FrontRunner => 0,
        RunningStyle.PaceChaser => 1,
        RunningStyle.LateSurger => 2,
        _ => 3, // Closer
    };

    public override void _Draw()
    {
        // Column g spans two texels starting at 1 + 3g; rows above 5 shift one texel right, so
        // column 0 sits at x 2 for y 0 to 4 and x 1 below.
        int X(int g, int y) => 1 + g * 3 + (y < 5 ? 1 : 0);
        // Half the art's texel extent; doubled and subtracted from Size, it centers the 28 by 22
        // unit chart.
        Vector2I o = new Vector2I(14, 11);
        PixelPen pen = new PixelPen(this, Texel, ((Size - ((Vector2)o * 2)) / 2).Round(), true);
        var ringInk = new Color(0.12f, 0.16f, 0.27f, 1f);
        var muted = new Color(UiTheme.Muted, 0.6f);
        int rowIdx = Bar(_style);
        for (int g = 0; g < 4; g++)
        {
            // The racer's column is skipped here and drawn last, taller and ringed, so the muted
            // bars never paint over it.
            if (g == rowIdx) continue;
            for (int y = 2; y <= 8; y++) pen.Row(X(g, y), y, 2, muted);
        }

        // The ring is one texel wider on each side and one row taller at top and bottom than the
        // teal fill drawn over it.
        for (int y = 0; y <= 10; y++) pen.Row(X(rowIdx, y) - 1, y, 4, ringInk);
        for (int y = 1; y <= 9; y++) pen.Row(X(rowIdx, y), y, 2, Lit);
    }
}
