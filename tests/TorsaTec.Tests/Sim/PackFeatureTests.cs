using TorsaTec.Game;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Sim;

/// <summary>The features the race view's rules turn on fire on the shipped pack, each in words the
/// game has: one race under <see cref="RaceRules.Playtest"/>, shared by the tests.</summary>
public class PackFeatureTests
{
    static readonly RaceResult Race = RaceSimulator.Run(Shipped.Pack,
        FieldBuilder.Build(Shipped.Pack, Shipped.Course, 1, rules: RaceRules.Playtest));

    /// <summary>The content's own lines the game keys.</summary>
    static readonly HashSet<string> ContentLines = ContentText.Of(Shipped.Pack).Select(l => l.Key).ToHashSet();

    static List<RaceEvent> Fired(Func<RaceEvent, bool> feature)
    {
        var fired = Race.Events.Where(feature).ToList();
        Assert.NotEmpty(fired);
        Assert.All(fired, e => Assert.True(e.Text != "" && (RaceText.Has(e.Line!.Key) || ContentLines.Contains(e.Line.Key)), e.Line?.Key));
        return fired;
    }

    [Fact]
    public void EveryRacerFiresItsSignatureAndASpeciesOwnOneIsAmongThem()
    {
        var fired = Fired(e => e.Kind == RaceEventKind.Signature);
        Assert.Equal(Race.Racers.Length, fired.Select(e => e.Racer).Distinct().Count());
        Assert.Contains(fired, e => Shipped.Pack.Signatures.Any(s => e.Source == "signature:" + s.Key));
        // The race director's signature card says what each fired one does, in the game's table.
        var table = GameTextTable.ReadFolder(Path.Combine(Shipped.Dir, "..", "text"));
        Assert.All(Shipped.Pack.Signatures.Concat(Shipped.Pack.TypeSignatures).Where(s => fired.Any(e => e.Source == "signature:" + s.Key)),
            s =>
            {
                Assert.NotNull(table.Text(SignatureWords.LineKey(s)));
                Assert.DoesNotContain("{", SignatureWords.Line(s, false, table.Text));
            });
    }

    [Fact]
    public void TheHiddenAbilityRacesAndItsReactionFires() =>
        Fired(e => e.Kind == RaceEventKind.Ability && e.Line!.Key.StartsWith("reaction."));

    [Fact]
    public void ACornerSkillFires() =>
        Fired(e => e.Kind == RaceEventKind.Corner && e.Source.StartsWith("corner:"));

    [Fact]
    public void TheCoursesTerrainIsCrossed() =>
        Fired(e => e.Kind == RaceEventKind.Terrain);
}
