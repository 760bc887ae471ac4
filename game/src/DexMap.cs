using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Control;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>Every cup the game has, one small square each — won cups filled with the badge
/// gold, the ones left dim. Thirty-eight squares across, however many rows that takes, so the
/// square size goes WITH the width: when the card is too narrow to fit them, they get smaller
/// instead of the row overflowing it.</summary>
public partial class DexMap : Control
{
    /// <summary>
    /// Thirty-eight per row sets the row count: 76 cups give two rows, 77 give three. At least one
    /// row is kept even with no cups, so the minimum height never goes negative.
    /// </summary>
    public const int Columns = 38;
    private const float Cell = 16, Gap = 4;
    private readonly bool[] _won;
    private int Rows => Math.Max(1, (_won.Length + Columns - 1) / Columns);

    public DexMap(IEnumerable<bool> won)
    {
        // The flags are copied once; a later change to the source doesn't reach the map.
        _won = won.ToArray();
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    /// <summary>
    /// Height counts one gap fewer than rows: two rows are 16+4+16 = 36. It uses the full cell
    /// size, so shrunk squares leave spare room below.
    /// </summary>
    public override Vector2 _GetMinimumSize() => new(0, Rows * (Cell + Gap) - Gap);

    public override void _Draw()
    {
        // 148 pixels of the width are held back before the columns are fitted. The square shrinks
        // below 16 only when the rest can't hold 38 of them; the gap stays 4 either way.
        var cell = Math.Min(Cell, (Size.X - 148) / Columns);
        // On a card too narrow for a visible square, nothing is drawn rather than specks.
        if (cell < 2) return;
        // Light skins mix the frame toward the inset colour; dark skins use the light frame at 35%
        // alpha.
        var unwon = CareerTheme.Skin.Light ? CareerTheme.FrameMid.Lerp(CareerTheme.Inset, 0.35f)
                                           : CareerTheme.FrameLight with { A = 0.35f };
        for (var i = 0; i < _won.Length; i++)
        {
            // Cups fill row by row: cup 40 lands in column 2 of the second row.
            var at = new Vector2(i % Columns * (cell + Gap), i / Columns * (cell + Gap));
            DrawRect(new Rect2(at, new Vector2(cell, cell)), _won[i] ? DexBadgeMark.Gold : unwon);
        }
    }
}

/// <summary>A won cup's badge, drawn: a white rim, a gold disc and a dark cup on it — or, when
/// <see cref="Empty"/>, just a ring.</summary>
public partial class DexBadgeMark : Control
{
    public static readonly Color Gold = new("f7c623");
    private static readonly Color Cup = new("7a5200");
    public bool Empty;

    public DexBadgeMark(float size, bool empty = false)
    {
        Empty = empty;
        CustomMinimumSize = new Vector2(size, size);
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        // The badge fits the shorter side, so a non-square control still draws a round badge
        // centred in it.
        var d = Math.Min(Size.X, Size.Y);
        var radius = d / 2;
        var center = Size / 2;
        // Rim width scales with the badge but never drops under 1.5 pixels, so small badges keep a
        // visible edge.
        var ring = Math.Max(1.5f, d * 0.08f);
        if (Empty)
        {
            var rim = CareerTheme.Skin.Light ? CareerTheme.FrameMid.Darkened(0.12f)
                                             : CareerTheme.FrameLight with { A = 0.55f };
            // The arc runs along the ring's midline, so the stroke's outer edge meets the badge's
            // edge.
            DrawArc(center, radius - ring / 2, 0, Mathf.Tau, 32, rim, ring, true);
            return;
        }
        DrawCircle(center, radius, Colors.White);
        DrawCircle(center, radius - ring, Gold);
        // Cup points are given as fractions of the badge square from its top-left corner, so the
        // cup scales with the badge.
        var o = center - new Vector2(d, d) / 2;
        Vector2 P(float x, float y) => o + new Vector2(x * d, y * d);
        var stroke = Math.Max(1.2f, d * 0.06f);
        // The two half-arcs are the cup's handles, left opening outward to the left and right to
        // the right.
        DrawArc(P(0.29f, 0.35f), d * 0.075f, Mathf.Pi / 2, Mathf.Pi * 1.5f, 8, Cup, stroke, true);
        DrawArc(P(0.71f, 0.35f), d * 0.075f, -Mathf.Pi / 2, Mathf.Pi / 2, 8, Cup, stroke, true);
        DrawColoredPolygon([P(0.30f, 0.24f), P(0.70f, 0.24f), P(0.67f, 0.45f), P(0.58f, 0.57f),
                            P(0.42f, 0.57f), P(0.33f, 0.45f)], Cup);
        DrawRect(new Rect2(P(0.46f, 0.56f), new Vector2(0.08f * d, 0.13f * d)), Cup);
        DrawRect(new Rect2(P(0.34f, 0.69f), new Vector2(0.32f * d, 0.07f * d)), Cup);
    }
}

/// <summary>The Pokédex screen's words and numbers.</summary>
/// <remarks>Text goes through GameText and KeywordLine.</remarks>
public static class CareerDexLook
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static readonly Color Bar = new("f08a1c");

    /// <summary>A racer's story, one running line — the first cup, its season, its date (or the
    /// career number otherwise), and how many more cups followed</summary>
    public static string CupLine(DexRacer r)
    {
        // A racer with no first cup gets the fixed no-cup line and nothing else.
        if (!(r.First is { } cup)) return GameText.Get("dex.no-cup");
        var parts = new List<string> { CareerShown.Shown(cup), cup.Season };
        // The date is preferred; the career number appears only without a date and only when above
        // zero.
        if (CareerHallLook.Day(cup.Date) is { } when) parts.Add(when);
        else if (cup.Career > 0) parts.Add(GameText.Format("dex.career-n",
            new KeywordArgs().Set("n", cup.Career.ToString(Inv))));
        // The count excludes the first cup, so three cups read as two more.
        if (r.Cups.Count > 1) parts.Add(GameText.Format("dex.more",
            new KeywordArgs().Set("n", (r.Cups.Count - 1).ToString(Inv))));
        return string.Join(" · ", parts);
    }

    /// <summary>The racer's dex number, three digits</summary>
    public static string Number(DexRacer r) => "#" + r.Number.ToString("000", Inv);

    /// <summary>The cups figure — with the wins toward the next title carried beside it</summary>
    public static string Cups(DexTitle t, RacingDex dex) => dex.Next == t
        ? GameText.Format("dex.cups-progress", new KeywordArgs().Set("won", dex.Won.ToString(Inv))
            .Set("n", t.Cups.ToString(Inv)))
        : GameText.Format("dex.cups", new KeywordArgs().Set("n", t.Cups.ToString(Inv)));

    /// <summary>A title line's value — earned once got, progress toward it when it's next,
    /// otherwise the cups it needs</summary>
    public static string TitleValue(DexTitle t, RacingDex dex) => t.Got
        ? GameText.Get("dex.title-earned")
        : dex.Next == t
            ? GameText.Format("dex.title-progress", new KeywordArgs().Set("won", dex.Won.ToString(Inv))
                .Set("n", t.Cups.ToString(Inv)))
            : GameText.Format("dex.title-needs", new KeywordArgs().Set("n", t.Cups.ToString(Inv)));

    /// <summary>The dex's numbers as keyword arguments: the badge count, the cups figure, and
    /// the title's value (<paramref name="title"/> says which one; null gives none)</summary>
    public static KeywordContext Numbers(RacingDex dex, DexTitle? title = null)
        => new(id => id switch
        {
            "badge" => new KeywordArgs().Set("won", dex.Won.ToString(Inv))
                .Set("total", dex.Total.ToString(Inv)),
            "cup" => new KeywordArgs().Set("value", dex.Cups.ToString(Inv)),
            "dex-title" when title is { } t => new KeywordArgs().Set("value", TitleValue(t, dex)),
            _ => null,
        });

    /// <summary>Keyword prose, wrapping at the card's width unless <paramref name="wrap"/> is off;
    /// <paramref name="caps"/> puts every label and link in upper case</summary>
    public static KeywordLine Words(string text, int size, Font font, Color ink,
        KeywordArgs? args = null, KeywordContext? context = null, bool caps = false, bool wrap = true)
    {
        // The keyword look is set from the current skin before building, so a skin change made
        // since the last call is picked up.
        KeywordLook.Use(UiSkins.Get(CareerTheme.Skin.Key));
        var line = KeywordLine.Of(text, font, CareerTheme.Size(size), ink, args, context);
        line.Wrap = wrap;
        if (caps)
            foreach (var child in line.GetChildren(false))
            {
                // Plain labels are upper-cased in their text; links are flagged instead and told
                // to redraw.
                if (child is Label label) label.Text = label.Text.ToUpperInvariant();
                else if (child is KeywordLink linked) { linked.Upper = true; linked.Changed(); }
            }
        return line;
    }

    /// <summary>The title word as its own keyword link — the name opens its rules</summary>
    public static KeywordLink TitleLink(string name, int size, Color ink, KeywordContext context)
        => Link("dex-title", name, size, ink, context);

    /// <summary>An upper-case keyword link in the display font, shrunk to its text</summary>
    public static KeywordLink Link(string id, string words, int size, Color ink, KeywordContext context)
    {
        KeywordLook.Use(UiSkins.Get(CareerTheme.Skin.Key));
        return new KeywordLink
        {
            Id = id,
            Words = words,
            Upper = true,
            Font = CareerTheme.Display,
            FontSize = CareerTheme.Size(size),
            Ink = ink,
            Context = context,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
    }
}
