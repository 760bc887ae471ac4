using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// CLOSE as a drawn cross (<c>×</c>, U+00D7): the word "close" could be misread as the verb
/// in a sentence ("to close"); a cross at the same place cannot (/standards/writing-style.md
/// §3, /keywords §9.6). The tooltip still speaks the word.
/// </summary>
public partial class KeywordCrossButton : Button
{
    public override void _Draw()
    {
        // Reads the same theme colours the text overrides set, so the cross matches the pressed
        // and normal text colours. Hover and focus have no branch of their own here.
        var color = GetThemeColor(ButtonPressed ? "font_pressed_color" : "font_color");
        // Each arm spans 16% of the shorter side from the centre. On a 36-pixel button that is
        // about 5.8 pixels each way, a cross roughly 11.5 pixels across.
        float arm = Math.Min(Size.X, Size.Y) * 0.16f;
        var centre = Size / 2;
        DrawLine(centre + new Vector2(-arm, -arm), centre + new Vector2(arm, arm), color, 2.5f, true);
        DrawLine(centre + new Vector2(-arm, arm), centre + new Vector2(arm, -arm), color, 2.5f, true);
    }
}
