/*
 * Speech panel whose text is revealed gradually. _Ready builds a rounded styled panel holding an
 * upper-case name label above a wrapping message label. Say loads a speaker and message and hides
 * every character. _Process then reveals about 40 characters per second and plays a speak sound
 * whenever the visible count crosses a multiple of three, while _Draw adds a downward tail.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>Rounded panel that pops its text on letter by letter, with a beep every few letters.</summary>
public partial class SpeechBubble : PanelContainer
{
    /// <summary>
    /// Fraction of the width where the tail sits: 0.3 on a 400-wide bubble centers it near x 120.
    /// </summary>
    public float TailX = 0.3f;
    private Label _line;
    private Label _who;
    private string _text = "";
    /// <summary>
    /// Fractional character count built up from frame time, so slow or fast frames still average 40
    /// per second.
    /// </summary>
    private double _shown;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var sb = new StyleBoxFlat
        {
            BgColor = MenuStyle.Fill, AntiAliasing = true,
            ContentMarginLeft = 18, ContentMarginRight = 18, ContentMarginTop = 10, ContentMarginBottom = 12,
        };
        sb.SetCornerRadiusAll(14);
        sb.ShadowColor = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.2f : 0.45f);
        sb.ShadowSize = 10; sb.ShadowOffset = new Vector2(0, 5);
        AddThemeStyleboxOverride("panel", sb);

        var v = MenuStyle.VBox(2); AddChild(v);
        _who = MenuStyle.Caps("", 12, MenuStyle.AccentText);
        v.AddChild(_who);
        _line = MenuStyle.Text("", MenuStyle.Message, 18, MenuStyle.Ink);
        _line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Gives the autowrapping label a width to wrap against instead of collapsing.
        _line.CustomMinimumSize = new Vector2(300, 0);
        v.AddChild(_line);
    }

    public void Say(string who, string text)
    {
        _who.Text = who.ToUpperInvariant();
        // Zero visible characters restarts the reveal, and _shown is reset with it so both stay in
        // step.
        _text = text; _line.Text = text; _line.VisibleCharacters = 0; _shown = 0;
    }

    public override void _Process(double delta)
    {
        // Nothing to do once the whole text shows; a negative count, which Godot treats as all
        // visible, is also treated as finished.
        if (_line.VisibleCharacters >= _text.Length || _line.VisibleCharacters < 0) return;
        _shown += delta * 40.0;
        int want = Math.Min(_text.Length, (int)_shown);
        if (want != _line.VisibleCharacters)
        {
            // Compares groups of three, so going from 2 to 3 beeps, and a frame that skips several
            // letters beeps at most once.
            if (want / 3 != _line.VisibleCharacters / 3) MenuSound.Play("speak");
            _line.VisibleCharacters = want;
        }
    }

    public override void _Draw()
    {
        // Little triangular tail pointing down.
        float x = Size.X * TailX;
        // The tail extends 16 pixels below the control's own rect, and its tip sits 2 pixels right
        // of centre.
        DrawColoredPolygon(new[] { new Vector2(x - 12, Size.Y - 1), new Vector2(x + 12, Size.Y - 1), new Vector2(x + 2, Size.Y + 16) }, MenuStyle.Fill);
    }
}
