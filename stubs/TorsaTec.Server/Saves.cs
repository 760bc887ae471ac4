// Stand-in for the game server's cloud saves, the collection it keeps and the career seeds it
// hands out: every save is kept as sent and given back with its revision and hash, so the game's
// sync plan sees real versions.
using System.Text;
using TorsaTec.Online;

namespace TorsaTec.Server;

public static class Saves
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet(Routes.Saves, (HttpContext http) =>
            store.Who(http) is not { } a ? Reply.SignedOut()
            : Reply.Json(store.SavesOf(a).Values.OrderBy(s => s.Kind).ThenBy(s => s.Slot)
                .Select(s => new CloudSaveInfo(s.Kind, s.Slot, s.Revision, s.Hash, Encoding.UTF8.GetByteCount(s.Body), s.Updated, Career(a, s))).ToArray()));

        app.MapGet(Routes.Saves + "/{kind}/{slot}", (HttpContext http, string kind, string slot) =>
            store.Who(http) is not { } a ? Reply.SignedOut()
            : store.SavesOf(a).TryGetValue(kind + "/" + slot, out var save) ? Reply.Json(save)
            : Reply.Error(404, ErrorCodes.NoSuchSave, "There is no such save."));

        app.MapPut(Routes.Saves + "/{kind}/{slot}", async (HttpContext http, string kind, string slot) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            if (!CloudSaves.IsKind(kind)) return Reply.Error(400, ErrorCodes.SaveKindUnknown, "Unknown save kind.");
            if (!CloudSaves.IsSlot(slot)) return Reply.Error(400, ErrorCodes.SaveSlotName, "Bad slot name.");
            if (await Reply.Body<SavePut>(http) is not { } put) return Reply.Bad();
            if (string.IsNullOrWhiteSpace(put.Body)) return Reply.Error(400, ErrorCodes.SaveEmpty, "The save is empty.");
            if (Encoding.UTF8.GetByteCount(put.Body) > CloudSaves.MaxBytes) return Reply.Error(413, ErrorCodes.SaveTooBig, "The save is too big.");
            if (kind == CloudSaves.Career && CareerSaveInfo.Read(put.Body) is null) return Reply.Error(400, ErrorCodes.NotACareerSave, "That is not a career save.");
            var saves = store.SavesOf(a);
            lock (store.Lock)
            {
                saves.TryGetValue(kind + "/" + slot, out var current);
                // A push must build on the revision the server holds; anything else lost the race.
                if ((current?.Revision ?? 0) != put.BaseRevision)
                    return current is null ? Reply.Error(404, ErrorCodes.NoSuchSave, "There is no such save.") : Reply.Json(new SaveConflict(current), 409);
                var save = new CloudSave(kind, slot, put.BaseRevision + 1, CloudSaves.Hash(put.Body), DateTimeOffset.UtcNow, put.Body);
                saves[kind + "/" + slot] = save;
                return Reply.Json(new SaveWritten(save.Revision, save.Hash, Career(a, save)));
            }
        });

        app.MapGet(Routes.Collection, (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            var body = store.SavesOf(a).Values.FirstOrDefault(s => s.Kind == CloudSaves.Collection)?.Body;
            // Only what was sent is kept, nothing is settled here: Settled false lets the game push newer local progress.
            return Reply.Json(new CollectionReply(body, body is null ? "" : CloudSaves.Hash(body), false, Races.Records(store, a)));
        });

        app.MapPost(Routes.CareerSeed, (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            var seed = store.Seed();
            lock (store.Lock) a.Seeds.Add(seed);
            return Reply.Json(new SeedReply(seed));
        });
    }

    /// <summary>What the server knows of a career save: its facts, whether its seed came from
    /// here, and how its replay check stands.</summary>
    public static CareerInfo? Career(Account a, CloudSave save) =>
        save.Kind != CloudSaves.Career || CareerSaveInfo.Read(save.Body) is not { } info ? null
        : new CareerInfo(info.Seed, info.Species, info.Turn, info.Over, a.Seeds.Contains(info.Seed), Checks.Status(save.Body));
}
