using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// A career replayed, from its save and choice log. Run is the same one replaying works with, here standing in for the game itself: what it makes
/// of a career is what the game would make.
/// </summary>
public static class CareerReplay
{
    /// <summary>The case on the journey page and in the verifier where the server has a game but not the rules behind it: which rules those are
    /// is the one thing of Problem we use, to say so instead of saying they're checking this career.</summary>
    public const string MissingRulesProblem = "The server doesn't have the rules this career was played on";

    /// <summary>The most stretches a career is thought to be able to span. Two a year is how torsaTec game is meant to be played, so this is a lot of years, and
    /// bounds the work a check makes of a save. Over it and it isn't replayed in full, it's called into question outright.</summary>
    public const int MostStretches = 512;

    /// <summary>The wire the play caller looks the others up through: one JSON request in, one JSON reply out.</summary>
    public static string Run(string contentDir, string request)
    {
        var wire = Wire;
        ReplayReply reply;
        try
        {
            // Rules are loaded once per full directory path and kept for the life of the process,
            // so later changes on disk aren't picked up. A load that throws is not stored, so it
            // is tried again next time.
            var (content, pack) = Loaded.GetOrAdd(Path.GetFullPath(contentDir), LoadRules);
            var parsed = JsonSerializer.Deserialize<ReplayRequest>(request, wire)
                ?? throw new JsonException("The request is empty.");
            // The replayed run is not needed here; only its reply goes back over the wire.
            reply = Run(content, pack, parsed, out _);
        }
        catch (Exception ex) when (ex is JsonException or IOException or ArgumentException or InvalidOperationException or KeyNotFoundException or NotSupportedException)
        {
            reply = new ReplayReply(null, "These rules can't replay the career: " + ex.Message);
        }
        return JsonSerializer.Serialize(reply, wire);
    }

    /// <summary>The JSON settings requests and replies travel in: the web defaults (<see cref="JsonSerializerDefaults.Web"/>).</summary>
    public static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    private static readonly ConcurrentDictionary<string, (CareerContent Content, ContentPack Pack)> Loaded = new();

    /// <summary>The rules a play caller has, loaded off its own content directory: the career content, released against the Pokémon pack, and that pack.</summary>
    public static (CareerContent Content, ContentPack Pack) LoadRules(string contentDir)
    {
        var pack = ContentPack.Load(Path.Combine(contentDir, "pokemon"), false, true);
        return (CareerContent.Load(Path.Combine(contentDir, "career")).ForRelease(pack), pack);
    }

    /// <summary>Picks up a save and lets the run be made on these rules, through the same path a run is resumed. The reply's Save is the run it ends on.
    /// From begins this try part-way in, at a stretch's first choice, on a save another try carried on from where it fell.</summary>
    public static ReplayReply Run(CareerContent content, ContentPack pack, ReplayRequest request, out CareerRun? run)
    {
        run = null;
        CareerSave save;
        CareerSave? expect = null;
        try
        {
            save = JsonSerializer.Deserialize<CareerSave>(request.Save, CareerRun.SaveOptions)
                ?? throw new JsonException("The save is empty.");
            if (request.Expect is not null)
                expect = JsonSerializer.Deserialize<CareerSave>(request.Expect, CareerRun.SaveOptions)
                    ?? throw new JsonException("The save is empty.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            return new ReplayReply(null, "The save can't be read: " + ex.Message);
        }
        // From may equal the log's length; then nothing is replayed past the resume.
        if (request.From < 0 || request.From > save.Choices.Length)
            return new ReplayReply(null, $"The stretch starts at choice {request.From + 1}, past the log's {save.Choices.Length}.");

        var from = request.From;
        CareerRun replayed;
        try
        {
            replayed = CareerRun.Resume(content, pack, save, from);
            // from moves forward with each replayed choice, so the catch can name the choice that
            // failed.
            for (; from < save.Choices.Length; from++)
                replayed.Replay(save.Choices[from]);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            return new ReplayReply(null, from < save.Choices.Length
                ? $"Choice {from + 1} ('{save.Choices[from]}') doesn't replay on these rules: {ex.Message}"
                : "The career can't begin on these rules: " + ex.Message);
        }

        run = replayed;
        var over = replayed.IsOver;
        return new ReplayReply(replayed.Save(), null,
            expect is not null && replayed.Hash() == CareerRun.HashOf(expect.State),
            over, over ? replayed.Grade() : null, over ? replayed.Score() : null);
    }

    /// <summary>The stretches of rules a career play log names, or null if it hasn't got any.</summary>
    public static IReadOnlyList<RulesSpan>? PlayedOn(string save)
    {
        // An empty playedOn array counts the same as a missing one, so played[0] below always
        // exists.
        try { return JsonNode.Parse(save)?["playedOn"] is { } named ? JsonSerializer.Deserialize<RulesSpan[]>(named, CareerRun.SaveOptions) is { Length: > 0 } spans ? spans : null : null; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>Checks a save against the rules it has to be replayed on: each stretch of it on its own rules, in order, each starting from the save the
    /// one before it ended on, the last of them asked whether the whole of it comes out as it was played. Missing rules leave the career unchecked, not wrong.
    /// `rules` is looked up on the server's side of the line, which is what tells missing rules from a wrong career.</summary>
    public static ReplayCheck Check(string save, Func<string, Func<ReplayRequest, ReplayReply>?> rules)
    {
        string[] choices;
        try
        {
            choices = (JsonNode.Parse(save)?["choices"] is { } named
                ? JsonSerializer.Deserialize<string[]>(named, CareerRun.SaveOptions)
                : null) ?? throw new JsonException("The save has no choice log.");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return new ReplayCheck(false, "The save can't be read: " + ex.Message);
        }
        var played = PlayedOn(save);
        if (played is null)
            return new ReplayCheck(false, "The save doesn't name the rules it was played on.");
        // This bound is checked before any lookup or replay, which caps how much work one save can
        // cost.
        if (played.Count > MostStretches)
            return new ReplayCheck(false, $"The save names {played.Count} stretches of rules, more than {MostStretches}.");
        if (played[0].From != 0)
            return new ReplayCheck(false, "The save's first stretch of rules doesn't start at its first choice.");
        for (var s = 0; s < played.Count; s++)
        {
            // Starts may repeat, which gives an empty stretch, but they must never go backwards or
            // past the end of the log.
            if (played[s].From < (s == 0 ? 0 : played[s - 1].From) || played[s].From > choices.Length)
                return new ReplayCheck(false, "The save's stretches of rules don't follow its choice log.");
            // A stretch with no rules named is reported as unchecked, never as wrong.
            if (string.IsNullOrEmpty(played[s].Rules)) // nothing to check it against, not a claim it's wrong
                return new ReplayCheck(false, "Part of the career was played on a game from before saves named their rules, so it can't be checked.");
        }
        // All rules are looked up before any replay runs, so a missing set is reported as
        // unchecked without doing any replay work.
        var replays = new Func<ReplayRequest, ReplayReply>[played.Count];
        for (var s = 0; s < played.Count; s++)
            if (rules(played[s].Rules!) is not { } replay)
                return new ReplayCheck(false,
                    $"The server doesn't have the rules this career was played on yet (rules {played[s].Rules}).", null, null, played[s].Rules);
            else replays[s] = replay;
        ReplayReply? last = null;
        for (var s = 0; s < played.Count; s++)
        {
            var final = s == played.Count - 1;
            var to = final ? choices.Length : played[s + 1].From;
            // The first stretch starts on the save as it was sent. Every later one starts on the
            // save the stretch before it returned, with the log replaced on the next line.
            var node = JsonNode.Parse(s == 0 ? save : last!.Save!)!.AsObject();
            // Each stretch gets the log cut at the next stretch's start, so it replays only its
            // own choices. With 100 choices and stretches from 0 and 40, the first request carries
            // choices[..40] from 0, and the second carries all 100 from 40.
            node["choices"] = new JsonArray(choices[..to].Select(c => (JsonNode)JsonValue.Create(c)!).ToArray());
            // Only the final stretch gets the played save as Expect, so only the last reply's
            // Verified says anything about the career.
            last = replays[s](new ReplayRequest(node.ToJsonString(), played[s].From, final ? save : null));
            if (last.Problem is not null || last.Save is null)
                return new ReplayCheck(false, $"{last.Problem ?? "The rules gave no career back."} (rules {played[s].Rules}, from choice {played[s].From + 1})", last, played[s].Rules);
        }
        return last!.Verified
            ? new ReplayCheck(true, null, last, played[^1].Rules)
            : new ReplayCheck(false, "Replaying the choices on the rules they were played on gives another career.", last, played[^1].Rules);
    }
}
