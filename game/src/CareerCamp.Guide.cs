using Godot;

namespace TorsaTec.Game;

partial class CareerCamp
{
    /// <summary>The run has left the camp: it is over (its end takes the screen) or the camp is gone.</summary>
    bool RunAndGone() => _run.IsOver || !IsInsideTree();

    /// <summary>A screenshot to the path while the guide's line is up.</summary>
    void ShotIfOpen(string path)
    {
        if (!GodotObject.IsInstanceValid(_guideLine)) return;
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("Saved " + path);
    }

    /// <summary>The race tip's words when no race is open and none is closed.</summary>
    static string RaceNoneText() => GameText.Get("camp.row.race-none");
}

/// <summary>The camp's own log lines, on the game's output.</summary>
public static class CampLog
{
    public static void Out(string line) => GD.Print("Camp: " + line);
}

/// <summary>Lines only a verbose run prints (--verbose).</summary>
public static class VerboseLogger
{
    public static void Line(string line)
    {
        if (OS.IsStdOutVerbose()) GD.Print(line);
    }
}

/// <summary>Where the camp's tags sit among its hint bubbles.</summary>
public static class CareerHints
{
    /// <summary>Puts the tag over the hit area, centred on the anchor's x and the anchor's y above
    /// the area's top, then lifts it clear of any bubble it would cover.</summary>
    public static void Cluster(Control hit, Control tag, Vector2 anchor, Rect2[] bangs)
    {
        var at = hit.Position + new Vector2(anchor.X - tag.Size.X / 2, -anchor.Y);
        foreach (var bang in bangs)
            if (new Rect2(at, tag.Size).Intersects(bang)) at.Y = bang.Position.Y - tag.Size.Y - 4;
        tag.Position = at.Round();
    }
}

/// <summary>The tips the camp's keyed spots give.</summary>
public static class CareerKeyTips
{
    /// <summary>A wild spot's tip: its name, how it came (wild, lured, rumoured) and where it
    /// waits, edged in its source's colour.</summary>
    public static CampTipText For(string species, string facility, string source) => new(
        GameText.Name("species", species, species).ToUpperInvariant(),
        GameText.Format("camp.wild.tip", CareerTheme.Args(("word", CareerLureLook.Word(source, false)),
            ("facility", GameText.Name("facility", facility, facility)))),
        null, CareerLureLook.Color(source));
}

partial class CareerCamp
{
    /// <summary>The paddock open over the camp, or null.</summary>
    CareerPaddock Paddock => _paddock;
}
