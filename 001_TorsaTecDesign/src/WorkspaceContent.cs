using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Design;

/// <summary>
/// The race pack and the career as the game would load them, read through the workspace so
/// the designer's unsaved edits count.
/// </summary>
public static class WorkspaceContent
{
    /// <summary>The race pack from <see cref="ContentWorkspace.PackDir"/>; <paramref name="regionCourses"/>
    /// also reads the courses folder's subfolders.</summary>
    public static ContentPack Pack(ContentWorkspace ws, bool regionCourses = false)
    {
        string? Opt(string name) => ws.ReadOptional($"{ContentWorkspace.PackDir}/{name}");
        return ContentPack.FromJson(
            ws.Read($"{ContentWorkspace.PackDir}/species.json"),
            ws.Read($"{ContentWorkspace.PackDir}/types.json"),
            ws.List($"{ContentWorkspace.PackDir}/courses", "*.json", regionCourses).Select(ws.Read).ToList(),
            Opt("moves.json"), Opt("tuning.json"), Opt("items.json"), Opt("reactions.json"),
            Opt("signatures.json"), Opt("terrains.json"), Opt("corner-skills.json"),
            Opt("skills.json"), Opt("aptitudes.json"));
    }

    /// <summary>The same pack with one racer put back as <paramref name="racer"/> (matched by key),
    /// every other racer as it was.</summary>
    public static ContentPack WithRacer(ContentPack pack, Species racer) =>
        pack.WithSpecies(pack.Species.Select(s => s.Key == racer.Key ? racer : s).ToList());

    /// <summary>The career from <see cref="ContentWorkspace.CareerDir"/>, with the tracks and the
    /// region courses beside it in the pack.</summary>
    public static CareerContent Career(ContentWorkspace ws)
    {
        string? Opt(string name) => ws.ReadOptional($"{ContentWorkspace.CareerDir}/{name}");
        var courses = ws.List($"{ContentWorkspace.PackDir}/courses", "*.json", true)
            .Where(p => p[(ContentWorkspace.PackDir.Length + "/courses/".Length)..].Contains('/'))
            .Select(ws.Read).ToList();
        return CareerContent.FromJson(
            ws.Read($"{ContentWorkspace.CareerDir}/career.json"),
            ws.Read($"{ContentWorkspace.CareerDir}/partners.json"),
            ws.Read($"{ContentWorkspace.CareerDir}/scenario.json"),
            Opt("evolutions.json"), Opt("events.json"), Opt("wild.json"),
            ws.ReadOptional($"{ContentWorkspace.PackDir}/tracks.json"), courses,
            Opt("partner-cards.json"), Opt("titles.json"), Opt("coaches.json"));
    }
}
