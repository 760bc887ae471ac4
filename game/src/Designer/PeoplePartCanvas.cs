/*
 * Edits one part's rows as a grid of characters with the mouse. Load copies the part into a padded
 * char grid. Left-button strokes write Ink and right-button strokes write '.', raising Drawing for
 * each changed cell and Stroked with the finished rows on release. Preview folds the edited rows
 * back into a copy of the book and rebuilds any mirrored parts. Layout supplies one cell mapping
 * shared by drawing, painting and CellCentre. Parts without At are shifted down by their Row and
 * drawn over the optional Underlay pixmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game.Designer;
using Art = TorsaTec.Art.People;

/// <summary>One part, on its own. The part builds in the same frame it lives in on the figure.</summary>
public partial class PeoplePartCanvas : Control
{
    public char Ink = 'c';
    char[][] _rows = Array.Empty<char[]>();

    public event Action<string[]>? Stroked;
    public event Action? Drawing;

    public TorsaTec.Art.Imaging.Pixmap? Underlay;

    public IReadOnlyDictionary<char, TorsaTec.Art.Color.Rgba>? Palette;

    Art.PeopleBook? _book;
    Art.Part?       _part;
    int             _width;
    bool            _down;
    char            _stroke;

    public void Load(Art.PeopleBook book, Art.Part? part)
    {
        // A reload during a stroke is ignored, so the grid being painted is never swapped out
        // mid-drag.
        if (_down)
        {
            return;
        }

        _book  = book;
        _part  = part;
        // With no part the width is 0, a part without At spans the book's width, and any other
        // part uses its own width, at least 1.
        _width = part == null ? 0 : part.At == null ? book.Width : Math.Max(part.Width, 1);
        // Each row is padded with '.' and cut to exactly _width, e.g. "ab" at width 4 becomes
        // "ab..", so Paint and _Draw can index any x below _width.
        _rows  = part == null ? Array.Empty<char[]>() :
            part.Rows.Select(r => r.PadRight(_width, '.').Substring(0, _width).ToCharArray()).ToArray();
        QueueRedraw();
    }

    public Art.PeopleBook? Preview()
    {
        if (_book == null || _part == null)
        {
            return null;
        }

        var parts = new Dictionary<string, Art.Part>(_book.Parts)
        {
            [_part.Name] = _part with { Rows = Rows() },
        };

        // Each part whose MirrorOf names this part is regenerated from the edited copy, so the
        // preview shows both sides matching.
        foreach (Art.Part m in _book.Parts.Values.Where(p => p.MirrorOf == _part.Name))
        {
            parts[m.Name] = parts[_part.Name].Mirrored(m.Name) with { MirrorOf = _part.Name };
        }

        return _book.WithParts(parts);
    }

    string[] Rows() => _rows.Select(r => new string(r)).ToArray();

    /// <summary>Where the cells land, in this control's own space.</summary>
    public Vector2 CellCentre(int x, int y)
    {
        (var scale, Vector2 at, var underlay) = Layout();
        // Adding 0.5 gives the middle of the cell, and rows of a part without At are pushed down
        // by the same offset _Draw uses.
        return at + new Vector2(x          + 0.5f, y + 0.5f + (_part?.At == null? underlay : 0)) * scale;
    }

    (float Scale, Vector2 At, int Underlay) Layout()
    {
        // The vertical offset is the part's Row only for parts without At; placed parts start at
        // the top.
        var  underlay = _part?.At == null ? _part?.Row ?? 0 : 0;
        // For a part without At, the height falls back from the underlay to the book to 26 rows.
        var  height   = _part?.At == null ? Underlay?.Height ?? _book?.Height ?? 26 : Math.Max(_rows.Length, 1);
        var  width    = _part?.At == null ? _width : Math.Max(_width, 1);
        // Scale is the largest whole cell size that fits inside 4px margins, clamped to 4..22;
        // e.g. a 300x200 control with width 16 and height 26 gives min(18.25, 7.38), floored to 7.
        float scale =  Mathf.Clamp(Mathf.Floor(Mathf.Min((Size.X - 8) / width, (Size.Y - 8) / height)), 4, 22);

        return (scale, new Vector2(4, 4), underlay);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (_part == null)
        {
            return;
        }

        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left or MouseButton.Right } b)
        {
            if (b.Pressed)
            {
                _down   = true;
                // The brush is fixed for the whole stroke, so a change to Ink mid-drag takes
                // effect on the next press.
                _stroke = b.ButtonIndex == MouseButton.Left ? Ink : '.';
                Paint(b.Position);
            }
            else if (_down)
            {
                _down = false;
                // Stroked fires only on a release that ends a stroke begun on this control.
                Stroked?.Invoke(Rows());
            }

            AcceptEvent();
            return;
        }

        if (e is InputEventMouseMotion m2 && _down)
        {
            Paint(m2.Position);
            AcceptEvent();
        }
    }

    void Paint(Vector2 at)
    {
        (var scale, Vector2 origin, var underlay) = Layout();
        var x = (int)Mathf.Floor((at.X - origin.X)   / scale);
        // The row offset is removed so y indexes the part's own rows.
        var y = (int)Mathf.Floor((at.Y - origin.Y)   / scale) - (_part!.At == null ? underlay : 0);
        // Cells outside the grid, or already holding the brush, cause no redraw and no Drawing
        // event.
        if (y < 0 || y >= _rows.Length || x < 0 || x >= _width || _rows[y][x] == _stroke)
        {
            return;
        }

        _rows[y][x] = _stroke;
        QueueRedraw();
        Drawing?.Invoke();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), DesignerTheme.Well);
        if (_part == null)
        {
            return;
        }

        (var scale, Vector2 at, var underlay) = Layout();
        if (_part.At == null && Underlay != null)
        {
            for (var y = 0; y < Underlay.Height; y++)
            {
                for (var x = 0; x < Underlay.Width; x++)
                {
                    // Only visible underlay pixels are drawn, at 35% opacity, so the part reads on
                    // top of them.
                    if (Underlay[x, y].A > 0)
                    {
                        TorsaTec.Art.Color.Rgba p = Underlay[x, y];
                        DrawRect(new Rect2(at + new Vector2(x, y) * scale, new Vector2(scale, scale)),
                            new Color(p.R / 255f, p.G / 255f, p.B / 255f, 0.35f));
                    }
                }
            }
        }

        for (var y = 0; y < _rows.Length; y++)
        {
            for (var x = 0; x < _width; x++)
            {
                var          r  = new Rect2(at + new Vector2(x, y + (_part.At == null ? underlay : 0)) * scale, new Vector2(scale, scale));
                char         ch = _rows[y][x];
                // '_' shows as translucent magenta, '.' stays empty, and every other character is
                // coloured through its palette role.
                if (ch == '_')
                {
                    DrawRect(r, new Color(1, 0, 1, 0.25f));
                }
                else if (ch != '.')
                {
                    DrawRect(r, Colour(ch));
                }

                DrawRect(r, new Color(DesignerTheme.Line, 0.8f), false, 1f);
            }
        }

        if (_part.At != null)
        {
            DrawString(DesignerTheme.Semi,
                at + new Vector2(0, (_rows.Length + 1) * scale + 14),
                $"Its pixel {_part.Origin.Item1},{_part.Origin.Item2} sits on {_part.At}.",
                fontSize: 13, modulate: DesignerTheme.Soft);
        }
    }

    Color Colour(char ch)
    {
        // 'l' borrows the 'h' role and letters are looked up in lower case first, then as written.
        char c = ch == 'l' ? 'h' : char.ToLowerInvariant(ch);
        if (Palette == null || (!Palette.TryGetValue(c, out TorsaTec.Art.Color.Rgba role) &&
                                !Palette.TryGetValue(ch, out role)))
        {
            return new Color(1, 0, 1); // magenta: no role for it
        }

        TorsaTec.Art.Color.Rgba[] sr = Art.Figure.Tones(role);
        // 'l' takes tone 3, upper case tone 1 and anything else tone 2 of the role's tones.
        TorsaTec.Art.Color.Rgba    p = ch == 'l' ? sr[3] : char.IsUpper(ch) ? sr[1] : sr[2];
        return new Color(p.R / 255f, p.G / 255f, p.B / 255f);
    }
}
