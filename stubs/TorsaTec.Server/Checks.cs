// Stand-in for the game server's career check: a career save is replayed with Career's own
// CareerReplay on the rules the server holds, in the background, and its status kept by hash.
using System.Collections.Concurrent;
using TorsaTec.Career;
using TorsaTec.Online;

namespace TorsaTec.Server;

public static class Checks
{
    static readonly ConcurrentDictionary<string, CareerCheckStatus> Done = new();

    public static CareerCheckStatus Status(string save)
    {
        var hash = CloudSaves.Hash(save);
        if (Done.TryGetValue(hash, out var status)) return status;
        if (Done.TryAdd(hash, CareerCheckStatus.Queued))
            _ = Task.Run(() =>
            {
                var check = CareerReplay.Check(save, rules => rules == RulesStamp.Id
                    ? request => CareerReplay.Run(Races.Rules.Content, Races.Rules.Pack, request, out _) : null);
                Done[hash] = check.Verified ? CareerCheckStatus.Verified
                    : check.MissingRules is not null ? CareerCheckStatus.Unchecked : CareerCheckStatus.Failed;
            });
        return CareerCheckStatus.Queued;
    }
}
