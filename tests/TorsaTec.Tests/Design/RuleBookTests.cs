/*
 * Edits rule tables on a temporary repository copy. An item's amount is checked and written back
 * with the header comment kept and its key field refused. An ability's family edit reaches the
 * species data, and a move's family edit rebuilds the game's moves to match.
 */
using System.Text.Json.Nodes;
using TorsaTec.Design.Rules;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Design;

public class RuleBookTests
{
    [Fact]
    public void AnItemsAmountIsCheckedAndWrittenBack()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        // Sets Swift Scarf's amount to 9 and reads it back from the file.
        RuleSets.Items.Set(ws, "swift-scarf", "amount", 9);
        Assert.Equal(9, RuleSets.Items.Find(ws, "swift-scarf")!.Int("amount"));
        // The file's opening comment is kept after the edit.
        Assert.StartsWith("// The held items", ws.Read(RuleSets.Items.File));
        // The key field cannot be changed through Set.
        Assert.Throws<InvalidOperationException>(() => RuleSets.Items.Set(ws, "swift-scarf", "key", "scarf"));
    }

    [Fact]
    public void AnAbilitysFamilyEditedInTheTableIsCarriedToTheSpecies()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        // Stale is checked before and after, so the family edit must leave no species out of step.
        Assert.Empty(AbilityBook.Stale(ws));
        RuleSets.Abilities.Set(ws, "quick-spark", "family", "aura");
        Assert.Empty(AbilityBook.Stale(ws));
        // The test expects Emberkit's first ability to carry the new Aura family.
        Assert.Equal(AbilityFamily.Aura, TorsaTec.Design.Racers.RacerBook.Load(ws).Get("emberkit")!.Species.Abilities[0].Family);
    }

    [Fact]
    public void AMovesFamilyEditedInTheTableRebuildsTheGamesMoves()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        RuleSets.Moves.Set(ws, "brace", "family", "boost");
        // InStep shows that the game's moves were rebuilt to match the table.
        Assert.True(MoveBook.InStep(ws));
        var brace = MoveBook.Find(ws, "brace")!;
        Assert.Equal(MoveFamily.Boost, brace.Family);
        // The move's trigger becomes the one the boost family uses.
        Assert.Equal(MoveBook.FamilyTrigger(ws, "boost"), brace.When);
    }
}
