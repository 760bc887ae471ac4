/*
 * Signs in on this machine with a code typed into a text field. Pressing Enter in the field or the
 * accent button runs `Use`. `Use` is guarded by `_busy`, locks the field, shows a status note and
 * awaits `UseCode`. On success the modal frees itself; on an error it unlocks the field, shows the
 * message in red and selects the text for retyping. Escape in the field closes the modal.
 */
using System.Threading.Tasks;
using Godot;

namespace TorsaTec.Game
{
// The other end: type the code shown on another machine to sign in here.
public partial class UseCodeModal : OnlineModal
{
	LineEdit _field;
	Label _note;
	bool _busy;

	protected override void Fill()
	{
		Column.AddChild(MenuStyle.Caps(GameText.Get("online.use.title"), 13, MenuStyle.AccentText));
		Column.AddChild(MenuStyle.Title(GameText.Get("online.use.heading"), 30));
		Column.AddChild(MenuStyle.Para(GameText.Get("online.use.help")));

		_field = new LineEdit
			{
				PlaceholderText = "ABC-DEF-GHJ",
				MaxLength = 15,
				CustomMinimumSize = new Vector2(0, 64),
				CaretBlink = true,
				Alignment = HorizontalAlignment.Center,
				VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Default,
			};
		_field.AddThemeFontOverride("font", MenuStyle.Data);
		_field.AddThemeFontSizeOverride("font_size", 36);
		_field.AddThemeColorOverride("font_color", MenuStyle.Ink);
		_field.AddThemeColorOverride("font_placeholder_color", MenuStyle.Muted);
		_field.AddThemeColorOverride("caret_color", MenuStyle.Accent);
		var box = new StyleBoxFlat { BgColor = MenuStyle.Inset, BorderColor = MenuStyle.Accent, ContentMarginLeft = 14, ContentMarginRight = 14, AntiAliasing = true };
		box.SetBorderWidthAll(3);
		box.SetCornerRadiusAll(10);
		_field.AddThemeStyleboxOverride("normal", box);
		// An empty focus stylebox keeps the bordered normal box showing unchanged while the field
		// has focus.
		_field.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		_field.GuiInput += e =>
		{
			// Passes on every event except a ui_cancel action or a fresh, non-echo Escape press.
			// That event is consumed so the LineEdit and other handlers don't act on it, and Close
			// is deferred until dispatch finishes.
			if (!e.IsActionPressed("ui_cancel") && (e is not InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })) return;
			_field.AcceptEvent();
			Callable.From(Close).CallDeferred();
		};
		_field.TextSubmitted += _ => Use();
		Column.AddChild(_field);

		_note = MenuStyle.Para("", 15, Bad);
		_note.Visible = false;
		Column.AddChild(_note);

		// Focus goes straight to the field so the code can be typed at once.
		_field.CallDeferred(Control.MethodName.GrabFocus);
	}

	protected override void AddButtons()
	{
		Button(GameText.Get("online.cancel"), false, Close);
		Button(GameText.Get("online.use.button"), true, () => Use());
	}

	async Task Use()
	{
		if (_busy || OnlineService.Instance is not { } session) return;
		// Blank or whitespace-only input never reaches the service; it only refocuses the field,
		// while non-blank text is sent untrimmed.
		if (_field.Text.Trim().Length == 0) { _field.GrabFocus(); return; }
		_busy = true;
		_field.Editable = false;
		Note(GameText.Get("online.signing-in"), MenuStyle.Light);
		MenuSound.Play("select");
		var error = await session.UseCode(_field.Text);
		// The modal may have been freed while awaiting, so stop before touching its controls.
		if (!IsInstanceValid(this)) return;
		_busy = false;

		if (error == null)
		{
			// A null error means sign-in succeeded.
			QueueFree();
			return;
		}
		_field.Editable = true;
		Note(error, Bad);
		_field.GrabFocus();
		_field.SelectAll();
	}

	void Note(string text, Color color)
	{
		_note.Text = text;
		_note.AddThemeColorOverride("font_color", color);
		_note.Visible = true;
	}
}
}
