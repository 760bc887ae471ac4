using System.Collections.Generic;
using System.Globalization;
using TorsaTec.Career;
using Godot;

namespace TorsaTec.Game;

/// <summary>Look helpers the career OUTCOME screens share - hall places, medal washes, calendar days, trophy glyphs.</summary>
public static class CareerHallLook
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The warm gold this screen prints with - deeper on the light calendar cream, where pale gold would flatten the ink against it (decision 60).</summary>
    public static Color Gold => CareerTheme.Skin.Light ? new Color("c48a12") : new Color("ffc93c");

    /// <summary>Podium wash - gold, silver, bronze, then plain frame (career-15).</summary>
    public static Color Medal(int place)
    {
        switch (place)
        {
            case 1:
                return new Color("f2b41c");
            case 2:
                return new Color("a9b4c6");
            case 3:
                return new Color("cd7f43");
            default:
                return CareerTheme.Skin.Light ? CareerTheme.Inset.Darkened(0.12f) : CareerTheme.FrameMid;
        }
    }

    /// <summary>Dark ink for the gold/silver/bronze podium washes (every skin, both schemes),
    /// muted cream off the podium (decision 109).</summary>
    public static Color MedalInk(int place) => place <= 3 ? new Color("1f2a44") : CareerTheme.Muted;

    /// <summary>A saved collection by name - the live run's file, else a career's loaded again (career-14).
    /// Null when there is no name or no such file.</summary>
    public static CareerCollection? Collection(string name)
    {
        // The live run's collection is matched by name before any file path is built, so it is
        // read from its own file and not from the careers folder.
        if (name is null) return null;
        if (name == CareerFiles.CollectionName) return CareerFiles.ReadCollection();
        string path = "user://careers/" + name + "-collection.json";
        // A missing file gives null rather than an error; a file that exists is parsed with no
        // further check here.
        return Godot.FileAccess.FileExists(path) ? CareerCollection.FromJson(GameContent.ReadText(path)) : null;
    }

    /// <summary>"{racer} joins the Hall of Fame - N of N - career C" (career-14.3).</summary>
    public static void Joins(Godot.Container into, CareerRun run, HaulPaid paid)
    {
        // Only a kept haul can announce a hall entry; an unpaid run adds no row at all.
        if (!paid.Kept) return;
        var collection = Collection(run.Start.Collection);
        var entry = collection is null ? null : HallOfFame.Joined(collection, run);
        // No row is added when the racer did not join, so the container is left untouched.
        if (entry is null) return;
        // Collection was checked for null on the line above, since entry is only non-null when a
        // collection was found.
        int place = HallOfFame.Place(collection!, entry);
        int total = collection!.Hall.Count;
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        row.AddThemeConstantOverride("separation", 8);
        row.AddChild(new CareerTrophyIcon { CustomMinimumSize = new Vector2(22f, 24f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        var label = CareerTheme.Text(GameText.Get("career.hall.joins"), CareerTheme.Label, 16, CareerTheme.Legible(Gold));
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(label);
        var chip = CareerTheme.Chip(GameText.Format("career.hall.place", new KeywordArgs().Set("place", place.ToString(Inv)).Set("count", total.ToString(Inv))),
            Medal(place), 14, MedalInk(place), 7, null);
        chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(chip);
        row.TooltipText = GameText.Format("career.hall.joins-tip", new KeywordArgs().Set("racer", GameText.Name(run.Species)).Set("place", place.ToString(Inv)).Set("count", total.ToString(Inv)).Set("career", entry.Career.ToString(Inv)));
        into.AddChild(row);
    }

    /// <summary>The day as the calendar prints it - "8 MAY 2026" (career-9). The text as given when the date cannot be read (decision 40).</summary>
    public static string? Day(string? date)
    {
        // TryParseExact fails on null as well as on any text that is not exactly yyyy-MM-dd, so
        // null comes back as null and "8 May" comes back unchanged.
        if (!System.DateTime.TryParseExact(date, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var day)) return date;
        string month = CareerContent.MonthName(day.Month);
        // Month names shorter than three letters are kept whole rather than cut; "September" gives
        // "SEP", so 2026-09-08 prints "8 SEP 2026" if the day format is day, month, year.
        return GameText.Format("career.screen.day", new KeywordArgs().Set("day", day.Day.ToString(Inv)).Set("month", month[..System.Math.Min(3, month.Length)]).Set("year", day.Year.ToString(Inv))).ToUpperInvariant();
    }
}

/// <summary>A gold cup drawn straight on the canvas (career-14) - a trophy is not a font glyph.</summary>
public partial class CareerTrophyIcon : Control
{
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        float w = Size.X, h = Size.Y;
        var gold = CareerHallLook.Gold;
        var shade = gold.Darkened(0.4f);
        // Handles, drawn first so the cup body overlays them (career-14.3).
        float ring = w * 0.17f, cy = h * 0.30f;
        // The wide dark stroke goes first and the thinner gold stroke is drawn over it, giving
        // each handle a dark outline; stroke widths never fall below 2 and 1 pixels on tiny icons.
        DrawArc(new Vector2(w * 0.20f, cy), ring, Mathf.Pi / 2f, Mathf.Pi * 1.5f, 12, shade, Mathf.Max(2f, w * 0.11f), true);
        DrawArc(new Vector2(w * 0.80f, cy), ring, -Mathf.Pi / 2f, Mathf.Pi / 2f, 12, shade, Mathf.Max(2f, w * 0.11f), true);
        DrawArc(new Vector2(w * 0.20f, cy), ring, Mathf.Pi / 2f, Mathf.Pi * 1.5f, 12, gold, Mathf.Max(1f, w * 0.06f), true);
        DrawArc(new Vector2(w * 0.80f, cy), ring, -Mathf.Pi / 2f, Mathf.Pi / 2f, 12, gold, Mathf.Max(1f, w * 0.06f), true);
        var bowl = new List<Vector2> { new(w * 0.2f, h * 0.06f), new(w * 0.8f, h * 0.06f) };
        // Nine points from angle 0 to pi trace the lower half of an ellipse, which closes the bowl
        // below its two top corners.
        for (int i = 0; i <= 8; i++)
        {
            float a = i * Mathf.Pi / 8f;
            bowl.Add(new Vector2(w * 0.5f + Mathf.Cos(a) * w * 0.30f, h * 0.30f + Mathf.Sin(a) * h * 0.30f));
        }
        DrawColoredPolygon(bowl.ToArray(), shade);
        // The rim is the bowl shrunk toward the top centre, to 80% of its width and 86% of its
        // depth, then moved 1.5 pixels down, so a dark band shows around the gold.
        var rim = bowl.ConvertAll(p => new Vector2(w * 0.5f + (p.X - w * 0.5f) * 0.8f, h * 0.06f + 1.5f + (p.Y - h * 0.06f) * 0.86f));
        DrawColoredPolygon(rim.ToArray(), gold);
        // Shine, stem, foot.
        DrawRect(new Rect2(w * 0.36f, h * 0.10f, w * 0.08f, h * 0.30f), new Color(1f, 1f, 1f, 0.45f));
        DrawRect(new Rect2(w * 0.43f, h * 0.58f, w * 0.14f, h * 0.18f), shade);
        DrawRect(new Rect2(w * 0.24f, h * 0.76f, w * 0.52f, h * 0.20f), shade);
        // The gold foot sits inside the dark foot, 0.04 of the width in from each side.
        DrawRect(new Rect2(w * 0.28f, h * 0.79f, w * 0.44f, h * 0.13f), gold);
    }
}
