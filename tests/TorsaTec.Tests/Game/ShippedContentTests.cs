/*
 * Loads the shipped game content from the repository and checks that its parts fit together: the
 * text table, guide meetings, people book, starter rules, announcer clips and subtitles, and the
 * scenery check's input lists. The last test reaches the non-public SceneryInputs type by
 * reflection and runs its walk over the built assemblies. It gathers every mismatch into one list,
 * so a single failure names them all.
 */
using System.Reflection;
using TorsaTec.Art.Color;
using TorsaTec.Art.People;
using TorsaTec.Career;
using TorsaTec.Game;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Game;

public class ShippedContentTests
{
    /// <summary>The repository's path of a shipped file or folder, found above this source file.</summary>
    static string Shipped(string rel, [System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        // Tries each ancestor folder in turn, nearest first, and throws if none holds rel.
        for (var d = new DirectoryInfo(Path.GetDirectoryName(here)!); d != null; d = d.Parent)
            if (Path.Exists(Path.Combine(d.FullName, rel))) return Path.Combine(d.FullName, rel);
        throw new FileNotFoundException(rel);
    }

    [Fact]
    public void TheEnglishTextReadsWithoutProblemsAndJoinsLists()
    {
        var table = GameTextTable.ReadFolder(Shipped("game/content/text"));
        Assert.Empty(table.Problems());
        // The list is joined with the middle and end words from the table, giving "A, B and C" for
        // three items.
        Assert.Equal("A, B and C", GameTextMarkup.List(["A", "B", "C"], table.Text("list.and.middle")!, table.Text("list.and.end")!));
        // The ordinal form for "two" keeps the {n} placeholder unfilled.
        Assert.Equal("{n}nd", table.Form("num.ordinal", "two"));
        Assert.Empty(GuidebookIndex.Problems(table));
        // The guide is called by its species' shipped name.
        Assert.Equal(ContentPack.Load(Shipped("game/content/pokemon")).GetSpecies("chansey").Name, table.Text("guide.chansey"));
        // The team trials name a day by its three-letter key.
        foreach (var day in Enum.GetValues<DayOfWeek>())
            Assert.NotNull(table.Text("day." + day.ToString()[..3].ToLowerInvariant()));
    }

    [Fact]
    public void EachGuideMeetingOpensTheCardsItNamesInTheirSections()
    {
        var table = GameTextTable.ReadFolder(Shipped("game/content/text"));
        // In a first guided career, meeting the guide opens the pages the meeting names.
        foreach (var meeting in GuideMeetings.All)
        {
            // Each meeting starts from a fresh progress that has met only this meeting, so the
            // opened pages come from that meeting alone.
            var open = GuidebookIndex.Open(table, GuideProgress.Begin(0).Meet(meeting.Key), 0, []);
            Assert.All(meeting.Keywords, id => Assert.Contains(id, open));
        }
        // Every keyword the meetings name must map to a group that the guidebook lists.
        Assert.All(GuideMeetings.Keywords, id => Assert.Contains(GuidebookIndex.GroupOf(table.Keywords[id]), GuidebookIndex.Groups));
    }

    [Fact]
    public void SupportersWearTheirTeamsColourAndThePhotographerIsAFolk()
    {
        var book = PeopleBook.Parse(File.ReadAllText(Shipped("game/content/" + PeopleBook.JsonFile)),
            File.ReadAllText(Shipped("game/content/" + PeopleBook.PartsFile)));
        var team = Rgba.Hex("2f6fd6");
        // The seeded Rng makes the pick repeatable. The fan's palette must hold the team colour
        // under some key other than 'f'.
        var fan = PeoplePainter.Pick(book, new TorsaTec.Art.Rng(3), team, "calm");
        Assert.Contains(fan.Palette, kv => kv.Key != 'f' && kv.Value == team);
        // The rail and the paddock stand the folk of this name as their photographers.
        Assert.Contains(book.Folks, f => f.Name == "Photographer");
    }

    [Fact]
    public void TheSmokeRunsStarterIsAShippedStarter()
    {
        var pack = ContentPack.Load(Shipped("game/content/pokemon"), release: true);
        // ForRelease narrows the rules to the release pack, and the starter must still count after
        // that.
        var rules = CollectionRules.Load(Shipped("game/content/career")).ForRelease(pack);
        Assert.True(rules.IsStarter("charmander"));
        // No problem line from the rules check may mention charmander.
        Assert.DoesNotContain(rules.Check(pack, CareerContent.Load(Shipped("game/content/career"))), p => p.Contains("charmander"));
    }

    [Fact]
    public void EveryEnglishAnnouncerCallHasItsClipAndSubtitle()
    {
        var script = AnnouncerScript.Parse(File.ReadAllText(Shipped("game/content/audio/announcer/en/lines.json")));
        var bank = AnnouncerBank.Load(script, File.ReadAllText(Shipped("game/content/audio/announcer/en/bank.json")));
        var text = GameTextTable.ReadFolder(Shipped("game/content/text"));
        Assert.NotEmpty(script.Calls);
        foreach (var (call, def) in script.Calls)
            for (int line = 0; line < def.Lines.Length; line++)
            {
                // Every line of every call needs a timed clip for its first sentence and a
                // subtitle text.
                Assert.NotNull(bank.Seconds(AnnouncerScript.SentenceClip(call, line, 0), def.Lines[line].Sentences[0]));
                Assert.NotNull(text.Text(script.SubtitleKey(call, line)));
            }
    }

    [Fact]
    public void TheSceneryInputsStandInThisTreeAndTheSceneryCheckFindsNoProblems()
    {
        // Includes non-public static and instance members, because SceneryInputs and its Reach
        // type keep their lists non-public.
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        var inputs = typeof(GameText).Assembly.GetType("TorsaTec.Game.Hd2d.SceneryInputs")!;
        T Of<T>(string name) => (T)inputs.GetField(name, Hidden)!.GetValue(null)!;
        var repo = Path.GetDirectoryName(Shipped("game"))!;
        // Each listed entry has a trailing field after its last space; only the path before that
        // space is kept.
        var listed = Of<string[]>("Files").Select(f => f[..f.LastIndexOf(' ')]).ToHashSet();
        // Every listed C# file must exist on disk.
        Assert.All(listed.Where(f => f.EndsWith(".cs")), f => Assert.True(File.Exists(Path.Combine(repo, f)), f));
        // Check's own walk and its checks, all but the engine's paths and log, over the game's
        // assemblies and debug files beside this test.
        var reachType = inputs.GetNestedType("Reach", BindingFlags.NonPublic)!;
        var reach = Activator.CreateInstance(reachType, AppContext.BaseDirectory)!;
        // Reads a Reach member as a field when one exists, and otherwise as a property.
        T In<T>(string name) => (T)(reachType.GetField(name, Hidden)?.GetValue(reach) ?? reachType.GetProperty(name, Hidden)!.GetValue(reach)!);
        // Every root type and method is registered before Run walks from them.
        foreach (var (type, method) in Of<(string, string)[]>("Roots"))
            reachType.GetMethod("Root")!.Invoke(reach, [type, method]);
        reachType.GetMethod("Run")!.Invoke(reach, null);
        // Every source document the walk reached must be listed if it lies inside the repository,
        // outside obj and .godot folders, and still exists.
        var problems = In<HashSet<string>>("Documents")
            .Select(d => Path.GetRelativePath(repo, d).Replace('\\', '/'))
            .Where(r => !r.StartsWith("../") && !r.Contains("/obj/") && !r.Contains("/.godot/") && File.Exists(Path.Combine(repo, r)))
            .Where(r => !listed.Contains(r)).Select(r => "code " + r).ToList();
        foreach (var named in In<HashSet<string>>("Paths"))
        {
            var path = named.StartsWith("res://") ? named : new[] { "res://content/" + named, "res://content/pokemon/" + named }
                .FirstOrDefault(p => Path.Exists(Path.Combine(repo, "game", p[6..])));
            // Paths covered by a Live entry are skipped. An entry starting with '=' matches one
            // exact path; any other entry matches as a prefix.
            if (path == null || Of<string[]>("Live").Any(l => l.StartsWith('=') ? path == l[1..] : path.StartsWith(l))) continue;
            var file = "game/" + path[6..];
            // A path with an extension must be listed itself. A folder, meaning a trailing slash
            // or no extension, must exist, and every file in it except .import, .uid and .md files
            // must be listed.
            if (!(path.EndsWith('/') || Path.GetExtension(path).Length == 0)) { if (!listed.Contains(file)) problems.Add("file " + path); }
            else if (!Directory.Exists(Path.Combine(repo, file))) problems.Add("folder " + path);
            else problems.AddRange(Directory.EnumerateFiles(Path.Combine(repo, file), "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".import") && !f.EndsWith(".uid") && !f.EndsWith(".md"))
                .Select(f => Path.GetRelativePath(repo, f).Replace('\\', '/')).Where(f => !listed.Contains(f)).Select(f => "file " + f));
        }
        // Every stop must have been met by the walk.
        problems.AddRange(Of<string[]>("Stops").Where(s => !In<HashSet<string>>("StopsMet").Contains(s)).Select(s => "stop " + s));
        // Each forbidden member the walk reached is a problem, named together with what reached
        // it.
        problems.AddRange(In<SortedDictionary<string, string>>("ForbiddenMet").Select(f => $"forbidden {f.Key} (by {f.Value})"));
        // A forbidden entry that Names does not recognise is also a problem.
        problems.AddRange(Of<string[]>("Forbidden").Where(f => !(bool)reachType.GetMethod("Names")!.Invoke(reach, [f])!).Select(f => "forbidden " + f));
        var settled = Of<string[]>("Settled");
        // A field set from outside is allowed when its full name, or the name before its last dot,
        // is settled.
        foreach (var (field, writer) in (SortedDictionary<string, string>)reachType.GetMethod("SetOutside")!.Invoke(reach, null)!)
            if (!settled.Contains(field) && !settled.Contains(field[..field.LastIndexOf('.')])) problems.Add($"field {field} (set by {writer})");
        var read = In<HashSet<string>>("FieldsReadNames");
        // Every settled entry must be read, either by its own name or as the prefix of a field
        // that is read.
        problems.AddRange(settled.Where(f => !read.Contains(f) && !read.Any(r => r.StartsWith(f + "."))).Select(f => "settled " + f));
        Assert.Empty(problems);
    }
}
