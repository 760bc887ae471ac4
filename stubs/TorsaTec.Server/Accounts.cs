// Stand-in for the game server's sign-in and account routes. Guests, link codes and the account
// itself work; outside sign-in providers (OAuth, passwords, e-mail) answer that they are not
// available here.
using TorsaTec.Online;

namespace TorsaTec.Server;

public static class Accounts
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet(Routes.Status, (HttpContext http) =>
            Reply.Json(new ServerStatus("TorsaTec stand-in", Routes.Version, [], DateTimeOffset.UtcNow, Launcher.Latest, Launcher.Download(http))));

        app.MapPost(Routes.Guest, async (HttpContext http) =>
        {
            if (await Reply.Body<GuestRequest>(http) is not { } ask) return Reply.Bad();
            long id = store.NextId();
            var a = new Account { Id = id, TrainerId = "T" + id.ToString("D6", System.Globalization.CultureInfo.InvariantCulture), Name = CloudSaves.CleanName(ask.Name ?? "") };
            store.Accounts[id] = a;
            return Reply.Json(store.SignIn(a));
        });

        IResult NotHere() => Reply.Error(403, ErrorCodes.SignInNotOffered, "This sign-in is not available here.");
        foreach (var path in new[] { Routes.SignInStart, Routes.SignInPoll, Routes.PasswordSignUp, Routes.PasswordSignIn, Routes.PasswordReset, Routes.PasswordResetEmail, Routes.MeRecoveryCode })
            app.MapPost(path, NotHere);
        app.MapPut(Routes.MePassword, NotHere);
        app.MapPost(Routes.MeEmail, () => Reply.Error(503, ErrorCodes.MailOff, "No mail is sent from here."));
        app.MapPost(Routes.MeEmailConfirm, () => Reply.Error(400, ErrorCodes.NoEmail, "No e-mail address is waiting."));
        app.MapDelete(Routes.MeEmail, () => Reply.Error(400, ErrorCodes.NoEmail, "The account has no e-mail address."));
        app.MapDelete(Routes.MeLogins + "/{provider}", () => Reply.Error(400, ErrorCodes.SignInNotOffered, "No outside sign-in is linked here."));

        app.MapPost(Routes.LinkCode, (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            var code = Store.Code("", 8);
            var expires = DateTimeOffset.UtcNow.AddMinutes(10);
            store.LinkCodes[code] = (a.Id, expires);
            return Reply.Json(new LinkCodeReply(code, expires));
        });

        app.MapPost(Routes.Redeem, async (HttpContext http) =>
        {
            var ask = await Reply.Body<RedeemRequest>(http);
            var code = (ask?.Code ?? "").Trim().ToUpperInvariant();
            if (!store.LinkCodes.TryRemove(code, out var link) || link.Expires < DateTimeOffset.UtcNow
                || !store.Accounts.TryGetValue(link.Account, out var a))
                return Reply.Error(400, ErrorCodes.BadLinkCode, "That code is unknown or has run out.");
            return Reply.Json(store.SignIn(a));
        });

        app.MapPost(Routes.SignOut, (HttpContext http) =>
        {
            if (Store.TokenOf(http) is { } token) store.Tokens.TryRemove(token, out _);
            return Results.NoContent();
        });

        app.MapGet(Routes.Me, (HttpContext http) => store.Who(http) is { } a ? Reply.Json(a.Info) : Reply.SignedOut());

        app.MapMethods(Routes.Me, ["PATCH"], async (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            if (await Reply.Body<RenameRequest>(http) is not { } ask) return Reply.Bad();
            a.Name = CloudSaves.CleanName(ask.Name ?? "");
            return Reply.Json(a.Info);
        });

        app.MapDelete(Routes.Me, (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            store.Accounts.TryRemove(a.Id, out _);
            store.Saves.TryRemove(a.Id, out _);
            foreach (var (token, id) in store.Tokens) if (id == a.Id) store.Tokens.TryRemove(token, out _);
            return Results.NoContent();
        });
    }
}
