using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Online;

namespace TorsaTec.Game;

/// <summary>The account modal: sign in, make an account, link a service, sign out and delete the account.</summary>
public partial class AccountModal : OnlineModal
{
    private readonly MenuScreen _menu;
    private VBoxContainer _body;
    private MenuCard _done;
    private string _note;
    private bool _noteBad;
    private readonly List<MenuCard> _choices = new();
    private bool _busy;

    /// True while asking whether to sign out.
    private bool _askingSignOut;

    private bool _askingDelete;

    /// The sign-in way named on screen, while asking about removing it.
    private string _askingUnlink;

    /// <param name="menu">The owning menu; other modals are opened from there.</param>
    /// <param name="note">An opening note about what was just done, if something was.</param>
    public AccountModal(MenuScreen menu, string note = null)
    {
        _menu = menu;
        _note = note;
    }

    /// <summary>Lays the content out and asks about the account.</summary>
    protected override void Fill()
    {
        _body = MenuStyle.VBox(14);
        Column.AddChild(_body);

        var online = OnlineService.Instance;
        if (online != null)
        {
            // Redraw whenever the online state changes.
            online.Changed += Redraw;
            // Handler goes on before loading, so a change raised by the load still redraws.
            online.LoadAccount();
        }

        // Drawn once now so the modal isn't empty while the account loads.
        Redraw();
    }

    /// <summary>The closing button.</summary>
    protected override void AddButtons()
    {
        _done = Button(GameText.Get("online.done"), false, Close);
        Focus(-1);
    }

    /// <summary>Stop listening - the modal can go while the online service stays.</summary>
    public override void _ExitTree()
    {
        // Without this the service, which lives on, would keep calling Redraw on a freed modal.
        var online = OnlineService.Instance;
        if (online != null)
            online.Changed -= Redraw;
    }

    /// <summary>Where the trainer stands: the trouble when there's no server, signed out, the sign-in ways that keep the
    /// account, or else the ways a guest could use.</summary>
    private static string Standing(OnlineService online)
    {
        // With no service, the detail is null and the no-server text is used.
        if (online == null || !online.HasServer)
            return online?.Detail ?? GameText.Get("online.state.no-server");
        if (!online.SignedIn)
            return GameText.Get("online.standing.signed-out");
        // Signed in with no account loaded yet: the service's detail text stands in until the
        // account arrives.
        if (online.Account == null)
            return online.Detail;

        var secured = Secured(online);
        if (secured != null)
            return GameText.Format("online.standing.secured", new KeywordArgs().Set("with", secured));

        // Services come first and "password" only when passwords are on; with neither, the plain
        // guest text is shown instead of an empty list.
        var ways = online.SignInServices.Concat(online.PasswordsOn ? new[] { "password" } : Array.Empty<string>()).ToArray();
        if (ways.Length == 0)
            return GameText.Get("online.standing.guest");

        return GameText.Format("online.standing.guest-services", new KeywordArgs().Set("services", GameText.List(ways.Select(OnlineService.ServiceName).ToArray(), true)));
    }

    /// <summary>The names of the sign-in ways linked to the account, passwords last, or null when there are none.</summary>
    private static string Secured(OnlineService online)
    {
        // Only ways named in the providers list or "password" are counted; a linked entry outside
        // them never shows here.
        var linked = Providers.All
            .Append("password")
            .Where(p => online.Account != null && online.Account.Linked.Contains(p));
        var missing = linked.Select(OnlineService.ServiceName).ToArray();

        return missing.Length == 0 ? null : GameText.List(missing, false);
    }

    /// <summary>Opens an asking and releases focus, since the row that held it goes on the redraw.</summary>
    private void Ask(Action asking)
    {
        asking();
        // An old outcome note would read as an answer to the new question, so it is cleared.
        _note = null;
        // The row holding focus is thrown away by the redraw, so focus is let go first rather than
        // left on a freed control.
        GetViewport().GuiReleaseFocus();
        Redraw();
    }

    /// <summary>True when no sign-in way other than the named one is linked to the account.</summary>
    private static bool OnlyWay(OnlineService online, string provider) =>
        !Providers.All
            .Append("password")
            .Any(p => p != provider && online.Account != null && online.Account.Linked.Contains(p));

    /// <summary>Opens the password modal at the given step.</summary>
    private void Password(PasswordModal.Step step)
    {
        MenuSound.Play("select");
        _menu.OpenModal(new PasswordModal(_menu, step));
    }

    /// <summary>Lays a row of buttons out.</summary>
    private void Row(params (string Text, bool Primary, Action Chosen)[] buttons)
    {
        var row = MenuStyle.HBox(14);
        _body.AddChild(row);
        foreach (var (text, primary, chosen) in buttons)
        {
            // The busy check runs when the button is chosen, not when it is made, so a row drawn
            // before a request started still refuses clicks while it runs.
            var button = Button(text, primary, () => { if (!_busy) chosen(); }, row);
            if (_busy)
                button.Modulate = new Color(1f, 1f, 1f, 0.5f);
            _choices.Add(button);
        }
    }

    /// <summary>A small, tight, dark button, so taking things away is never the loud choice.</summary>
    private void SmallButton(string text, Action chosen, Container row)
    {
        var button = new MenuCard { CustomMinimumSize = new Vector2(0, 40), SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter, Stripe = false, PadX = 14, PadY = 6, Cursor = false };
        button.AddChild(MenuStyle.Body(text, 15, MenuStyle.Light));
        button.Chosen += () => { if (!_busy) chosen(); };
        if (_busy)
            button.Modulate = new Color(1f, 1f, 1f, 0.5f);
        row.AddChild(button);
        _choices.Add(button);
    }

    /// <summary>Focuses a choice, the index clamped onto the list, or the closing button when there are none. Below zero
    /// leaves focus alone when it's already inside the modal.</summary>
    private void Focus(int index)
    {
        // A negative index keeps focus where it is when it already sits inside the modal, so a
        // redraw doesn't yank the cursor back to the first choice.
        if (index < 0 && GetViewport().GuiGetFocusOwner() is { } owner && IsAncestorOf(owner))
            return;

        if (_choices.Count > 0)
            _choices[Math.Clamp(index, 0, _choices.Count - 1)].CallDeferred(Control.MethodName.GrabFocus);
        else
            _done?.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>Leaves a note for the modal to show, null for "no note".</summary>
    private void Note(string text, bool bad = false)
    {
        _note = text;
        _noteBad = bad;
    }

    // ---- doing things -----------------------------------------------------------------------------------------------

    private async Task SignIn(string provider)
    {
        var online = OnlineService.Instance;
        if (online == null)
            return;

        MenuSound.Play("select");
        // Clears the previous outcome; unlike the other actions this one does not set busy, so the
        // rows stay live during the await.
        Note(null, false);
        // Taken before the await so a sign-in that lands on the same trainer reads as an added way
        // rather than a fresh sign-in.
        var before = online.SignedIn ? online.TrainerId : null;
        var name = OnlineService.ServiceName(provider);
        var (success, failure) = await online.SignInWith(provider);
        // The await can outlast the modal; if it was freed meanwhile, touching fields or redrawing
        // would act on a dead node, so stop here.
        if (!GodotObject.IsInstanceValid(this))
            return;

        // Three outcomes: a switch to another trainer names the new id, the same trainer as before
        // means a way was added, anything else is a plain sign-in.
        if (success != null)
            Note(success.Switched
                ? GameText.Format("online.note.switched", new KeywordArgs().Set("service", name).Set("name", success.Account.Name).Set("id", success.Account.TrainerId))
                : before == success.Account.TrainerId
                    ? GameText.Format("online.note.added", new KeywordArgs().Set("service", name).Set("name", success.Account.Name))
                    : GameText.Format("online.note.signed-in", new KeywordArgs().Set("service", name).Set("name", success.Account.Name)), false);
        else
            Note(failure, true);
        Redraw();
    }

    /// <summary>Signs in as a guest and notes how it went.</summary>
    private async Task PlayAsGuest()
    {
        var online = OnlineService.Instance;
        if (online == null)
            return;

        MenuSound.Play("select");
        // Set and drawn before the await so the rows dim and ignore clicks until the reply.
        _busy = true;
        Note(GameText.Get("online.signing-in"), false);
        Redraw();
        var failure = await online.PlayAsGuest();
        if (!GodotObject.IsInstanceValid(this))
            return;

        _busy = false;
        // A null failure means success, so the note is the guest text and not marked bad.
        Note(failure ?? GameText.Get("online.note.guest"), failure != null);
        Redraw();
    }

    /// <summary>Asks the server to delete the signed-in account.</summary>
    private async Task DeleteAccount()
    {
        var online = OnlineService.Instance;
        if (online == null)
            return;

        MenuSound.Play("select");
        _busy = true;
        Redraw();
        var failure = await online.DeleteAccount();
        if (!GodotObject.IsInstanceValid(this))
            return;

        _busy = false;
        // Cleared only after the reply, so a failure still leaves the question closed and the note
        // explains why.
        _askingDelete = false;
        Note(failure ?? GameText.Get("online.note.deleted"), failure != null);
        Redraw();
    }

    /// <summary>Takes a sign-in way off the account.</summary>
    private async Task Unlink(string provider)
    {
        var online = OnlineService.Instance;
        if (online == null)
            return;

        MenuSound.Play("select");
        _busy = true;
        Redraw();
        var failure = await online.Unlink(provider);
        if (!GodotObject.IsInstanceValid(this))
            return;

        _busy = false;
        // The question closes either way; a failure shows as a bad note.
        _askingUnlink = null;
        Note(failure ?? GameText.Format("online.note.unlinked", new KeywordArgs().Set("service", OnlineService.ServiceName(provider))), failure != null);
        Redraw();
    }

    /// <summary>Signs out.</summary>
    private async Task SignOut()
    {
        var online = OnlineService.Instance;
        if (online == null)
            return;

        MenuSound.Play("select");
        _busy = true;
        Redraw();
        await online.SignOut();
        if (!GodotObject.IsInstanceValid(this))
            return;

        _busy = false;
        _askingSignOut = false;
        // No failure is returned by signing out, so the note always reads as done.
        Note(GameText.Get("online.note.signed-out"));
        Redraw();
    }
}
