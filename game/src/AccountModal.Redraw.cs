using System.Linq;
using Godot;

namespace TorsaTec.Game;

public partial class AccountModal
{
    /// <summary>Lays the body out again from where the account stands: the standing, the note, then the open
    /// question's answers or the ways to sign in, add a way, take one off, sign out or delete.</summary>
    private void Redraw()
    {
        // Skips a call before Fill has built the body or after the modal is queued for freeing.
        if (_body is null || IsQueuedForDeletion()) return;
        var held = _choices.FindIndex(b => b.HasFocus());
        _choices.Clear();
        foreach (var child in _body.GetChildren())
        {
            _body.RemoveChild(child);
            child.QueueFree();
        }

        var online = OnlineService.Instance;
        _body.AddChild(MenuStyle.Caps(GameText.Get("online.account.title"), 13, MenuStyle.AccentText));
        _body.AddChild(MenuStyle.Para(Standing(online)));
        if (_note != null)
            _body.AddChild(MenuStyle.Para(_note, 15, _noteBad ? Bad : null));

        if (online is { HasServer: true })
        {
            var cancel = (GameText.Get("online.cancel"), false, (System.Action)(() => Ask(() => _askingSignOut = _askingDelete = false)));
            if (_askingSignOut)
            {
                _body.AddChild(MenuStyle.Para(GameText.Get("online.account.ask-sign-out")));
                Row((GameText.Get("online.account.sign-out"), true, () => _ = SignOut()), cancel);
            }
            else if (_askingDelete)
            {
                _body.AddChild(MenuStyle.Para(GameText.Get("online.account.ask-delete")));
                Row((GameText.Get("online.account.delete"), true, () => _ = DeleteAccount()), cancel);
            }
            else if (_askingUnlink is { } way)
            {
                _body.AddChild(MenuStyle.Para(GameText.Format("online.account.ask-unlink", new KeywordArgs().Set("service", OnlineService.ServiceName(way)))));
                Row((GameText.Get("online.account.unlink"), true, () => _ = Unlink(way)), (GameText.Get("online.cancel"), false, () => Ask(() => _askingUnlink = null)));
            }
            else
            {
                // The ways not yet on the account: every service while signed out, else the unlinked ones.
                var linked = online.Account?.Linked ?? [];
                var ways = online.SignInServices.Where(p => !online.SignedIn || !linked.Contains(p))
                    .Select(p => (GameText.Format("online.account.with", new KeywordArgs().Set("service", OnlineService.ServiceName(p))), false, (System.Action)(() => _ = SignIn(p)))).ToList();
                if (online.PasswordsOn && !linked.Contains("password"))
                    ways.Add((GameText.Get(online.SignedIn ? "online.password.make-button" : "online.password.signin-button"), false,
                        () => Password(online.SignedIn ? PasswordModal.Step.Make : PasswordModal.Step.SignIn)));
                if (!online.SignedIn)
                    ways.Insert(0, (GameText.Get("online.account.guest"), true, () => _ = PlayAsGuest()));
                // A link code moves this account to another machine; typing one in signs in as the account behind it.
                if (online.SignedIn)
                    ways.Add((GameText.Get("online.account.link-code"), false, () => _menu.OpenModal(new LinkCodeModal())));
                else
                    ways.Add((GameText.Get("online.account.use-code"), false, () => _menu.OpenModal(new UseCodeModal())));
                if (ways.Count > 0) Row(ways.ToArray());
                if (online.SignedIn)
                {
                    var small = MenuStyle.HBox(10);
                    _body.AddChild(small);
                    if (linked.Contains("password"))
                        SmallButton(GameText.Get("online.account.password-settings"), () => _menu.OpenModal(new PasswordSettingsModal(_menu)), small);
                    // The last way onto the account is never offered for taking off.
                    foreach (var p in linked.Where(p => !OnlyWay(online, p)))
                        SmallButton(GameText.Format("online.account.unlink-way", new KeywordArgs().Set("service", OnlineService.ServiceName(p))), () => Ask(() => _askingUnlink = p), small);
                    SmallButton(GameText.Get("online.account.sign-out"), () => Ask(() => _askingSignOut = true), small);
                    SmallButton(GameText.Get("online.account.delete"), () => Ask(() => _askingDelete = true), small);
                }
            }
        }
        Focus(held);
    }
}
