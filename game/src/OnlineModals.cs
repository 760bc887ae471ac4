/*
 * Two menu modals for an online account, each filling the modal's column in Fill and adding a
 * bottom button in AddButtons. RecoveryCodeModal only displays a code; its confirm button opens
 * AccountModal and hands over the note it was built with. PasswordSettingsModal subscribes to
 * OnlineService.Changed and rebuilds its whole body on every change, putting focus back on the
 * button in the same position. Its two server calls run asynchronously behind a shared busy flag.
 * A failure is stored as a problem text that each later redraw shows under the buttons.
 */
using System;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Online;

namespace TorsaTec.Game;

/// <summary>
/// Shows a password recovery code together with the account's login.
/// Confirming it goes back to the account screen, which shows the
/// given note.
/// </summary>
public partial class RecoveryCodeModal : OnlineModal
{
    private readonly MenuScreen _menu;

    private readonly string _code;
    private readonly string? _login;
    private readonly string? _note;
    private readonly bool _fresh;

    /// <summary>
    /// A null login hides the login line, fresh picks which help text is shown, and note is passed
    /// on unchanged to AccountModal when the code is confirmed.
    /// </summary>
    public RecoveryCodeModal(MenuScreen menu, string code,
        string? login, string? note = null, bool fresh = false)
    {
        _menu = menu;
        _code = code;
        _login = login;
        _note = note;
        _fresh = fresh;
    }

    protected override void Fill()
    {
        var caption = MenuStyle.Caps(GameText.Get("online.recovery.title"), 13, MenuStyle.AccentText);
        Column.AddChild(caption);

        var heading = MenuStyle.Title(GameText.Get("online.recovery.heading"), 30);
        Column.AddChild(heading);

        // The code is drawn large and centred so it stands apart from the captions around it.
        var code = MenuStyle.Number(_code, 44, MenuStyle.Ink);
        code.HorizontalAlignment = HorizontalAlignment.Center;
        Column.AddChild(code);

        if (_login is not null)
        {
            var who = MenuStyle.Caps(GameText.Format("online.recovery.login",
                new KeywordArgs().Set("login", _login)), 13);
            who.HorizontalAlignment = HorizontalAlignment.Center;
            Column.AddChild(who);
        }

        // The fresh flag only swaps the help text key; every other part of the layout is the same.
        var help = MenuStyle.Para(GameText.Get(_fresh ? "online.recovery.help-new" : "online.recovery.help"));
        Column.AddChild(help);
    }

    protected override void AddButtons()
    {
        Button(GameText.Get("online.recovery.saved"), true, () =>
        {
            MenuSound.Play("select");
            // GrabFocus is deferred so it runs after the button has been added, letting keyboard
            // or pad input land on it at once.
            _menu.OpenModal(new AccountModal(_menu, _note));
        }).CallDeferred(Control.MethodName.GrabFocus);
    }
}

/// <summary>
/// The sign-in settings of the signed-in account: change the password,
/// get a new recovery code, and, where the server has email turned on or
/// the account already has an address, add, change or remove the email.
/// </summary>
public partial class PasswordSettingsModal : OnlineModal
{
    private readonly MenuScreen _menu;

    /// <summary>
    /// Null until Fill runs, and Redraw does nothing while it is null.
    /// </summary>
    private VBoxContainer? _body;
    /// <summary>
    /// Once set, this text is drawn under the buttons on every redraw.
    /// </summary>
    private string? _problem;
    /// <summary>
    /// While a request is awaited, further requests and Open calls return without doing anything,
    /// so one click cannot start two requests.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The buttons of the current body in drawing order, so focus can be restored by index after a
    /// rebuild.
    /// </summary>
    private readonly System.Collections.Generic.List<MenuCard> _choices = new();

    public PasswordSettingsModal(MenuScreen menu) => _menu = menu;

    protected override void Fill()
    {
        _body = MenuStyle.VBox(14);
        Column.AddChild(_body);

        var online = OnlineService.Instance;
        if (online is not null)
        {
            // Redraw whenever the account changes; unhooked again on leaving the tree.
            online.Changed += Redraw;
            // Until the account arrives, Redraw shows "…" as the login; the Changed handler then
            // draws the real values.
            if (online.Account is null) online.LoadAccount();
        }

        Redraw();
    }

    public override void _ExitTree()
    {
        var online = OnlineService.Instance;
        if (online is not null) online.Changed -= Redraw;
    }

    private void Redraw()
    {
        if (_body is null || IsQueuedForDeletion()) return;
        // The focused button is about to be freed: focus the one in the
        // same place once the screen is rebuilt.
        var held = _choices.FindIndex(b => b.HasFocus());
        _choices.Clear();

        foreach (var child in _body.GetChildren())
        {
            // Removing the child straight away, rather than only queueing it for freeing, keeps
            // the old nodes out of the new layout for the rest of this frame.
            _body.RemoveChild(child);
            child.QueueFree();
        }

        var online = OnlineService.Instance;
        var account = online?.Account;

        _body.AddChild(MenuStyle.Caps(GameText.Get("online.password.settings-title"), 13, MenuStyle.AccentText));
        _body.AddChild(MenuStyle.Title(account?.Login ?? "…", 34));
        _body.AddChild(MenuStyle.Para(GameText.Get("online.password.settings-login")));

        var ways = MenuStyle.HBox(14);
        _body.AddChild(ways);
        _choices.Add(Button(GameText.Get("online.password.change"), false, () =>
            Open(new PasswordModal(_menu, PasswordModal.Step.Change)), ways));
        _choices.Add(Button(GameText.Get("online.password.new-recovery"), false, () =>
            _ = NewCode(), ways));

        // The email part is shown where the server has email turned on or
        // the account already has an address.
        if ((online?.EmailOn ?? false) || account?.Email != null)
        {
            _body.AddChild(MenuStyle.Para(account?.Email is { } email
                ? GameText.Format("online.password.settings-email", new KeywordArgs().Set("email", email))
                : GameText.Get("online.password.settings-no-email")));
            var ended = MenuStyle.HBox(14);
            _body.AddChild(ended);
            if (online?.EmailOn ?? false)
                _choices.Add(Button(GameText.Get(account?.Email is null ? "online.password.add-email" : "online.password.change-email"),
                    false, () => Open(new PasswordModal(_menu, PasswordModal.Step.AddEmail)), ended));
            if (account?.Email is not null)
                _choices.Add(Button(GameText.Get("online.password.remove-email"), false, () => _ = RemoveEmail(), ended));
        }

        if (_problem is not null)
            _body.AddChild(MenuStyle.Para(_problem, 15, Bad));

        // If the list got shorter, focus falls back to the last button: holding index 3 (remove
        // email) when the address is gone leaves 3 buttons, so Min(3, 2) focuses index 2.
        if (held >= 0)
            _choices[Math.Min(held, _choices.Count - 1)].CallDeferred(Control.MethodName.GrabFocus);
    }

    protected override void AddButtons()
    {
        Button(GameText.Get("online.done"), true, () =>
        {
            MenuSound.Play("back");
            _menu.OpenModal(new AccountModal(_menu, null));
        }).CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Open(Control modal)
    {
        // Blocked while a request is pending, so a modal cannot be opened over one that is about
        // to be replaced.
        if (_busy) return;
        MenuSound.Play("select");
        _menu.OpenModal(modal);
    }

    private async Task NewCode()
    {
        if (_busy || OnlineService.Instance is not { } online) return;
        _busy = true;
        MenuSound.Play("select");

        var (result, problem) = await online.NewRecoveryCode();

        // The modal may have been freed while awaiting; in that case it returns before touching
        // any field or node, and the busy flag is left as it was.
        if (!GodotObject.IsInstanceValid(this)) return;
        _busy = false;

        // On success the new code is shown next to the current login, and confirming it returns to
        // the account screen with the recovery note.
        if (result is not null)
            _menu.OpenModal(new RecoveryCodeModal(_menu, result.RecoveryCode, online.Account?.Login,
                GameText.Get("online.note.recovery-new")));
        else Note(problem);
    }

    private async Task RemoveEmail()
    {
        if (_busy || OnlineService.Instance is not { } online) return;
        _busy = true;
        MenuSound.Play("select");

        var problem = await online.RemoveEmail();

        if (!GodotObject.IsInstanceValid(this)) return;
        _busy = false;

        // A null problem means the address was removed, so the account screen opens with that
        // note.
        if (problem is null) _menu.OpenModal(new AccountModal(_menu, GameText.Get("online.note.email-removed")));
        else Note(problem);
    }

    /// <summary>Shows what went wrong (or that the server was unreachable) and redraws.</summary>
    private void Note(string? text)
    {
        // A null text means no reason came back, which is shown as the server being unreachable.
        _problem = text ?? GameText.Get("online.error.unreachable");
        Redraw();
    }
}
