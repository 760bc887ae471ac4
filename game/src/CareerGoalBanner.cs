using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// The race plate's announcement of the race the player is stepping into: which
/// race, and either what it asks or its tier and the player's favourite ranking.
/// Drawn as a slanted card across the field like a race card the announcer holds
/// up; it slides in, holds, and slides away.
/// </summary>
public partial class CareerGoalBanner : Control
{
    public RaceDay Day;
    public double Time;
    public float Left = 300;

    const float Slide = 0.35f;
    const float Top = 244f;
    const float Height = 40f;
    const float Slant = 16f;

    public override void _Draw()
    {
        // A t of zero is 0.15 seconds after the clock's zero; the card is drawn only until t
        // reaches 3.05.
        var t = (float)Time - 0.15f;            // a beat for the race plate to fade in
        if (t < 0 || t >= 2.7f + Slide) return;
        var spread = Mathf.Min(1f, t / Slide);      // unfolds over the slide time
        var vanish = Mathf.Clamp((t - 2.7f) / Slide, 0, 1);   // folds away for the last 0.35
        // A cubic ease-out: at half the slide time, ease is 1 - 0.5³ = 0.875.
        var ease = 1 - Mathf.Pow(1 - spread, 3);
        var race = Day.Race;
        var says = race.Goal
            ? GameText.Format("flow.race-plate.banner-goal", new KeywordArgs().Set("race", CareerShown.Shown(race).ToUpperInvariant(), Tone.Plain).Set("need", race.NeedText.ToUpperInvariant(), Tone.Plain))
            : GameText.Format("flow.race-plate.banner-race", new KeywordArgs().Set("race", CareerShown.Shown(race).ToUpperInvariant(), Tone.Plain).Set("tier", CareerShown.Shown(Day.Preview.Tier).ToUpperInvariant(), Tone.Plain).Set("rank", Day.Preview.Favourite.ToString(), Tone.Plain));
        var font = UiTheme.Label;
        float textW = font.GetStringSize(says, HorizontalAlignment.Left, -1, 22).X;
        // 35 pixels of padding on each side of the text.
        var width = textW + 70;
        // The centre sits at Left plus half the remaining width, starts a full width to the left
        // and, as vanish runs from 0 to 1, moves right by up to a full width, quadratically. With
        // width 1000 and Left 300, it rests at 650.
        float offset = Left + (Size.X - Left) / 2 - Size.X * (1 - ease) + Size.X * vanish * vanish;
        var left = offset - width / 2;
        var fill = race.Goal ? UiTheme.AccentFill : new Color(UiTheme.WindowFill, 0.92f);
        var ink = race.Goal ? UiTheme.OnAccent : UiTheme.Ink;
        // The top corners shift right and the bottom corners shift left by the slant, giving a
        // parallelogram leaning right.
        var tl = new Vector2(left + Slant, Top);
        var tr = new Vector2(left + width + Slant, Top);
        var br = new Vector2(left + width - Slant, Top + Height);
        var bl = new Vector2(left - Slant, Top + Height);
        DrawColoredPolygon(new[] { tl, tr, br, bl }, fill);
        DrawPolyline(new[] { tl, tr, br, bl, tl }, race.Goal ? UiTheme.Gold.Darkened(0.25f) : UiTheme.Gold, 2, false);
        // The text is centred on the card's centre and its baseline sits 12.08 pixels above the
        // card's bottom edge.
        DrawString(font, new Vector2(offset - textW / 2, Top + Height - 12.08f),
            says, HorizontalAlignment.Left, -1, 22, ink);
    }
}
