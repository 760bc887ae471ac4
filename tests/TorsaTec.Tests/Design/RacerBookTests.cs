/*
 * Sets a swim grade through the racer book and checks it on a temporary repository copy. The grade
 * reads back, is written as a letter to the overrides file, leaves no entry stale, and an
 * out-of-range value is refused.
 */
using TorsaTec.Design.Racers;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Design;

public class RacerBookTests
{
    [Fact]
    public void AGradeSetIsWrittenToTheSpeciesAndItsOverride()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        // Stale must be empty before any edit, so an entry left stale afterwards would come from
        // the edit.
        Assert.Empty(RacerBook.Load(ws).Stale());

        RacerBook.Set(ws, "emberkit", RacerField.Swim, (int)Grade.S);
        var book = RacerBook.Load(ws);
        Assert.Equal((int)Grade.S, book.Get("emberkit")!.Value(RacerField.Swim));
        // The grade is written as its letter, not as its number.
        Assert.Contains("\"swim\": \"S\"", ws.Read(RacerOverrides.File));
        Assert.Empty(book.Stale());
        // 9 is outside the grade range.
        Assert.Throws<ArgumentOutOfRangeException>(() => RacerBook.Set(ws, "emberkit", RacerField.Swim, 9));
    }
}
