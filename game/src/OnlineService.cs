using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Online;

namespace TorsaTec.Game;

/// <summary>
/// An autoload that owns the whole talk with the game server: signing in and out, the cloud
/// saves, the online modes, and what the screens show about them.
///
/// Local saves stay authoritative and the server keeps an up-to-date copy. Every save the game
/// knows about is in <see cref="Files"/>. Pushing one sends the whole file at once; pulling one
/// takes the cloud's copy the same way, and a conflict keeps what it replaces in user://cloud-backups.
/// A save the cloud out-ranks while the trainer is away from the menu is held rather than taken.
/// Offline, it says so and changes nothing, and the next menu visit (and every
/// <see cref="PushEvery"/> seconds) goes again.
///
/// A first run with nothing of its own plays as a guest. It is quiet when no server is set up.
/// </summary>
public partial class OnlineService : Node
{
    private const string BackupDir = "user://cloud-backups";
    private const int BackupsKept = 10;

    /// <summary>The running service (null when none is).</summary>
    public static OnlineService Instance { get; private set; }
    /// <summary>How often changed saves are pushed while the game is running, so a crash loses little.</summary>
    public const double PushEvery = 20;
    private const double SignInPollEvery = 2;
    private const ulong SignInWaitMs = 600_000; // ten minutes, then the browser had gone

    /// <summary>Every save the game keeps in the cloud.</summary>
    public static readonly CloudFile[] Files =
    {
        new("career", "current", CareerFiles.SavePath("current"), "Career"),
        new("setup", "current", "user://careers/current-setup.json", "Last setup"),
        new("profile", "trainer", "user://profile.cfg", "Trainer card"),
        new("collection", "player", "user://careers/player-collection.json", "Collection"),
    };

    private AccountInfo _account;
    private string _signInPage;
    private CancellationTokenSource _signIn;
    private double _pushClock;
    private bool _autoGuest;
    private bool _sendingReports;
    private int _turns = -1;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<string> _held = new();
    private readonly Dictionary<string, string> _refused = new();

    /// <summary>Anything the screens show about the service has changed.</summary>
    public event Action Changed;
    /// <summary>A save was replaced by the cloud's copy.</summary>
    public event Action<CloudFile> Pulled;

    public OnlineState State { get; private set; }
    /// <summary>Why, in a word a menu can show as it is.</summary>
    public string Detail { get; private set; } = "";
    /// <summary>When the saves last settled (null until they have).</summary>
    public DateTimeOffset? LastSync { get; private set; }

    public bool HasServer => ServerUrl.Length > 0;
    public bool SignedIn => OnlineConfig.Token != null;
    public string TrainerId => OnlineConfig.TrainerId;
    /// <summary>The server this copy talks to (empty when none).</summary>
    public string ServerUrl { get; private set; } = "";
    /// <summary>The career save in the cloud, as the server last described it. Null until one has been seen.</summary>
    public CareerInfo Career { get; private set; }
    /// <summary>Who this trainer is on the server (null while signed out or before the first <see cref="LoadAccount"/>).</summary>
    public AccountInfo Account
    {
        get => _account;
        private set
        {
            _account = value;
            // The server owns the name once it is locked.
            if (value is { NameLocked: true } && value.Name != Profile.Name) Profile.TakeServerName(value.Name);
        }
    }
    /// <summary>The sign-ins this server offers (empty until its status has been read).</summary>
    public IReadOnlyList<string> SignInServices { get; private set; } = System.Array.Empty<string>();
    /// <summary>Whether this server lets a password be made at all.</summary>
    public bool PasswordsOn { get; private set; }
    /// <summary>Whether this server sends email codes.</summary>
    public bool EmailOn { get; private set; }
    /// <summary>The newest released version the server has heard of (null until it has been asked).</summary>
    public string Latest { get; private set; }
    /// <summary>Where that release is to be had (null until the server has been asked).</summary>
    public string Download { get; private set; }
    /// <summary>Whether a released version other than this running one exists, with a web page to get it from.</summary>
    public bool NewVersion
    {
        get
        {
            var latest = Latest;
            var build = GameBuild.Commit;
            // Never in the editor nor on the web.
            return latest is { Length: > 0 }
                && build is not null
                && !OS.HasFeature("editor")
                && !OS.HasFeature("web")
                && !string.Equals(build, latest, System.StringComparison.OrdinalIgnoreCase)
                && System.Uri.TryCreate(Download, System.UriKind.Absolute, out var page)
                && (page.Scheme == System.Uri.UriSchemeHttps || page.Scheme == System.Uri.UriSchemeHttp);
        }
    }
    /// <summary>The sign-in that is waiting in the browser, as its service's name (null when none is).</summary>
    public string SigningInWith { get; private set; }

    private static string PickServer()
    {
        // A smoke run never talks to a server.
        if (SmokeRun.Asked) return "";

        // A server named for this play, the saved one, then the project's default.
        string[] cmd = OS.GetCmdlineUserArgs();
        // The value after --server wins over everything else. "off" turns the service off, and a
        // trailing slash is trimmed so paths can be appended as they are.
        int i = System.Array.IndexOf(cmd, "--server");
        if (i >= 0 && i + 1 < cmd.Length)
            return cmd[i + 1] == "off" ? "" : cmd[i + 1].TrimEnd('/');

        // A copy of the game watching for a crash needs no server.
        if (cmd.Contains("--crash-watch")) return "";

        var saved = OnlineConfig.ServerUrl;
        if (saved is { Length: > 0 }) return saved.TrimEnd('/');

        return ProjectSettings.HasSetting("torsatec/online/server_url")
            ? ((string)ProjectSettings.GetSettingWithOverride("torsatec/online/server_url")).TrimEnd('/')
            : "";
    }

    public override void _Ready()
    {
        Instance = this;
        // Idle for a launcher run; otherwise it runs even while the tree is paused.
        ProcessMode = Launcher.Asked ? ProcessModeEnum.Disabled : ProcessModeEnum.Always;
        GameLog.Start();
        ServerUrl = PickServer();
        // The state starts as Synced when a token is saved, before any request. The first sync at
        // the menu then corrects it.
        State = !HasServer ? OnlineState.NoServer
            : SignedIn ? OnlineState.Synced
            : OnlineState.SignedOut;
        Detail = Describe();
    }

    public override void _ExitTree()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
        GameLog.Stop();
    }

    public override void _Process(double delta)
    {
        // The clock only runs while signed in to a server, so the first push comes PushEvery
        // seconds after sign-in, not at once.
        if (!HasServer || !SignedIn) return;

        _pushClock += delta;
        if (_pushClock < PushEvery) return;
        _pushClock = 0;

        // A trainer who went offline at the menu catches up once the connection is back.
        if (State == OnlineState.Offline && AtMenu) Sync(pull: true);
        else PushChanged();
    }

    public override void _Notification(int what)
    {
        // Saves go up when the window is closing or the app loses focus.
        if (!Launcher.Asked && (long)what is NotificationWMCloseRequest or NotificationApplicationFocusOut) PushChanged();
    }

    /// <summary>True while the menu is showing and not being left, the only time a pulled save is put straight into use.</summary>
    private bool AtMenu => GetTree().CurrentScene is MenuScreen { IsLeaving: false };

    // ---- The screens ask, they don't call ----

    /// <summary>The account's place in a word, in the game settings and above the online rooms.</summary>
    public static string AccountLine => Instance is { } me && me.HasServer && me.SignedIn
        ? GameText.Get("online.account-line.online")
        : GameText.Get("online.account-line.guest");

    /// <summary>How many turns the rules give a career, read once, for settling a conflict.</summary>
    private int Turns => _turns < 0 ? _turns = CareerFiles.LoadContent().Rules.Turns : _turns;

    /// <summary>
    /// Called when the menu opens: catches up with the cloud, reads the server's status, plays as a
    /// guest on a first run and sends any reports that are waiting.
    /// </summary>
    public void MenuOpened()
    {
        if (HasServer && SignedIn)
        {
            // Catch up with the cloud before the player reads their saves.
            Sync(pull: true);
        }
        if (HasServer) CheckStatus();
        // A first run with nothing of its own (no command-line arguments, no collection) plays as a guest.
        if (HasServer && !SignedIn && !_autoGuest && !OnlineConfig.AutoGuestDone && OS.GetCmdlineUserArgs().Length == 0
            && CareerFiles.ReadCollection() is null)
            _ = AutoGuest();
        if (HasServer) _ = SendWaitingReports();
    }

    /// <summary>
    /// Plays as a guest, without being asked, and gives the new account the trainer card's name
    /// when the card has one. Done once.
    /// </summary>
    private async System.Threading.Tasks.Task AutoGuest()
    {
        _autoGuest = true;
        try
        {
            if (await PlayAsGuest() is null)
            {
                OnlineConfig.AutoGuestDone = true;
                // Only a name that differs from the new account's is sent, which saves a rename
                // call when the server already used the card's name.
                if (Profile.HasName && Account is { } made && made.Name != Profile.Name)
                    await Rename(Profile.Name);
            }
        }
        finally { _autoGuest = false; }
    }

    /// <summary>The name a service's sign-in button carries.</summary>
    public static string ServiceName(string provider) => provider switch
    {
        "google" => "Google",
        "discord" => "Discord",
        "password" => GameText.Get("online.service.password"),
        _ => provider,
    };

    // ---- Asking what the server allows ----

    /// <summary>Asks the server what it offers, and tells the screens when it answered.</summary>
    public async System.Threading.Tasks.Task CheckStatus()
        { if (HasServer && await ReadStatus()) Changed?.Invoke(); }

    /// <summary>Reads /status: the sign-ins, passwords, email and newest release this server
    /// offers. False when it didn't answer.</summary>
    private async System.Threading.Tasks.Task<bool> ReadStatus()
    {
        var reply = await Send("GET", Routes.Status, signedIn: false);
        if (!reply.Ok || OnlineJson.Read<ServerStatus>(reply.Body) is not { } status) return false;
        var offered = status.SignIn ?? System.Array.Empty<string>();
        SignInServices = Providers.All.Where(offered.Contains).ToArray();
        PasswordsOn = offered.Contains(Providers.Password);
        EmailOn = offered.Contains(Providers.Email);
        Latest = status.Latest;
        Download = status.Download;
        return true;
    }

    /// <summary>Fills in whoever is signed in on the screen, after a restart or when a view appears.</summary>
    public async System.Threading.Tasks.Task LoadAccount()
    {
        if (!HasServer) return;

        // The server's status first, then who is signed in.
        await ReadStatus();
        if (SignedIn)
        {
            var reply = await Send("GET", "/me");
            if (reply.Ok
                && OnlineJson.Read<AccountInfo>(reply.Body) is { } me)
            {
                Account = me;
            }
            else if (reply.Status == 401) Fail(reply);
        }

        Changed?.Invoke();
    }

    // ---- Signing in: Google, Discord, a password, or a link code ----

    /// <summary>
    /// Signs in with an OAuth service: the server hands over an address, which opens in the
    /// browser, and this waits for the sign-in to come back. Says what went wrong, so the screen can too.
    /// </summary>
    /// <param name="provider">Google or Discord.</param>
    public async System.Threading.Tasks.Task<(SignInDone, string)> SignInWith(string provider)
    {
        CancelSignIn();
        var cancel = new System.Threading.CancellationTokenSource();
        _signIn = cancel;
        SigningInWith = provider;
        Changed?.Invoke();

        try
        {
            var reply = await Send("POST", "/auth/oauth/start",
                new SignInStartRequest(provider, Profile.Name, GameText.Language.Code));
            // The cancellation is checked after every await because CancelSignIn or a newer
            // SignInWith can end this wait at any point. Returning (null, null) means nothing gets
            // reported.
            if (cancel.IsCancellationRequested) return (null, null); // quietly: it was called off
            if (!reply.Ok || OnlineJson.Read<SignInStarted>(reply.Body) is not { } started)
                return (null, Trouble(reply, GameText.Get("online.error.start-signin")));

            _signInPage = started.Url;
            OpenSignInPage();

            // With a 2-second poll over a 600,000 ms wait, the loop asks the server about 300
            // times before giving up.
            var until = Time.GetTicksMsec() + SignInWaitMs;
            while (Time.GetTicksMsec() < until)
            {
                await ToSignal(GetTree().CreateTimer(SignInPollEvery), SceneTreeTimer.SignalName.Timeout);
                if (cancel.IsCancellationRequested) return (null, null);

                var poll = await Send("POST", "/auth/oauth/poll", new SignInPollRequest(started.Poll), signedIn: false);
                if (cancel.IsCancellationRequested) return (null, null);
                // Status 0 or 202 means the sign-in has not finished yet, or the server could not
                // be reached for now. Both keep the loop polling until the ten-minute limit is
                // reached.
                if (poll.Status is 0 or 202) continue;
                if (!poll.Ok || OnlineJson.Read<SignInDone>(poll.Body) is not { } done)
                    return (null, Trouble(poll, GameText.Get("online.error.signin")));

                await TakeSignIn(done);
                return (done, null);
            }

            return (null, GameText.Get("online.signin.too-long"));
        }
        finally
        {
            // Only the sign-in that still owns _signIn clears the shared fields. A newer one
            // started by SignInWith would otherwise lose its page and its name.
            if (ReferenceEquals(_signIn, cancel))
            {
                _signIn = null;
                _signInPage = null;
                SigningInWith = null;
                Changed?.Invoke();
            }

            cancel.Dispose();
        }
    }

    /// <summary>Opens the sign-in page the server made, again.</summary>
    public void OpenSignInPage()
    {
        if (_signInPage is not null) OS.ShellOpen(_signInPage);
    }

    /// <summary>Stops waiting for a sign-in.</summary>
    public void CancelSignIn()
    {
        if (_signIn is null) return;
        _signIn.Cancel();
        _signIn = null;
        _signInPage = null;
        SigningInWith = null;
        Changed?.Invoke();
    }

    private async System.Threading.Tasks.Task TakeSignIn(SignInDone s)
    {
        // What the account signed in until now played goes up first. Signing into the same
        // account again is no switch: its sync state is kept, and the cloud does not win.
        var same = SignedIn && !s.Switched && s.Account.TrainerId == TrainerId;
        // The old token is kept aside so the earlier session can still push its saves and then be
        // signed out after the new one is in place.
        var old = OnlineConfig.Token;
        if (old is not null) await PushChanged();
        if (same)
        {
            OnlineConfig.Token = s.Token;
            Account = s.Account;
        }
        else Adopt(new SignedIn(s.Account, s.Token));
        // The old session ends only after the new one is in place.
        if (old is not null) _ = Send("POST", "/auth/sign-out", token: old);
        await Sync(pull: true, accountWins: !same);
    }

    /// <summary>Plays without an account: the server makes a guest one under the trainer card's name. Says what went wrong (null when it went).</summary>
    public async System.Threading.Tasks.Task<string> PlayAsGuest()
    {
        var reply = await Send("POST", "/auth/guest", new GuestRequest(Profile.Name), signedIn: false);
        if (!reply.Ok)
            return Trouble(reply, GameText.Get("online.error.make-account"));

        Adopt(OnlineJson.Read<SignedIn>(reply.Body));
        await Sync(pull: true);
        return null;
    }

    /// <summary>
    /// Makes a login name and password. When the server answers with a new session, this copy
    /// signs into it; otherwise the password was added to the account already signed in.
    /// Says what went wrong, so the screen can too.
    /// </summary>
    public async System.Threading.Tasks.Task<(PasswordMade, string)> MakePassword(string login, string password)
    {
        var reply = await Send("POST", "/auth/password/sign-up", new PasswordSignUpRequest(login, password, Profile.Name));
        if (!reply.Ok || OnlineJson.Read<PasswordMade>(reply.Body) is not { } made)
            return (null, Trouble(reply, GameText.Get("online.error.password")));

        if (made.Token is not null)
        {
            Adopt(new SignedIn(made.Account, made.Token));
            await Sync(pull: true);
        }
        else
        {
            Account = made.Account; // an already-signed-in trainer adding a password from the screen
        }

        Changed?.Invoke();
        return (made, null);
    }

    /// <summary>Signs in with a login name and password. Says what went wrong, so the screen can too.</summary>
    public async System.Threading.Tasks.Task<(SignInDone, string)> SignInWithPassword(string login, string password)
    {
        var reply = await Send("POST", "/auth/password/sign-in", new PasswordSignInRequest(login, password));
        if (!reply.Ok || OnlineJson.Read<SignInDone>(reply.Body) is not { } done)
            return (null, Trouble(reply, GameText.Get("online.error.password")));

        await TakeSignIn(done);
        Changed?.Invoke();
        return (done, null);
    }

    /// <summary>Asks for a password reset code by email. Says what went wrong otherwise.</summary>
    public async System.Threading.Tasks.Task<(EmailSent, string)> EmailResetCode(string login)
    {
        var reply = await Send("POST", "/auth/password/reset-email", new PasswordResetEmailRequest(login, GameText.Language.Code), signedIn: false);
        return reply.Ok && OnlineJson.Read<EmailSent>(reply.Body) is { } sent
            ? (sent, null)
            : (null, Trouble(reply, GameText.Get("online.error.email")));
    }

    /// <summary>
    /// Chooses a new password, with an emailed code (from <see cref="EmailResetCode"/>) or a
    /// recovery code, and signs in with it. Changed saves go up first.
    /// </summary>
    public async System.Threading.Tasks.Task<(PasswordMade, string)> ResetPassword(string login, string recoveryCode, string emailCode, string password)
    {
        if (SignedIn) await PushChanged();

        var reply = await Send("POST", "/auth/password/reset", new PasswordResetRequest(login, recoveryCode, password, emailCode), signedIn: false);
        if (!reply.Ok || OnlineJson.Read<PasswordMade>(reply.Body) is not { Token: { } token } made)
            return (null, Trouble(reply, GameText.Get("online.error.password")));

        // The account counts as replaced in place only when the reset is for the trainer already
        // signed in here. Otherwise the new account is adopted, and a conflict takes the cloud's
        // copy.
        var replacing = SignedIn && made.Account.TrainerId == TrainerId;
        if (replacing)
        {
            // The same account: only the session changes.
            OnlineConfig.Token = token;
            Account = made.Account;
        }
        else Adopt(new SignedIn(made.Account, token));
        await Sync(pull: true, accountWins: !replacing);
        Changed?.Invoke();
        return (made, null);
    }

    /// <summary>Changes the current password. Says what went wrong.</summary>
    public async System.Threading.Tasks.Task<string> ChangePassword(string password) =>
        Took(await Call<AccountInfo>("PUT", "/me/password", new PasswordChangeRequest(password), GameText.Get("online.error.password")));

    /// <summary>A fresh recovery code, shown once and not stored.</summary>
    public Task<(RecoveryCodeReply, string)> NewRecoveryCode()
        => Call<RecoveryCodeReply>("POST", "/me/password/recovery-code", null, GameText.Get("online.error.password"));

    /// <summary>Adds an email address; it takes once the code sent to it is confirmed.</summary>
    public Task<(EmailSent, string)> AddEmail(string email)
        => Call<EmailSent>("POST", "/me/email", new EmailRequest(email, GameText.Language.Code), GameText.Get("online.error.email"));

    /// <summary>Confirms the address from its code. Null when it took.</summary>
    public async System.Threading.Tasks.Task<string> ConfirmEmail(string code) =>
        Took(await Call<AccountInfo>("POST", "/me/email/confirm", new EmailConfirmRequest(code), GameText.Get("online.error.email")));

    /// <summary>Takes the address off the account. Null when it went.</summary>
    public async System.Threading.Tasks.Task<string> RemoveEmail() =>
        Took(await Call<AccountInfo>("DELETE", "/me/email", null, GameText.Get("online.error.email")));

    /// <summary>Unlinks a service from the account. Null when it went; says what went wrong otherwise.</summary>
    public async System.Threading.Tasks.Task<string> Unlink(string provider)
    {
        var problem = Took(await Call<AccountInfo>("DELETE", Routes.MeLogin(provider), null, GameText.Get("online.error.unlink")));
        // The screen lists which services are linked, from the account it last read.
        if (problem is not null) await LoadAccount();
        return problem;
    }

    /// <summary>Takes the reply's account onto the screen, and says there has been a change. Returns the reply's problem (null when there was none).</summary>
    private string Took((AccountInfo, string) reply)
    {
        if (reply.Item1 is { } taken)
        {
            Account = taken;
            Changed?.Invoke();
        }
        return reply.Item2;
    }

    // ---- Moving a career between computers ----

    /// <summary>Gives out a short-lived code for signing in as this same account elsewhere. Says what went wrong otherwise.</summary>
    public async System.Threading.Tasks.Task<(LinkCodeReply, string)> MakeLinkCode()
    {
        var reply = await Send("POST", "/auth/link-code");
        return reply.Ok
            ? (OnlineJson.Read<LinkCodeReply>(reply.Body), null)
            : (null, Trouble(reply, GameText.Get("online.error.make-code")));
    }

    /// <summary>
    /// Signs this computer in as the account behind the code, replacing whoever was here (their
    /// changed saves go up first), and takes the account's saves. Says what went wrong otherwise.
    /// </summary>
    public async System.Threading.Tasks.Task<string> UseCode(string code)
    {
        // The saves of whoever is signed in here go up first, under their own session, before the
        // redeemed account's token replaces it.
        if (SignedIn) await PushChanged();

        var reply = await Send("POST", "/auth/redeem", new RedeemRequest(code), signedIn: false);
        if (!reply.Ok)
            return Trouble(reply, GameText.Get("online.error.bad-code"));

        Adopt(OnlineJson.Read<SignedIn>(reply.Body));
        // The account behind the code wins conflicts, because this computer is taking over its
        // career.
        await Sync(pull: true, accountWins: true);
        return null;
    }

    // ---- Ending a session or the account ----

    /// <summary>Saves the changed saves first, then forgets who is signed in here.</summary>
    public async System.Threading.Tasks.Task SignOut()
    {
        await PushChanged();
        await Send("POST", "/auth/sign-out");

        Forget();
        Set(OnlineState.SignedOut);
    }

    /// <summary>
    /// Deletes the account, then forgets who is signed in here. Says what went wrong, in the
    /// player's words, or returns null when it went.
    /// </summary>
    public async System.Threading.Tasks.Task<string> DeleteAccount()
    {
        // The sign-in is cancelled before the account is deleted, so a sign-in waiting in the
        // browser cannot complete into an account that is gone.
        CancelSignIn(); // its page would still be waiting for an account there no longer is
        var reply = await Send("DELETE", "/me");
        if (!reply.Ok)
        {
            if (reply.Status == 401) Fail(reply);
            return Trouble(reply, GameText.Get("online.error.delete"));
        }

        Forget();
        Set(OnlineState.SignedOut);
        return null;
    }

    // ---- A different name ----

    /// <summary>Sends a new name to the server. If it was refused (400 or 403) the name goes back to the
    /// account's, and the reason is returned for the screen. Returns null otherwise.</summary>
    public async System.Threading.Tasks.Task<string> Rename(string name)
    {
        if (!HasServer || !SignedIn) return null;

        var reply = await Send("PATCH", "/me", new RenameRequest(name));
        if (reply.Ok)
        {
            if (OnlineJson.Read<AccountInfo>(reply.Body) is { } taken) Took((taken, null));
            return null;
        }

        if (reply.Status == 401) Fail(reply);
        // Only 400 and 403 count as a refusal of the name, so they restore the account's name.
        // Other failures, such as being offline, leave the card's new name in place, and a null
        // return shows no error.
        if (reply.Status is not (400 or 403)) return null;
        // The name is restored from the account read before the request, when there is one.
        if (Account is { } before) Profile.TakeServerName(before.Name);
        return Trouble(reply, GameText.Get("online.error.rename"));
    }

    // ---- The online modes ----

    /// <summary>What the team trials mode says about itself now.</summary>
    public Task<(TeamTrialsNow, string)> TeamTrials() =>
        Call<TeamTrialsNow>("GET", "/team-trials", null, GameText.Get("online.error.load-team-trials"));

    /// <summary>The trainers in the mode with their squads, to pick a rival's team from.</summary>
    public Task<(TeamRacer[], string)> TeamRacers() =>
        Call<TeamRacer[]>("GET", "/team-trials/racers", null, GameText.Get("online.error.load-racers"));

    /// <summary>Sends the team the trainer has chosen. The server answers with the mode as it is now.</summary>
    public Task<(TeamTrialsNow, string)> SetTeam(TeamRequest team) =>
        Call<TeamTrialsNow>("PUT", "/team-trials/team", team, GameText.Get("online.error.set-team"));

    /// <summary>One team trials race, to watch.</summary>
    public Task<(TeamRaceReplay, string)> TeamRace(long id) =>
        Call<TeamRaceReplay>("GET", Routes.TeamRace(id), null, GameText.Get("online.error.load-race"));

    /// <summary>This season's cup circuit and what this trainer has done in it.</summary>
    public Task<(CupNow, string)> Cup() =>
        Call<CupNow>("GET", "/cup", null, GameText.Get("online.error.load-cup"));

    /// <summary>The trainers this one can race as friends.</summary>
    public Task<(FriendRacer[] Value, string Problem)> FriendRacers() =>
        Call<FriendRacer[]>("GET", "/friends/racers", null, GameText.Get("online.error.load-racers"));

    /// <summary>This trainer's own friend codes, the ones they have given out.</summary>
    public Task<(FriendCodeInfo[] Value, string Problem)> MyFriendCodes() =>
        Call<FriendCodeInfo[]>("GET", "/friends/codes", null, GameText.Get("online.error.load-codes"));

    /// <summary>Gives out a friend code, after sending the trainer card so the code shows it.</summary>
    public async System.Threading.Tasks.Task<(FriendCodeInfo, string)> MakeFriendCode(FriendCodeRequest request)
    {
        await PushLooks();
        return await Call<FriendCodeInfo>("POST", "/friends/code", request, GameText.Get("online.error.make-code"));
    }

    /// <summary>Starts a friendly race, after sending the trainer card.</summary>
    public async System.Threading.Tasks.Task<(FriendRaceReply, string)> RaceFriend(FriendRaceRequest request)
    {
        await PushLooks();
        return await Call<FriendRaceReply>("POST", "/friends/race", request, GameText.Get("online.error.start-race"));
    }

    /// <summary>The friendly races this trainer has had.</summary>
    public Task<(FriendRaceInfo[] Value, string Problem)> FriendRaceList() =>
        Call<FriendRaceInfo[]>("GET", "/friends/races", null, GameText.Get("online.error.load-friend-races"));

    /// <summary>One friendly race, to watch.</summary>
    public Task<(FriendRaceReply, string)> FriendRaceToWatch(long id) =>
        Call<FriendRaceReply>("GET", Routes.FriendRaceById(id), null, GameText.Get("online.error.load-race"));

    /// <summary>Gives out a code for lending a partner of this species.</summary>
    public Task<(PartnerCodeInfo, string)> MakePartnerCode(string species) =>
        Call<PartnerCodeInfo>("POST", "/partners/code", new PartnerCodeRequest(species), GameText.Get("online.error.make-code"));

    /// <summary>Borrows a partner by its code.</summary>
    public Task<(PartnerLoanReply, string)> BorrowPartner(string code) =>
        Call<PartnerLoanReply>("POST", "/partners/borrow", new PartnerBorrowRequest(code), GameText.Get("online.error.borrow"));

    /// <summary>Gives out a code for lending a coach.</summary>
    public Task<(CoachCodeInfo, string)> MakeCoachCode(CoachCodeRequest request) =>
        Call<CoachCodeInfo>("POST", "/coaches/code", request, GameText.Get("online.error.make-code"));

    /// <summary>Borrows a coach by its code.</summary>
    public Task<(CoachLoanReply, string)> BorrowCoach(string code) =>
        Call<CoachLoanReply>("POST", "/coaches/borrow", new CoachBorrowRequest(code), GameText.Get("online.error.borrow"));

    /// <summary>What the live mode says about itself now.</summary>
    public Task<(LiveNow Value, string Problem)> LiveNow() =>
        Call<LiveNow>("GET", "/live/now", null, GameText.Get("online.error.load-live"));

    /// <summary>The live races there are to watch.</summary>
    public Task<(LiveRaceInfo[] Value, string Problem)> LiveRaceList() =>
        Call<LiveRaceInfo[]>("GET", "/live/races", null, GameText.Get("online.error.load-live"));

    /// <summary>One live race, to watch.</summary>
    public Task<(LiveReplay, string)> LiveRaceToWatch(long id) =>
        Call<LiveReplay>("GET", Routes.LiveRaceById(id), null, GameText.Get("online.error.load-race"));

    /// <summary>Sends the trainer card, if it has changed.</summary>
    public System.Threading.Tasks.Task SendLooks() => PushLooks();

    // ---- Problem reports ----

    public async System.Threading.Tasks.Task<ReportSent> SendReport(ReportRequest report)
    {
        var reply = await Send("POST", "/reports", report);
        if (reply.Ok && OnlineJson.Read<ReportReply>(reply.Body) is { } taken)
            return new(taken.Number);

        // The answers where the report is intact but cannot be taken right now: the server is
        // down or unreachable, not there yet, or busy. The copy is kept on this computer and
        // sent when the menu next opens.
        var waiting = reply.Status is >= 500 or 0 or 404 or 429;
        if (waiting)
        {
            ReportOutbox.Keep(report);
            return new(null, Waiting: true);
        }

        var cause = Message(reply);
        return new(null, Problem: cause is { Length: > 0 } ? cause : GameText.Get("online.report.refused"));
    }

    /// <summary>
    /// Sends any reports kept while they could not be, one at a time and in order. The first
    /// that cannot be taken yet stops the rest until next time.
    /// </summary>
    private async System.Threading.Tasks.Task SendWaitingReports()
    {
        // This flag stops two menu openings from sending the same waiting reports twice, since
        // each opening starts this without awaiting it.
        if (_sendingReports) return;
        _sendingReports = true;
        try
        {
            // ToList takes a snapshot first, because ReportOutbox.Sent changes the outbox while
            // the loop runs.
            foreach (var waiting in ReportOutbox.Waiting().ToList())
            {
                var reply = await Send("POST", "/reports", waiting);
                // These are the same statuses SendReport treats as "try later". Any other answer,
                // including a refusal, counts as done, so a bad report does not block the ones
                // behind it.
                if (reply.Status is >= 500 or 0 or 404 or 429) break; // not time yet; try again next time
                ReportOutbox.Sent(waiting);
            }
        }
        finally { _sendingReports = false; }
    }

    /// <summary>
    /// Sends one signed-in request and reads its reply: what came back, or why not.
    /// A 401 signs this copy out.
    /// </summary>
    private async System.Threading.Tasks.Task<(T, string)> Call<T>(string method, string path, object body, string said)
        where T : class
    {
        var reply = await Send(method, path, body);
        if (reply.Status == 401) Fail(reply);
        return reply.Ok && OnlineJson.Read<T>(reply.Body) is { } taken
            ? (taken, null)
            : (null, Trouble(reply, said));
    }

    /// <summary>Syncs now rather than waiting for the timer; the cloud's copies are only pulled at the menu.</summary>
    public System.Threading.Tasks.Task SyncNow() => Sync(pull: AtMenu);

    // ---- The seed for a new career ----

    /// <summary>
    /// The seed the server handed out for a new career, spent once; null when none is waiting,
    /// there is no server or nobody is signed in. A fresh one is fetched behind it.
    /// </summary>
    public static ulong? TakeSeed()
    {
        if (Instance is not { } cloud || !cloud.HasServer || !cloud.SignedIn || OnlineConfig.Seed is not { } seed)
            return null;

        // The seed is cleared before the next one is fetched, so a seed is never handed out twice.
        // The fetch is not awaited, so a quick second call gets null.
        OnlineConfig.Seed = null;
        cloud.FetchSeed();
        return seed;
    }

    // ---- The sync ----

    /// <summary>
    /// Pulls anything newer from the server and pushes anything newer here, for every save in
    /// <see cref="Files"/>, one at a time. <see cref="_gate"/> keeps it to one sync at a time.
    /// With <paramref name="accountWins"/>, a conflict takes the cloud's copy.
    /// </summary>
    private async System.Threading.Tasks.Task Sync(bool pull, bool accountWins = false)
    {
        if (!HasServer || !SignedIn) return;
        // Here the sync waits its turn rather than skipping, unlike the pushes, so a pull asked
        // for at the menu or after a sign-in always runs.
        await _gate.WaitAsync();
        try
        {
            Set(OnlineState.Working, GameText.Get("online.state.syncing"));
            var reply = await Send("GET", "/saves");
            if (!reply.Ok)
            {
                // Fail also covers a 401, which forgets the session, and status 0, which shows
                // Offline. Either way nothing is pushed or pulled on this run.
                Fail(reply);
                return;
            }

            var remote = OnlineJson.Read<CloudSaveInfo[]>(reply.Body) ?? System.Array.Empty<CloudSaveInfo>();
            foreach (var file in Files)
            {
                var info = remote.FirstOrDefault(s => s.Kind == file.Kind && s.Slot == file.Slot);
                // The pull is only kept when AtMenu is still true, so a sync started at the menu
                // stops pulling once the trainer has left. A false from SyncFile ends the loop
                // without calling Settled, so the state stays Offline or Problem.
                if (!await SyncFile(file, info, pull && AtMenu, accountWins)) return;
            }

            // A seed is fetched only when none is stored, so each career seed is spent once
            // through TakeSeed and never overwritten while it is still unused.
            if (OnlineConfig.Seed is null) await FetchSeed();

            Settled();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Syncs one save. Returns false only when the server could not be reached, so
    /// <see cref="Sync"/> stops rather than trying every save the same way.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SyncFile(CloudFile file, CloudSaveInfo info, bool pull, bool accountWins)
    {
        // Career is taken from the save list before any planning, so the screens see the cloud
        // career even when this save ends up held.
        if (info?.Career is { } career && file.Kind == "career") Career = career;

        // The collection is put together by the server.
        if (file.Kind == "collection" && pull && await PullServerCollection(file) is { } took)
        {
            _held.Remove(file.Key);
            if (info is { } same && same.Hash == CloudSaves.Hash(took))
            {
                OnlineConfig.SetSynced(file, same.Revision, same.Hash);
                return true;
            }
            return await Push(file, took, info?.Revision ?? 0, pull);
        }

        var local = Local(file);
        var move = CloudSync.Plan(local, info);
        // Away from the menu, both a newer cloud copy and a conflict are held rather than settled,
        // so nothing replaces a save the game may be using. The key goes into _held, and
        // PushChanged and PushLooks then skip it until a sync runs at the menu.
        if (move is SyncMove.Pull or SyncMove.Conflict && !pull)
        {
            // Away from the menu, a save the cloud out-ranks is held until the trainer is back.
            _held.Add(file.Key);
            return true;
        }

        _held.Remove(file.Key);
        switch (move)
        {
            case SyncMove.Nothing:
                // Nothing on either side (a new account) leaves nothing to record.
                if (info != null) OnlineConfig.SetSynced(file, info.Revision, info.Hash);
                return true;
            case SyncMove.Push:
                return await Push(file, local.Body, info?.Revision ?? 0, pull);
            case SyncMove.Pull:
            case SyncMove.Conflict:
                var one = await Send("GET", Routes.Save(file.Kind, file.Slot));
                if (!one.Ok)
                {
                    Fail(one);
                    // Status 0 returns false so Sync stops at once, since every other save would
                    // fail the same way. Any other failed status returns true so the next save
                    // still gets its turn.
                    return one.Status != 0; // no server: the rest would fail the same way
                }

                var save = OnlineJson.Read<CloudSave>(one.Body);
                // A conflict goes back to this computer's copy only when the account is not being
                // switched and Resolve picks the local side. That copy is then pushed over the
                // cloud's revision so the server takes it.
                if (move is SyncMove.Conflict && !accountWins
                    && CloudSync.Resolve(file.Kind, local.Body, save.Body, Turns) is SyncSide.Local)
                {
                    return await Push(file, local.Body, save.Revision, pull);
                }

                // This is checked again after the awaits above, because the trainer may have left
                // the menu while the request was in flight. If so, the save is held instead of
                // being written under a running game.
                if (!AtMenu)
                {
                    _held.Add(file.Key);
                    return true;
                }

                // A plain Pull overwrites the file with no backup, because nothing here was
                // changed since the last sync. Only a conflict keeps this computer's copy first.
                Take(file, save, backup: move is SyncMove.Conflict);
                return true;
            default:
                return true;
        }
    }

    /// <summary>Sends every save that changed here and is not held or refused.</summary>
    public async System.Threading.Tasks.Task PushChanged()
    {
        // Wait(0) does not queue behind a sync that is already running. It returns at once, and
        // the timer or the next focus loss sends the changes later.
        if (!HasServer || !SignedIn || !_gate.Wait(0)) return;
        try
        {
            var sent = false;
            foreach (var file in Files)
            {
                if (_held.Contains(file.Key)) continue;
                var local = Local(file);
                if (!local.Changed) continue;
                if (_refused.TryGetValue(file.Key, out var refused) && refused == local.Hash) continue;

                sent = true;
                if (!await Push(file, local.Body, local.BaseRevision, AtMenu)) return;
            }

            if (sent) Settled();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Sends the trainer card alone, if it changed here and is not held or refused.</summary>
    private async System.Threading.Tasks.Task PushLooks()
    {
        // This uses the same rule as PushChanged: when a sync holds the gate, the card is simply
        // not sent this time, and the caller goes ahead without it.
        if (!HasServer || !SignedIn || !_gate.Wait(0)) return;
        try
        {
            var file = Files.First(x => x.Kind == "profile");
            if (_held.Contains(file.Key)) return;

            var local = Local(file);
            if (!local.Changed || _refused.TryGetValue(file.Key, out var refused) && refused == local.Hash) return;

            await Push(file, local.Body, local.BaseRevision, AtMenu);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends one save. A newer copy in the cloud is settled at the menu and held elsewhere; a
    /// save refused outright (400/413) is not sent again until it changes. Returns false only
    /// when the server could not be reached.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Push(CloudFile file, string body, long baseRevision, bool pull, bool retried = false)
    {
        var reply = await Send("PUT", Routes.Save(file.Kind, file.Slot), new SavePut(baseRevision, body));
        if (reply.Ok)
        {
            var written = OnlineJson.Read<SaveWritten>(reply.Body);
            OnlineConfig.SetSynced(file, written.Revision, written.Hash);
            _refused.Remove(file.Key);
            if (written.Career != null) Career = written.Career;
            return true;
        }

        if (reply.Status == 409 && OnlineJson.Read<SaveConflict>(reply.Body)?.Current is { } current)
        {
            // On a 409 outside the menu, or after one retry has already been made, the save is
            // held and not settled. This means Push calls itself at most twice, and a server that
            // keeps answering 409 cannot make it loop.
            if (!pull || retried || !AtMenu)
            {
                _held.Add(file.Key);
                return true;
            }

            // The retry is based on the cloud's current revision, so a second 409 means someone
            // wrote again in between. In that case the retry guard above holds the save.
            if (CloudSync.Resolve(file.Kind, body, current.Body, Turns) is SyncSide.Local)
                return await Push(file, body, current.Revision, pull, retried: true);

            Take(file, current, backup: true);
            return true;
        }

        // A 400 or 413 marks the body as refused by keeping its hash. It is then skipped until the
        // save changes, and true is returned so the sync carries on. Any successful push clears
        // the mark.
        if (reply.Status is 400 or 413)
        {
            _refused[file.Key] = CloudSaves.Hash(body);
            GD.PushWarning("The game server refused the " + file.Label.ToLowerInvariant() + " save: " + English(reply));
            return true;
        }

        Fail(reply);
        // As in SyncFile, false means the server could not be reached, and the callers stop
        // sending the rest.
        return reply.Status != 0;
    }

    /// <summary>Puts the cloud's copy in place of this computer's, keeping this one first when asked.</summary>
    private void Take(CloudFile file, CloudSave save, bool backup)
    {
        // The backup comes before the write, so this computer's copy is kept before the cloud's
        // copy overwrites it.
        if (backup && Read(file.Path) is { } mine) Backup(file, mine);

        Write(file.Path, save.Body);
        OnlineConfig.SetSynced(file, save.Revision, save.Hash);
        GD.Print($"Cloud saves: took the cloud's {file.Label.ToLowerInvariant()} (revision {save.Revision}){(backup ? ", this computer's kept in user://cloud-backups" : "")}.");
        Pulled?.Invoke(file);
    }

    /// <summary>
    /// Takes the collection the server has put together, when the menu is showing and the
    /// server says it should replace this computer's. Returns what was written (null when nothing was).
    /// </summary>
    private async System.Threading.Tasks.Task<string> PullServerCollection(CloudFile file)
    {
        var reply = await Send("GET", "/collection");
        if (!reply.Ok || !AtMenu) return null;

        var mine = Read(file.Path);
        // The server's records are kept even when the collection itself is not taken.
        var served = OnlineJson.Read<CollectionReply>(reply.Body);
        if (served?.Records is { } records) SkinWardrobe.KeepRecords(records);

        // TakeServerCollection decides whether the server's copy should replace this computer's,
        // using the collection parsed and written again as the common form.
        if (served is null
            || !CloudSync.TakeServerCollection(mine, served, body => TorsaTec.Career.CareerCollection.FromJson(body)?.ToJson()))
            return null;

        // A backup is made only when there was a local file to replace.
        if (mine != null) Backup(file, mine);
        Write(file.Path, served.Body);
        GD.Print("Cloud saves: took the server's collection" + (mine != null ? ", this computer's kept in user://cloud-backups" : "") + ".");
        Pulled?.Invoke(file);
        return served.Body;
    }

    /// <summary>Asks the server for a seed to keep for the next new career.</summary>
    private async System.Threading.Tasks.Task FetchSeed()
    {
        var reply = await Send("POST", "/careers/seed");
        if (reply.Ok && OnlineJson.Read<SeedReply>(reply.Body) is { } seed)
            OnlineConfig.Seed = seed.Seed;
    }

    private static LocalSave Local(CloudFile file)
    {
        var (revision, hash) = OnlineConfig.Synced(file);
        return new LocalSave(file.Kind, file.Slot, Read(file.Path), revision, hash);
    }

    // ---- Who is signed in ----

    private void Adopt(SignedIn s)
    {
        // A new account starts with no seed, sync record, held or refused saves, so nothing from
        // the previous trainer carries over into its first sync.
        OnlineConfig.Token = s.Token;
        OnlineConfig.TrainerId = s.Account.TrainerId;
        OnlineConfig.Seed = null;
        OnlineConfig.ForgetSync();
        _held.Clear();
        _refused.Clear();
        Career = null;
        Account = s.Account;
    }

    private void Forget()
    {
        OnlineConfig.Token = null;
        OnlineConfig.TrainerId = null;
        OnlineConfig.Seed = null;
        OnlineConfig.ForgetSync();
        _held.Clear();
        _refused.Clear();
        Career = null;
        Account = null;
        // Unlike Adopt, this also clears LastSync, since a signed-out copy has nothing that was
        // synced.
        LastSync = null;
    }

    // ---- What the screens show ----

    private void Settled()
    {
        LastSync = DateTimeOffset.UtcNow;
        // Settled reports Held while any save is still waiting for the menu, so the screen does
        // not show a fully synced state that is not true.
        Set(_held.Count > 0 ? OnlineState.Held : OnlineState.Synced,
            _held.Count > 0 ? GameText.Get("online.state.held") : null);
    }

    private void Fail(Reply reply)
    {
        // Status 0 only marks the state Offline and keeps the session. _Process then retries a
        // pull from the menu every PushEvery seconds.
        if (reply.Status == 0)
        {
            Set(OnlineState.Offline);
            return;
        }

        if (reply.Status == 401)
        {
            // A 401 means the server no longer accepts this token, so the local session and sync
            // state are dropped.
            Forget();
            Set(OnlineState.Problem, GameText.Get("online.state.signed-out-by-server"));
            return;
        }

        Set(OnlineState.Problem, Message(reply));
    }

    /// <summary>What went wrong with a request, in the player's words.</summary>
    private string Trouble(Reply reply, string said)
    {
        // When the server could not be reached there is no body to read, so the fixed unreachable
        // text is used instead of a message with status 0 filled in.
        if (reply.Status == 0) return GameText.Get("online.error.unreachable");

        var message = Message(reply);
        return message is { Length: > 0 }
            ? message
            : GameTextMarkup.Fill(said, new KeywordArgs().Set("status", reply.Status.ToString(), Tone.Plain), null);
    }

    private void Set(OnlineState state, string detail = null)
    {
        State = state;
        Detail = detail ?? Describe();
        Changed?.Invoke();
    }

    private string Describe() => State switch
    {
        OnlineState.NoServer => GameText.Get("online.state.no-server"),
        OnlineState.SignedOut => GameText.Get("online.state.signed-out"),
        OnlineState.Working => GameText.Get("online.state.syncing"),
        OnlineState.Offline => GameText.Get("online.state.offline"),
        _ => LastSync is { } last
            ? GameText.Format("online.state.synced", new KeywordArgs().Set("ago", Ago(last), Tone.Plain))
            : GameText.Get("online.state.on"),
    };

    /// <summary>How long ago a moment was: now, in minutes, or as a local time of day.</summary>
    public static string Ago(DateTimeOffset t)
    {
        var seconds = (DateTimeOffset.UtcNow - t).TotalSeconds;
        if (seconds < 60) return GameText.Get("online.ago.now");
        if (seconds < 3600)
            return GameText.Format("online.ago.minutes", new KeywordArgs().Set("n", ((int)(seconds / 60)).ToString(), Tone.Plain));
        // After an hour the time of day is shown instead of a duration. For example, 5400 seconds
        // ago shows as a clock time such as 14:30, not "90 minutes".
        return t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>The server's error, in the player's words (empty when it gave none).</summary>
    private static string Message(Reply reply) =>
        OnlineJson.Read<ErrorReply>(reply.Body) is { } error ? ServerWords.Of(error) ?? "" : "";

    /// <summary>The server's error as it wrote it, for the log.</summary>
    private static string English(Reply reply) =>
        OnlineJson.Read<ErrorReply>(reply.Body)?.Error ?? "";

    // ---- Talking to the server ----

    /// <summary>
    /// Sends one request and waits for its answer. Status 0 means the server could not be reached.
    /// </summary>
    private async System.Threading.Tasks.Task<Reply> Send(string method, string path, object body = null, bool signedIn = true, string token = null)
    {
        if (!HasServer) return new Reply(0, "");

        // The request timeout reuses PushEvery, so one request gives up after 20 seconds, and a
        // hung server cannot hold the gate longer than that.
        var request = new HttpRequest { Timeout = PushEvery };
        AddChild(request);
        try
        {
            var headers = new List<string> { "Accept: application/json" };
            var data = "";
            if (body != null)
            {
                headers.Add("Content-Type: application/json");
                data = OnlineJson.Write(body);
            }

            // An explicit token is used ahead of the stored one. When signedIn is false, no
            // Authorization header is sent at all, even if someone is signed in.
            if (signedIn && (token ?? OnlineConfig.Token) is { } bearer)
                headers.Add("Authorization: Bearer " + bearer);

            var verb = method switch
            {
                "POST" => HttpClient.Method.Post,
                "PUT" => HttpClient.Method.Put,
                "PATCH" => HttpClient.Method.Patch,
                "DELETE" => HttpClient.Method.Delete,
                _ => HttpClient.Method.Get,
            };

            if (request.Request(ServerUrl + path, headers.ToArray(), verb, data) != Error.Ok)
                return new Reply(0, "");

            var result = await ToSignal(request, HttpRequest.SignalName.RequestCompleted);
            // Any transport failure, such as DNS, TLS or a timeout, is reported as status 0.
            // Callers read 0 as "server unreachable" and do not treat it as an HTTP answer.
            if (result[0].AsInt64() != (long)HttpRequest.Result.Success) return new Reply(0, "");

            return new Reply((int)result[1].AsInt64(), Encoding.UTF8.GetString(result[3].AsByteArray()));
        }
        finally
        {
            // Each call uses its own child HttpRequest, freed afterwards, so several requests can
            // run at once.
            request.QueueFree();
        }
    }

    // ---- Files ----

    private static string Read(string path) =>
        FileAccess.FileExists(path) ? FileAccess.GetFileAsString(path) : null;

    /// <summary>Writes through a temporary file, so a save is never left half written.</summary>
    private static void Write(string path, string text)
    {
        DirAccess.MakeDirRecursiveAbsolute(path.GetBaseDir());
        var temporary = path + ".tmp";
        using (var file = FileAccess.Open(temporary, FileAccess.ModeFlags.Write))
        {
            if (file is null)
            {
                GD.PushError($"Can't write {temporary}: {FileAccess.GetOpenError()}");
                return;
            }
            file.StoreString(text);
        }
        // The rename comes last, so a crash while writing leaves only the .tmp file and the old
        // save stays whole. When the open fails, the old save is left untouched.
        DirAccess.RenameAbsolute(temporary, path);
    }

    /// <summary>Keeps a copy of a save about to be replaced, and only the newest <see cref="BackupsKept"/> of each.</summary>
    private static void Backup(CloudFile file, string text)
    {
        DirAccess.MakeDirRecursiveAbsolute(BackupDir);
        // The stamp is a fixed-width date and time, so ordering the names ordinally puts the
        // newest first. Two backups of one key made in the same second share a name.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        Write($"{BackupDir}/{file.Key}-{stamp}.{file.Path.GetExtension()}", text);

        // Only files that start with this key and a dash are counted, so each save keeps its own
        // ten newest backups.
        foreach (var old in DirAccess.GetFilesAt(BackupDir)
                     .Where(n => n.StartsWith(file.Key + "-", StringComparison.Ordinal))
                     .OrderByDescending(n => n, StringComparer.Ordinal)
                     .Skip(BackupsKept))
            DirAccess.RemoveAbsolute(BackupDir + "/" + old);
    }

    /// <summary>How a problem report went: its ticket number, kept to send later, or refused and why.</summary>
    public sealed record ReportSent(long? Number, bool Waiting = false, string Problem = null);

    private readonly record struct Reply(int Status, string Body)
    {
        /// <summary>
        /// Only 2xx counts as success. 0, meaning unreachable, and every error status do not.
        /// </summary>
        public bool Ok => Status is >= 200 and < 300;
    }
}
