/*
 * Checks that guide progress survives being saved as words and read back. That covers the mode,
 * the meetings and tips, the turn it began from and the quiet flag, plus the skipped mode and the
 * not-yet-asked case for empty text.
 */
using TorsaTec.Career;

namespace TorsaTec.Tests.Career;

public class GuideProgressTests
{
    [Fact]
    public void GuideProgressReadsBackFromTheWordsItIsSavedAs()
    {
        // Each step returns a new progress value, so the chain builds the state to be saved.
        var saved = GuideProgress.Begin(1).Meet(GuideMeetings.Moves).Say(GuideTips.Setup).Hush(true);
        // Read takes back the same five saved fields that the saved value exposes.
        var back = GuideProgress.Read(saved.ModeText, saved.MetText, saved.From, saved.SaidText, saved.Quiet);
        Assert.Equal(GuideMode.Guided, back.Mode);
        Assert.Equal(saved.Met, back.Met);
        Assert.Equal(saved.Said, back.Said);
        Assert.Equal(1, back.From);
        Assert.True(back.Quiet);

        // Only the skipped mode's text is given, with empty meetings and tips.
        var skipped = GuideProgress.Read(GuideProgress.Skip.ModeText, "", 0, "", false);
        Assert.Equal(GuideMode.Skipped, skipped.Mode);
        // Nothing written yet (or words no mode has) is not asked yet.
        Assert.True(GuideProgress.Read("", "", 0, "", false).ShouldAsk(0));
    }
}
