/*
 * Exercises the online layer through xunit facts. The code parsers fold case, drop stray spaces
 * and dashes, and return null on bad input. Cloud sync picks a move by comparing local and remote
 * revisions and body hashes, and settles conflicts by the longer run of choices. Report fields are
 * cleaned, capped and scrubbed, and logs are cut to their tail. Live messages round-trip through
 * JSON keyed by their "t" tag.
 */
using TorsaTec.Online;

namespace TorsaTec.Tests.Online;

public class CodeTests
{
    [Fact]
    public void CodesAreReadBackInTheirStandardForm()
    {
        // The input is lower case with a stray space and dash, yet it comes back upper case with
        // one dash after the two-letter prefix.
        Assert.Equal("PD-AB12", FriendCodes.Clean(" pd ab-12"));
        Assert.Equal("CO-AB12", CoachCodes.Clean("co-ab12"));
        Assert.Equal("PA-7K2Q", PartnerCodes.Clean("pa 7k2q"));
        // Live codes are all digits, so the inner space is removed and no prefix is added.
        Assert.Equal("48213", Live.CleanCode("48 213"));
    }

    [Fact]
    public void MalformedCodesGiveNull()
    {
        Assert.Null(FriendCodes.Clean("ABCDEF"));
        // A non-ASCII letter fails the whole code.
        Assert.Null(CoachCodes.Clean("CO-ÄB12"));
        // One character short of the four after the prefix, so the code is rejected.
        Assert.Null(PartnerCodes.Clean("PA-7K2"));
        // A letter in a digits-only live code is rejected.
        Assert.Null(Live.CleanCode("4821A"));
    }
}

public class CloudSyncTests
{
    /// <summary>
    /// Both bodies share the same start; Longer is one turn on and has one more choice, which is
    /// what Resolve counts as the longer run.
    /// </summary>
    const string Old = """{"start":{"seed":5,"species":"ember"},"state":{"turn":3},"choices":["a","b"]}""";
    const string Longer = """{"start":{"seed":5,"species":"ember"},"state":{"turn":4},"choices":["a","b","c"]}""";

    /// <summary>
    /// The hash and length are taken from the body, so a remote built from Old matches a local that
    /// recorded Hash(Old).
    /// </summary>
    static CloudSaveInfo Remote(string body, long revision) =>
        new("career", "1", revision, CloudSaves.Hash(body), body.Length, DateTimeOffset.UnixEpoch);

    [Fact]
    public void PlanSendsWhatChangedOnOneSide()
    {
        // In step with the server: body Old, revision 2, and Hash(Old) recorded as the last synced
        // body.
        var synced = new LocalSave("career", "1", Old, 2, CloudSaves.Hash(Old));
        Assert.Equal(SyncMove.Nothing, CloudSync.Plan(synced, Remote(Old, 2)));
        // The server moved to revision 3 while the local body still matches its recorded hash, so
        // the local side pulls.
        Assert.Equal(SyncMove.Pull, CloudSync.Plan(synced, Remote(Longer, 3)));
        // The local body no longer matches its recorded hash and the server is unchanged, so the
        // local side pushes.
        Assert.Equal(SyncMove.Push, CloudSync.Plan(synced with { Body = Longer }, Remote(Old, 2)));
        Assert.Equal(SyncMove.Push, CloudSync.Plan(synced, null));
        // A new account: no save here and none on the server, so there is nothing to record.
        Assert.Equal(SyncMove.Nothing, CloudSync.Plan(new LocalSave("career", "1", null), null));
    }

    [Fact]
    public void BothSidesEditedIsAConflictResolvedByTheLongerRun()
    {
        // Edited here (body Longer, recorded hash Old) while the server also moved to revision 3,
        // so neither side can simply win.
        var local = new LocalSave("career", "1", Longer, 2, CloudSaves.Hash(Old));
        var other = """{"start":{"seed":5,"species":"ember"},"state":{"turn":3},"choices":["a","x"]}""";
        Assert.Equal(SyncMove.Conflict, CloudSync.Plan(local, Remote(other, 3)));
        Assert.Equal(SyncSide.Local, CloudSync.Resolve(CloudSaves.Career, Longer, other));
        // A local body that is not JSON loses to a readable remote.
        Assert.Equal(SyncSide.Remote, CloudSync.Resolve(CloudSaves.Career, "not json", other));
    }
}

public class ReportTests
{
    [Fact]
    public void ReportFieldsAreCleanedAndTheLogTailed()
    {
        // CRLF becomes LF, the bell control character is dropped, and the outer whitespace is
        // trimmed.
        Assert.Equal("line one\nline two", ReportLimits.CleanText("  line one\r\nline\u0007 two \n"));
        // In a single-line detail each newline and tab becomes a space, which is why two spaces
        // appear.
        Assert.Equal("Linux  x", ReportLimits.CleanDetail("Linux\n\tx"));
        Assert.Equal(ReportLimits.Detail, ReportLimits.CleanDetail(new string('a', 500)).Length);
        // Bearer tokens and email addresses are replaced by bracketed placeholders.
        Assert.Equal("auth: Bearer [token] by [email]", ReportLimits.Scrub("auth: Bearer abc.DEF-123 by ann@example.org"));

        // About 20000 short lines, far past the log limit, so only a tail can be kept.
        var log = string.Concat(Enumerable.Range(0, 20000).Select(i => $"line {i}\n"));
        var tail = ReportLimits.TailLog(log);
        Assert.True(tail.Length <= ReportLimits.Log);
        // The tail starts on a line boundary rather than mid-line, and it keeps the very last
        // line.
        Assert.StartsWith("line ", tail);
        Assert.EndsWith("line 19999\n", tail);
        Assert.Equal("short", ReportLimits.TailLog("short"));
    }
}

public class LiveJsonTests
{
    [Fact]
    public void LiveMessagesTravelWithTheirTag()
    {
        // A message with no fields serializes to its tag alone.
        var leave = OnlineJson.Write<LiveIn>(new LiveLeave());
        Assert.Equal("""{"t":"leave"}""", leave);
        Assert.IsType<LiveLeave>(OnlineJson.Read<LiveIn>(leave));

        var room = new LiveRoom("room", "48213", "meadow", 1, "lobby", 0,
            [new LiveSeat(1, "Ann", "ember", "front-runner", true)], 2, false);
        var read = Assert.IsType<LiveRoom>(OnlineJson.Read<LiveOut>(OnlineJson.Write<LiveOut>(room)));
        Assert.Equal("48213", read.Code);
        Assert.Equal("Ann", read.Seats[0].Name);

        // The close reason is read from a nested object, and its code maps to the ErrorCodes
        // constant.
        var closed = OnlineJson.Read<LiveOut>("""{"t":"closed","why":{"error":"old","code":"live-update"}}""");
        Assert.Equal(ErrorCodes.LiveUpdate, Assert.IsType<LiveClosed>(closed).Why.Code);
        // An unknown tag reads as null rather than throwing.
        Assert.Null(OnlineJson.Read<LiveOut>("""{"t":"nonsense"}"""));
    }
}
