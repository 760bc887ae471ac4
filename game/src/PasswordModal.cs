/*
 * Walks a trainer through one password or email step at a time: signing in, making, changing or
 * resetting a password, and adding or confirming an email. Fill picks the heading, help text and
 * boxes from the Step, and AddButtons adds Cancel plus a confirm button. Submit hands the typed
 * text to OnlineService and, on success, replaces this modal with the next one (a recovery code,
 * the confirm page or the account page). On a problem, Failed unlocks the boxes and shows why. The
 * _busy flag and the _fields list, kept in the order the boxes were made, tie Enter, focus,
 * checking and locking together.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

using TorsaTec.Online;

namespace TorsaTec.Game;

public partial class PasswordModal : OnlineModal
{
    /* Making, signing in with, changing, and recovering a password - all
     the places you have to type one - and putting in an email to get
     codes with.  Each step replaces the modal rather than stacking on
     it, the way a form replaces itself with its result. */

    public enum Step { Make, SignIn, Forgot, ResetWithRecovery, ResetWithEmail, Change, AddEmail, ConfirmEmail }

    private readonly MenuScreen _menu;
    private readonly Step _step;
    /// <summary>
    /// Login carried into the reset steps from the Forgot page; the reset call sends it as "" when
    /// it is null.
    /// </summary>
    private readonly string? _login;
    /// <summary>
    /// Where the code went and when it runs out; the two code-entry steps use it for their help
    /// text.
    /// </summary>
    private readonly EmailSent? _sent;
    private LineEdit? _loginField, _passwordField, _codeField, _emailField;
    private Label? _note;
    /// <summary>
    /// Set while a request is in flight and cleared only by Failed, because a success replaces the
    /// modal instead of returning to it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only by OpenForStill, and read once in _Ready to fill the boxes.
    /// </summary>
    private bool _sample;

    /// <summary>
    /// Boxes in the order Field made them: Enter moves along this order, Filled checks it from the
    /// front, and Failed focuses the last one.
    /// </summary>
    private readonly List<LineEdit> _fields = [];

    public PasswordModal(MenuScreen menu, Step step, string login = null, EmailSent sent = null)
    {
        _menu = menu;
        _step = step;
        _login = login;
        _sent = sent;
    }

    protected override void Fill()
    {
        OnlineService online = OnlineService.Instance;
        bool signedIn = online != null && online.SignedIn;
        // Fifteen when nothing was sent, otherwise the minutes left, rounded and never below one.
        // A code due in 9.6 minutes shows 10, and one already past shows 1.
        int minutes = _sent == null ? 15 : Math.Max(1, (int)Math.Round((_sent.Expires - DateTimeOffset.UtcNow).TotalMinutes));
        (string title, string help) = _step switch
        {
            Step.Make => signedIn
                ? (GameText.Get("online.password.set-heading"),
                    GameText.Format("online.password.set-help", new KeywordArgs().Set("name", Profile.Show(online.Account?.Name ?? Profile.Name), Tone.Plain)))
                : (GameText.Get("online.password.make-heading"), GameText.Get("online.password.make-help")),
            Step.SignIn => (GameText.Get("online.password.signin-heading"), GameText.Get("online.password.signin-help")),
            Step.Forgot => (GameText.Get("online.password.forgot-heading"),
                GameText.Get(online is { EmailOn: true } ? "online.password.forgot-help" : "online.password.forgot-help-no-email")),
            Step.ResetWithRecovery => (GameText.Get("online.password.reset-heading"), GameText.Get("online.password.reset-help-recovery")),
            Step.ResetWithEmail => (GameText.Get("online.password.reset-heading"),
                GameText.Format("online.password.reset-help-email", minutes, new KeywordArgs().Set("to", _sent?.To ?? "", Tone.Plain))),
            Step.Change => (GameText.Get("online.password.change-heading"), GameText.Get("online.password.change-help")),
            Step.AddEmail => (GameText.Get("online.password.email-heading"), GameText.Get("online.password.email-help")),
            _ => (GameText.Get("online.password.confirm-heading"),
                GameText.Format("online.password.confirm-help", minutes, new KeywordArgs().Set("to", _sent?.To ?? "", Tone.Plain))),
        };
        // The help may carry a name, address or minute count that the switch above filled in.
        Column.AddChild(MenuStyle.Caps(GameText.Get("online.password.title"), 13, MenuStyle.AccentText));
        Column.AddChild(MenuStyle.Title(title, 30));
        Column.AddChild(MenuStyle.Para(help, 16));

        // The order of the Field calls sets the order of the boxes. In Make and SignIn, Enter in
        // the login box moves to the password, and Enter in the password submits.
        switch (_step)
        {
            case Step.Make:
            case Step.SignIn:
                _loginField = Field(GameText.Get("online.password.login"), GameText.Get("online.password.login-rules"), LineEdit.VirtualKeyboardTypeEnum.Default, 20);
                _passwordField = Field(GameText.Get("online.password.password"), GameText.Get("online.password.password-rules"), LineEdit.VirtualKeyboardTypeEnum.Password, 200);
                break;
            case Step.Forgot:
                _loginField = Field(GameText.Get("online.password.login"), "", LineEdit.VirtualKeyboardTypeEnum.Default, 20);
                break;
            case Step.ResetWithRecovery:
                _codeField = Field(GameText.Get("online.password.recovery-code"), "ABC-DEF-GHJ-KLM", LineEdit.VirtualKeyboardTypeEnum.Default, 19);
                _passwordField = Field(GameText.Get("online.password.new-password"), GameText.Get("online.password.password-rules"), LineEdit.VirtualKeyboardTypeEnum.Password, 200);
                break;
            case Step.ResetWithEmail:
                // The length of 7 fits six digits with the space the placeholder shows.
                _codeField = Field(GameText.Get("online.password.email-code"), "123 456", LineEdit.VirtualKeyboardTypeEnum.Number, 7);
                _passwordField = Field(GameText.Get("online.password.new-password"), GameText.Get("online.password.password-rules"), LineEdit.VirtualKeyboardTypeEnum.Password, 200);
                break;
            case Step.Change:
                _passwordField = Field(GameText.Get("online.password.new-password"), GameText.Get("online.password.password-rules"), LineEdit.VirtualKeyboardTypeEnum.Password, 200);
                break;
            case Step.AddEmail:
                _emailField = Field(GameText.Get("online.password.email"), "name@example.com", LineEdit.VirtualKeyboardTypeEnum.EmailAddress, 254);
                // Starts the box with the account's current email, if it has one, so it can be
                // corrected rather than retyped.
                if (online?.Account?.Email is { } email)
                    _emailField.Text = email;
                break;
            case Step.ConfirmEmail:
                _codeField = Field(GameText.Get("online.password.email-code"), "123 456", LineEdit.VirtualKeyboardTypeEnum.Number, 7);
                break;
        }

        // The Forgot page is opened without the login, so it is asked for again there.
        if (_step == Step.SignIn)
            SmallButton(GameText.Get("online.password.forgot"), () => Next(new PasswordModal(_menu, Step.Forgot)));
        if (_step == Step.Forgot)
        {
            var row = MenuStyle.HBox(14);
            Column.AddChild(row);
            // The email way out is offered only when the service has email turned on; the
            // recovery-code way is always there.
            if (online is { EmailOn: true })
                Button(GameText.Get("online.password.email-me"), false, () => EmailMe(), row);
            Button(GameText.Get("online.password.use-recovery"), true, UseRecovery, row);
        }

        // Kept hidden until Note has something to say, and made after the boxes so it sits below
        // them.
        _note = MenuStyle.Para("", 15, Bad);
        _note.Visible = false;
        Column.AddChild(_note);

        // Deferred so focus is taken after the current call finishes, once the modal is set up.
        if (_fields.Count > 0)
            _fields[0].CallDeferred(Control.MethodName.GrabFocus);
    }

    /* Skips past the typing.  For the stills, where the point is what the
     modal looks like at each stage, not that it accepts input. */

    public static void OpenForStill(MenuScreen menu, string spec)
    {
        // A trailing '+' asks for sample text in the boxes; the rest names the page.
        // "reset-email+" gives the email reset page with boxes filled, and an unknown name falls
        // back to Make.
        bool sample = spec.EndsWith('+');
        // Expires fifteen minutes out, so the code pages show about fifteen minutes left.
        EmailSent sent = new("s***@mail.example", DateTimeOffset.UtcNow.AddMinutes(15));
        Control modal = spec.TrimEnd('+') switch
        {
            "recovery" => new RecoveryCodeModal(menu, "K7M-Q2X-9HD-W4P", "sample_trainer", null, false),
            "settings" => new PasswordSettingsModal(menu),
            "signin" => new PasswordModal(menu, Step.SignIn),
            "forgot" => new PasswordModal(menu, Step.Forgot),
            "reset" => new PasswordModal(menu, Step.ResetWithRecovery, "sample_trainer"),
            "reset-email" => new PasswordModal(menu, Step.ResetWithEmail, "sample_trainer", sent),
            "change" => new PasswordModal(menu, Step.Change),
            "email" => new PasswordModal(menu, Step.AddEmail),
            "confirm" => new PasswordModal(menu, Step.ConfirmEmail, sent: new EmailSent("sample.trainer@mail.example", sent.Expires)),
            _ => new PasswordModal(menu, Step.Make),
        };
        // Only this class takes sample text; the recovery and settings modals ignore the '+'.
        if (sample && modal is PasswordModal p)
            p._sample = true;
        menu.OpenModal(modal);
    }

    public override void _Ready()
    {
        base._Ready();
        if (!_sample)
            return;
        // Each box is filled only if this step made it, so the null checks stand for "this step
        // has that box".
        if (_loginField != null)
            _loginField.Text = "sample_trainer";
        if (_passwordField != null)
            _passwordField.Text = "starmie-rain-42";
        if (_emailField != null)
            _emailField.Text = "sample.trainer@mail.example";
        if (_codeField != null)
            _codeField.Text = _step == Step.ResetWithRecovery ? "K7M-Q2X-9HD-W4P" : "482 913";
    }

    protected override void AddButtons()
    {
        // Cancel comes first on every step and always goes back to the account page.
        Button(GameText.Get("online.cancel"), false, Back);
        // Forgot has no Submit of its own.
        if (_step == Step.Forgot)
            return;   // its two ways out are in the column, not separate Backs
        // Make reads "set" or "make" depending on whether someone is signed in. Change and both
        // resets fall through to save.
        string confirm = _step switch
        {
            Step.Make => GameText.Get(OnlineService.Instance is { SignedIn: true } ? "online.password.set-button" : "online.password.make-button"),
            Step.SignIn => GameText.Get("online.password.signin-button"),
            Step.AddEmail => GameText.Get("online.password.send-button"),
            Step.ConfirmEmail => GameText.Get("online.password.confirm-button"),
            _ => GameText.Get("online.password.save-button"),
        };
        // The Task is dropped; any problem is reported through Failed rather than thrown here.
        Button(confirm, true, () => Submit());
    }

    /* One typing box: its word, its captions, and - for a password - a
     tap-to-see.  A secret box does not say so on the screen it is typed
     on, so showing it is the only way to check what was typed without
     retyping the whole thing to be sure. */

    private LineEdit Field(string label, string placeholder, LineEdit.VirtualKeyboardTypeEnum keyboard, int maxLength)
    {
        Column.AddChild(MenuStyle.Caps(label, 12));
        // Only a password keyboard hides its text, and only hidden boxes get the show toggle
        // below.
        bool secret = keyboard == LineEdit.VirtualKeyboardTypeEnum.Password;
        var field = new LineEdit
        {
            PlaceholderText = placeholder,
            MaxLength = maxLength,
            CustomMinimumSize = new Vector2(0, 56),
            CaretBlink = true,
            VirtualKeyboardType = keyboard,
            Secret = secret,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        field.AddThemeFontOverride("font", MenuStyle.Data);
        field.AddThemeFontSizeOverride("font_size", 24);
        field.AddThemeColorOverride("font_color", MenuStyle.Ink);
        field.AddThemeColorOverride("font_placeholder_color", MenuStyle.Muted);
        field.AddThemeColorOverride("caret_color", MenuStyle.Accent);
        StyleBoxFlat box = new() { BgColor = MenuStyle.Inset, BorderColor = MenuStyle.Muted, ContentMarginLeft = 14, ContentMarginRight = 14, AntiAliasing = true };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(10);
        // A copy, so the thicker focused border does not change the normal style it came from.
        StyleBoxFlat focused = (StyleBoxFlat)box.Duplicate();
        focused.BorderColor = MenuStyle.Accent;
        focused.SetBorderWidthAll(3);
        field.AddThemeStyleboxOverride("normal", box);
        field.AddThemeStyleboxOverride("focus", focused);
        field.GuiInput += e =>
        {
            // Goes on only for the cancel action or a fresh Escape press; held-down repeats and
            // releases are ignored.
            if (!e.IsActionPressed("ui_cancel")
                && (e is not InputEventKey key || !key.Pressed || key.Echo || key.Keycode != Key.Escape))
                return;
            // The box claims the event so it is not handled again, then Back runs deferred, once
            // the event is done.
            field.AcceptEvent();
            Callable.From(Back).CallDeferred();
        };
        // Each box remembers its own place. In Make, Enter in the login box (0) focuses the
        // password (1), while Enter in the password submits, since 2 is not below 2.
        int index = _fields.Count;
        field.TextSubmitted += _ =>
        {
            if (index + 1 < _fields.Count)
                _fields[index + 1].GrabFocus();
            else
                Submit();
        };
        _fields.Add(field);

        // Plain boxes go straight into the column; secret ones share a row with the show/hide
        // card.
        if (!secret)
        {
            Column.AddChild(field);
            return field;
        }

        var wrap = MenuStyle.HBox(10);
        Column.AddChild(wrap);
        wrap.AddChild(field);
        MenuCard show = new()
        {
            CustomMinimumSize = new Vector2(96, 56),
            Stripe = false,
            PadX = 12,
            PadY = 6,
            Cursor = false,
        };
        var word = MenuStyle.Body(GameText.Get("online.password.show"), 15, MenuStyle.Light);
        word.HorizontalAlignment = HorizontalAlignment.Center;
        show.AddChild(word);
        show.Chosen += () =>
        {
            // Flips between hidden and shown, and the card's word follows so it names what a tap
            // will do next.
            field.Secret = !field.Secret;
            word.Text = GameText.Get(field.Secret ? "online.password.show" : "online.password.hide");
        };
        wrap.AddChild(show);
        return field;
    }

    private void SmallButton(string text, Action chosen)
    {
        var card = new MenuCard { CustomMinimumSize = new Vector2(0, 40), SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter, Stripe = false, PadX = 14, PadY = 6, Cursor = false };
        card.AddChild(MenuStyle.Body(text, 15, MenuStyle.Light));
        // Ignores taps while a request is running.
        card.Chosen += () => { if (!_busy) chosen(); };
        Column.AddChild(card);
    }

    private void Back()
    {
        // Does nothing while busy, so a pending request cannot land on a page that is no longer
        // there.
        if (_busy) return;
        MenuSound.Play("back");
        // Returns to the account page, not the previous step.
        _menu.OpenModal(new AccountModal(_menu));
    }

    private void Next(Control modal)
    {
        MenuSound.Play("select");
        _menu.OpenModal(modal);
    }

    private void Done(string note)
    {
        // No sound here, unlike Next; the note goes to the account page that replaces this one.
        _menu.OpenModal(new AccountModal(_menu, note));
    }

    /// <summary>
    /// Trimmed text, or "" for a box this step never made. Passwords skip it and are read raw, so
    /// spaces at their ends are kept.
    /// </summary>
    private static string Text(LineEdit field) => field?.Text.Trim() ?? "";

    private bool Filled()
    {
        // Stops at the first box that is blank after trimming and focuses it, so an all-space
        // password counts as empty.
        foreach (LineEdit field in _fields)
            if (field.Text.Trim().Length == 0)
            {
                Note(GameText.Get("online.password.fill-in"), Bad);
                field.GrabFocus();
                return false;
            }

        return true;
    }

    private async Task Submit()
    {
        // No request without a service, while busy, or with a blank box.
        if (_busy || OnlineService.Instance is not { } online || !Filled())
            return;
        _busy = true;
        // All boxes are locked, so the text cannot change while the request runs.
        foreach (LineEdit field in _fields)
            field.Editable = false;
        Note(GameText.Get(_step == Step.AddEmail ? "online.password.sending" : "online.password.working"), MenuStyle.Light);
        MenuSound.Play("select");

        string? problem;
        switch (_step)
        {
            case Step.Make:
            {
                (PasswordMade made, problem) = await online.MakePassword(Text(_loginField), _passwordField.Text);
                // The modal may be freed while awaiting, so nothing is opened unless it still
                // exists.
                if (made != null && IsInstanceValid(this))
                {
                    // The note falls back to the typed login when the account has none. The last
                    // argument is false here and true after a reset.
                    _menu.OpenModal(new RecoveryCodeModal(_menu, made.RecoveryCode, made.Account.Login,
                        GameText.Format("online.note.password-made", new KeywordArgs().Set("login", made.Account.Login ?? Text(_loginField), Tone.Plain)),
                        false));
                    return;
                }
                break;
            }
            case Step.SignIn:
            {
                (SignInDone done, problem) = await online.SignInWithPassword(Text(_loginField), _passwordField.Text);
                if (done != null && IsInstanceValid(this))
                {
                    // Switched picks a note naming the account and trainer id; otherwise the note
                    // names the service used.
                    Done(done.Switched
                        ? GameText.Format("online.note.password-switched", new KeywordArgs().Set("name", done.Account.Name, Tone.Plain).Set("id", done.Account.TrainerId, Tone.Plain))
                        : GameText.Format("online.note.signed-in", new KeywordArgs().Set("service", OnlineService.ServiceName("password"), Tone.Plain).Set("name", done.Account.Name, Tone.Plain)));
                    return;
                }
                break;
            }
            case Step.ResetWithRecovery:
            case Step.ResetWithEmail:
            {
                bool byEmail = _step == Step.ResetWithEmail;
                (PasswordMade made, problem) = await online.ResetPassword(_login ?? "",
                    byEmail ? null : Text(_codeField), byEmail ? Text(_codeField) : null, _passwordField.Text);
                if (made != null && IsInstanceValid(this))
                {
                    _menu.OpenModal(new RecoveryCodeModal(_menu, made.RecoveryCode, made.Account.Login,
                        GameText.Format("online.note.password-reset", new KeywordArgs().Set("name", made.Account.Name, Tone.Plain)),
                        true));
                    return;
                }
                break;
            }
            case Step.Change:
                // Only the new password is sent; a null problem means it worked.
                problem = await online.ChangePassword(_passwordField.Text);
                if (problem == null && IsInstanceValid(this))
                {
                    Done(GameText.Get("online.note.password-changed"));
                    return;
                }
                break;
            case Step.AddEmail:
            {
                (EmailSent sent, problem) = await online.AddEmail(Text(_emailField));
                if (sent != null && IsInstanceValid(this))
                {
                    // The confirm page gets what was sent, so it can show the address and the time
                    // left.
                    _menu.OpenModal(new PasswordModal(_menu, Step.ConfirmEmail, sent: sent));
                    return;
                }
                break;
            }
            default:
                problem = await online.ConfirmEmail(Text(_codeField));
                if (problem == null && IsInstanceValid(this))
                {
                    // The address comes from the account first, then from where the code was sent.
                    Done(GameText.Format("online.note.email-added", new KeywordArgs().Set("email", online.Account?.Email ?? _sent?.To ?? "", Tone.Plain)));
                    return;
                }
                break;
        }
        // Reached when any step's call did not succeed. A null problem is shown by Failed as the
        // unreachable message.
        if (IsInstanceValid(this))
            Failed(problem);
    }

    /* Send a reset code to the trainer's email, then carry the window they
     get straight over to the confirm page - they have already told us who
     they are, so asking again would be asking them to do it twice. */

    private async Task EmailMe()
    {
        if (_busy || OnlineService.Instance is not { } online || !Filled())
            return;
        _busy = true;
        // Forgot has only the login box, so only it is locked.
        _loginField.Editable = false;
        Note(GameText.Get("online.password.sending"), MenuStyle.Light);
        MenuSound.Play("select");

        string login = Text(_loginField);
        (EmailSent sent, string problem) = await online.EmailResetCode(login);
        if (!IsInstanceValid(this))
            return;
        // The reset page gets both the login and the send details, so the login is not asked for
        // again.
        if (sent != null)
            _menu.OpenModal(new PasswordModal(_menu, Step.ResetWithEmail, login, sent));
        else
            Failed(problem);
    }

    private void UseRecovery()
    {
        // Makes no request; it only needs the login filled before moving on with it.
        if (_busy || !Filled())
            return;
        Next(new PasswordModal(_menu, Step.ResetWithRecovery, Text(_loginField)));
    }

    private void Failed(string problem)
    {
        // Unlocks everything Submit or EmailMe locked, so the trainer can try again.
        _busy = false;
        foreach (LineEdit field in _fields)
            field.Editable = true;
        Note(problem ?? GameText.Get("online.error.unreachable"), Bad);
        if (_fields.Count > 0)
        {
            // The last box is focused and selected, so typing replaces it; in Make and the resets,
            // that box is the password.
            _fields[^1].GrabFocus();
            _fields[^1].SelectAll();
        }
    }

    private void Note(string text, Color color)
    {
        _note.Text = text;
        // The same label shows progress in light text and problems in the Bad color, so the color
        // is set on each call.
        _note.AddThemeColorOverride("font_color", color);
        _note.Visible = true;
    }
}
