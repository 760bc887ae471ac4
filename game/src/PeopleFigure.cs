using System;
using TorsaTec.Art.Color;
using TorsaTec.Art.People;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The people art the game draws from, read once from content: the per-person
/// look sheet and the shared parts.
/// </summary>
public static class PeopleKit
{
    static PeopleBook _book;

    public static PeopleBook Book()
    {
        // A missing file returns null and is never cached, so later calls look again.
        if (_book != null)
            return _book;
        const string sheet = "res://content/people/people.json";
        const string parts = "res://content/people/parts.txt";
        return FileAccess.FileExists(sheet) && FileAccess.FileExists(parts)
            ? _book = PeopleBook.Parse(GameContent.ReadText(sheet), GameContent.ReadText(parts))
            : null;
    }

    /// <summary>
    /// One person's walk, poses down the rows, and the frame rates.
    /// </summary>
    public static (Texture2D Sheet, int Columns, int Rows, float[] Fps) Strip(PeopleBook book, Person person)
    {
        var s = PeoplePainter.Strip(book, person);
        return (ImageTexture.CreateFromImage(Image.CreateFromData(
                s.Picture.Width, s.Picture.Height, false, Image.Format.Rgba8, s.Picture.Bytes)),
            s.Columns, s.Rows, s.Fps);
    }

    /// <summary>
    /// Alpha is always forced opaque; the colour's own alpha is dropped.
    /// </summary>
    public static Rgba Rgba(Color c) =>
        new((byte)c.R8, (byte)c.G8, (byte)c.B8, 255);
}

/// <summary>
/// A person walking, poses down a strip of rows.
/// </summary>
public partial class PeopleFigure : Node2D
{
    /// <summary>
    /// Shadow oval radii in art pixels, multiplied by the figure's scale when drawn.
    /// </summary>
    const float ShadowAcross = 8, ShadowDown = 3;
    Sprite2D _sprite;
    float _fps;
    double _clock;
    int _scale;

    /// <param name="phase">Seconds already on its gait.</param>
    public static PeopleFigure Make(PeopleBook book, Person person, int scale, double phase)
    {
        var (sheet, columns, rows, fps) = PeopleKit.Strip(book, person);
        // Only the first row's frame rate drives the gait.
        var f = new PeopleFigure { _fps = fps[0], _clock = phase, _scale = scale };
        // Integer division: a sheet width that is not a multiple of the column count loses the
        // remainder.
        var cell = sheet.GetWidth() / columns;
        var cellH = sheet.GetHeight() / rows;
        f._sprite = new Sprite2D
        {
            Texture = sheet,
            Hframes = columns,
            Vframes = rows,
            Centered = false,
            // Feet at the node's origin, one pixel below the bottom row's edge.
            Offset = new Vector2(-cell / 2, -cellH + 1),
            Scale = new Vector2(scale, scale),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };
        f.AddChild(f._sprite);
        f.Step();
        return f;
    }

    public override void _Process(double delta)
    {
        // The clock starts at the given phase, so figures made together need not step in unison.
        _clock += delta;
        Step();
    }

    /// <summary>The gait, and only the gait: the feet come down with the seconds.</summary>
    void Step() =>
        _sprite.Frame = _fps > 0 ? (int)Math.Floor(_clock * _fps) % _sprite.Hframes : 0;

    /// <summary>Whether a shadow is drawn under the feet.</summary>
    public bool Shadow = true;

    public override void _Draw()
    {
        if (!Shadow)
            return;
        var scale = _scale;
        // With the pixel canvas, the offset that snaps the shadow to the scale grid; e.g. scale 3
        // at x 10 snaps to 9, so an offset of -1.
        var press = PixelCanvas.On
            ? (Position / scale).Round() * scale - Position : Vector2.Zero;
        var ellipse = new Vector2(ShadowAcross * scale, ShadowDown * scale);
        var shadow = new Color(0f, 0f, 0f, 0.3f);
        if (PixelCanvas.On)
        {
            // Lifted one scaled pixel so the shadow sits under the feet, which rest one pixel
            // below the cell edge.
            new PixelPen(this, scale, press).Oval(press + new Vector2(0, -scale), ellipse, shadow);
            return;
        }
        DrawColoredPolygon(CampMon.Ellipse(
            new Vector2(0, -scale), ellipse.X, ellipse.Y, 20), shadow);
    }
}
