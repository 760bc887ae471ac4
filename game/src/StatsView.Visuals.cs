/*
 * Draws the results screen's race-stat graphics as custom Godot controls. StatMarkIcon paints one
 * small glyph picked by its Mark kind, and its static Diamond helper can draw the winner shape on
 * any canvas item. StatTimeline reads a StatReport, which must be set before the first _Draw. It
 * places each mark at its At fraction along a padded horizontal track and labels it with localized
 * text.
 */
using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class StatMarkIcon : Control
{
    public enum Kind
    {
        You,
        Winner,
        Middle,
    }

    public Kind Mark;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        var c = Size / 2f;
        switch (Mark)
        {
            case Kind.You:
                DrawCircle(c, 6f, UiTheme.Gold);
                break;
            case Kind.Winner:
                Diamond(this, c, 5f, UiTheme.Ink, UiTheme.WindowFill);
                break;
            // Middle, and any kind not matched above, gets a thin 2×14 vertical bar centred on c.
            default:
                DrawRect(new Rect2(c.X - 1f, c.Y - 7f, 2f, 14f), UiTheme.Muted);
                break;
        }
    }

    /// <summary>
    /// Paints an outer diamond 2 px larger in the edge color, then the fill diamond over it,
    /// leaving a 2 px border; r=5 gives half-diagonals of 7 and 5.
    /// </summary>
    public static void Diamond(CanvasItem ci, Vector2 c, float r,
        Color fill, Color edge)
    {
        ci.DrawColoredPolygon(new[]
        {
            c + new Vector2(0f, -r - 2f), c + new Vector2(r + 2f, 0f),
            c + new Vector2(0f, r + 2f), c + new Vector2(-r - 2f, 0f),
        }, edge);
        ci.DrawColoredPolygon(new[]
        {
            c + new Vector2(0f, -r), c + new Vector2(r, 0f),
            c + new Vector2(0f, r), c + new Vector2(-r, 0f),
        }, fill);
    }
}

/// <summary>
/// One race in narrative order: what the build stood on, where it split
/// from the field, what won, where home broke, and how it ended.
/// </summary>
public partial class StatTimeline : Control
{
    public StatReport Report = null!;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>
    /// Gate, out and finish show an ordinal place, field-out has none, and any unmatched key falls
    /// back to the finish wording.
    /// </summary>
    private static string Label(StatMark m) => m.Key switch
    {
        "gate" => GameText.Format("results.stats.mark.gate",
            new KeywordArgs().Set("place", GameText.Ordinal(m.Place), Tone.Plain)),
        "out" => GameText.Format("results.stats.mark.out",
            new KeywordArgs().Set("place", GameText.Ordinal(m.Place), Tone.Plain)),
        "field-out" => GameText.Get("results.stats.mark.field-out"),
        _ => GameText.Format("results.stats.mark.finish",
            new KeywordArgs().Set("place", GameText.Ordinal(m.Place), Tone.Plain)),
    };

    public override void _Draw()
    {
        const int size = 12;
        const float pad = 10f;
        // The track spans the width minus 10 px on each side, and is at least 1 px; a width of 220
        // gives 200, so At 0.5 lands at x 110.
        var track = Math.Max(1f, Size.X - pad * 2f);
        const float y = 24f;
        var trackColor = UiTheme.Skin.Light ? UiTheme.FrameMid : UiTheme.FrameLight;
        DrawRect(new Rect2(pad, y - 3f, track, 6f), new Color(trackColor, 0.55f));
        var marks = Report.Marks;
        // On a stamina loss the out (left home) is the verdict, painted bad.
        var stayed = Report.Verdict.Key == "stamina"
            || Report.Rows[1].Fact.Key == "sta.early";
        var leftHomeMark = marks.FirstOrDefault(m => m.Key == "out");
        // The bad stretch runs from the out mark to the right end of the track.
        if (leftHomeMark is not null && stayed)
            DrawRect(new Rect2(
                pad + track * (float)leftHomeMark.At, y - 3f,
                track * (1f - (float)leftHomeMark.At), 6f),
                UiTheme.Bad);
        var lastMarkRight = float.NegativeInfinity;
        foreach (var m in marks)
        {
            var x = pad + track * (float)m.At;
            Color color = m.Key switch
            {
                "out" => stayed ? UiTheme.Bad : StatsView.StatColor(1),
                "field-out" => UiTheme.Ink,
                "finish" => UiTheme.Gold,
                _ => StatsView.StatColor(2),
            };
            // The 7 px window-colored disc under the 5 px dot leaves a 2 px halo between touching
            // marks.
            DrawCircle(new Vector2(x, y), 7f, UiTheme.WindowFill);
            DrawCircle(new Vector2(x, y), 5f, color);
            var text = Label(m).ToUpperInvariant();
            var size2 = UiTheme.Label.GetStringSize(
                text, HorizontalAlignment.Left, -1, size);
            var tx = Math.Clamp(x - size2.X / 2f, 0f,
                Math.Max(0f, Size.X - size2.X));
            // A label starting within 6 px of the last above-track label's right edge moves below
            // the track.
            var below = tx < lastMarkRight + 6f;
            var ty = below ? y + 10f + UiTheme.Label.GetAscent(size)
                : y - 11f;
            var textColor = m.Key == "out" && stayed
                ? UiTheme.Readable(UiTheme.Bad) : UiTheme.Muted;
            DrawString(UiTheme.Label, new Vector2(tx, ty), text,
                HorizontalAlignment.Left, -1, size, textColor);
            // Only above-track labels advance this edge, so each new label is tested against the
            // upper row alone.
            if (!below) lastMarkRight = tx + size2.X;
        }
    }
}
