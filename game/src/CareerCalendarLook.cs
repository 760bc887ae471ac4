using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Builds the calendar menu button and draws its 36 by 36 icon.
/// </summary>
public static class CareerCalendarLook
{
    /// <summary>
    /// The menu button: a tiny calendar page - ink frame, accent clip and ring, a grid of days with
    /// one marked in the accent - in the UI's own language.
    /// </summary>
    public static Control Button(System.Action pressed, out Button button, float padTop, float padBottom)
    {
        var holder = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.Fill };
        button = new Button
        {
            Text = GameText.Get("calendar.button"), Icon = Glyph(), FocusMode = Control.FocusModeEnum.None,
            TooltipText = GameText.Get("calendar.button-tip"),
        };
        button.AddThemeConstantOverride("h_separation", 8);
        button.AddThemeConstantOverride("icon_max_width", CareerTheme.OnPhone(26, 34));
        button.Pressed += pressed;
        holder.AddChild(button);
        // Touch-ready height without spilling the toolbar: the holder is what the HBox measures,
        // and only its width tracks the button's own. The vertical pad is painted past the
        // holder's own box, upward and downward.
        var b = button;
        // Zero minimum height so the holder never makes the toolbar taller; only the width follows
        // the button.
        holder.CustomMinimumSize = new Vector2(b.GetCombinedMinimumSize().X, 0);
        // Keeps the holder's width in step when the button's minimum changes, such as after new
        // text.
        b.Resized += () => holder.CustomMinimumSize = new Vector2(b.GetCombinedMinimumSize().X, 0);
        holder.Resized += () =>
        {
            // The button starts padTop above the holder and is padTop plus padBottom taller, e.g.
            // 40 + 6 + 6 = 52.
            b.Position = new Vector2(0, -padTop);
            b.Size = new Vector2(holder.Size.X, holder.Size.Y + padTop + padBottom);
        };
        return holder;
    }

    private static ImageTexture Glyph()
    {
        // 36 by 36 with alpha, so the pixels left unfilled stay transparent around the page.
        var img = Image.CreateEmpty(36, 36, false, Image.Format.Rgba8);
        void Rect(int x, int y, int w, int h, Color f) => img.FillRect(new Rect2I(x, y, w, h), f);
        var ink = CareerTheme.Ink;
        var gold = CareerTheme.Accent;
        Rect(3, 6, 30, 27, ink);            // the page
        // The window fill covers the inside of the ink page, leaving a 3-pixel ink frame.
        Rect(6, 15, 24, 15, CareerTheme.WindowFill);
        Rect(6, 9, 24, 4, gold);            // the clip
        Rect(9, 2, 4, 8, ink); Rect(23, 2, 4, 8, ink); // the rings
        for (int r = 0; r < 2; r++)         // two weeks of days
            for (int c = 0; c < 4; c++)
                Rect(8 + c * 6, 17 + r * 6, 4, 4, c == 2 && r == 1 ? gold : ink);
        return ImageTexture.CreateFromImage(img);
    }
}
