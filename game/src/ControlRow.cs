using System;
using Godot;
using Control = Godot.Control;

namespace TorsaTec.Game;

/// <summary>
/// One line of the controls section. The action's name on the left, its key and then its pad as
/// two readouts on the right; clicking a readout replaces that readout's input and the wait hands
/// control back after six seconds, so a mis-click isn't a habit. Escape backs out rather than
/// binding; a press that <see cref="Controls.Refusal"/> turns down is said where the help line
/// sits, and the refused press charges the wait so a held key can't outlast it.
/// </summary>
public partial class ControlRow : PanelContainer
{
	public readonly string Id;
	private readonly Controls.Control _c;

	/// <summary>Its text names it while it is selected.</summary>
	public event Action Focused;

	/// <summary>A refusal to say in the help line, or null to say the help.</summary>
	public event Action<string> Says;

	/// <summary>
	/// An action with a fixed key names that key in its help; a fixed key cannot be rebound.
	/// </summary>
	public string Help => _c.Fixed != Key.None
		? GameText.Format("controls.help-fixed", new KeywordArgs().Set("key", Controls.KeyName(_c.Fixed), Tone.Plain))
		: GameText.Get("controls.help");

	private SettingChip _key, _pad;
	private int _slot; // which readout the chords act on: 0 key, 1 pad
	private int _listening = -1; // which readout is open, or -1
	private double _wait; // how long it stays open
	private const double Listen = 6d;
	private bool _hot;

	public ControlRow(string id)
	{
		Id = id;
		_c = Controls.Get(id);
		FocusMode = FocusModeEnum.All;
		MouseFilter = MouseFilterEnum.Stop;
		CustomMinimumSize = new Vector2(0, 48);
	}

	public override void _Ready()
	{
		AddThemeStyleboxOverride("panel", new StyleBoxEmpty
			{ ContentMarginLeft = 16, ContentMarginRight = 14, ContentMarginTop = 5, ContentMarginBottom = 5 });
		var row = MenuStyle.HBox(6);
		AddChild(row);

		var name = MenuStyle.Text(Controls.Name(Id), MenuStyle.Label, 17, MenuStyle.Ink);
		name.CustomMinimumSize = new Vector2(174, 0);
		name.VerticalAlignment = VerticalAlignment.Center;
		name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		row.AddChild(name);

		// An action with a fixed key shows it as an outline chip; the others keep an empty
		// spacer of the same width so the readouts line up.
		Control fixedKey = new Control { CustomMinimumSize = new Vector2(84, 0), MouseFilter = MouseFilterEnum.Ignore };
		// The fixed chip takes the spacer's place at the same 84 width.
		if (_c.Fixed != Key.None)
			fixedKey = new SettingChip { Text = Controls.KeyName(_c.Fixed), Outline = true, Width = 84 };
		row.AddChild(fixedKey);

		_key = new SettingChip { Width = 118 };
		_pad = new SettingChip { Width = 128 };
		_key.Clicked += () => { GrabFocus(); Start(0); };
		_pad.Clicked += () => { GrabFocus(); Start(1); };
		row.AddChild(_key);
		row.AddChild(_pad);
		Refresh();

		FocusEntered += () =>
		{
			_hot = true;
			MenuSound.Play("move");
			Focused?.Invoke();
			Refresh();
			QueueRedraw();
		};
		// Losing focus cancels any open wait, so a readout never stays listening on an unfocused
		// row.
		FocusExited += () => { _hot = false; Stop(); QueueRedraw(); };

		// Focus follows the pointer only when it has truly moved, so a row scrolling under a still
		// pointer doesn't take focus from the keyboard.
		MouseEntered += () => { if (!HasFocus() && MenuInput.PointerMoved) GrabFocus(); };
		Controls.Changed += Refresh;
	}

	public override void _ExitTree() => Controls.Changed -= Refresh;

	private void Refresh()
	{
		// Refresh also runs from Controls.Changed, and before _Ready the chips are still null.
		if (!IsInsideTree()) return; // reset to defaults can fire before this row is built
		_key.SetText(_listening == 0 ? GameText.Get("controls.press-key") : Controls.KeyName(Controls.KeyOf(Id)));
		_pad.SetText(_listening == 1 ? GameText.Get("controls.press-button") : Controls.PadName(Controls.PadOf(Id)));
		_key.On = _hot && _slot == 0;
		_pad.On = _hot && _slot == 1;
	}

	private void Start(int slot)
	{
		_slot = slot;
		_listening = slot;
		_wait = Listen; // six seconds
		MenuSound.Play("select");
		Says?.Invoke(null);       // the help names what to press again, where any refusal was
		Refresh();
	}

	private void Stop()
	{
		if (_listening < 0) return;
		_listening = -1;
		// The pulse leaves alpha lowered, so both readouts are set back to opaque.
		_key.Modulate = _pad.Modulate = Colors.White;
		Refresh();
	}

	public override void _Process(double delta)
	{
		if (_listening < 0) return;
		_wait -= delta;
		// the readout open for change breathes, so the row shows it is taking a press rather than
		// simply hot
		(_listening == 0 ? _key : _pad).Modulate =
			new Color(1, 1, 1, 0.7f + 0.3f * Mathf.Cos((float)(_wait * 6)));
		if (_wait <= 0)
		{
			MenuSound.Play("back");
			Stop();
		}
	}

	public override void _GuiInput(InputEvent e)
	{
		// While a readout is open, presses go through _Input instead, so the arrows and accept
		// here must not move the slot or start a second wait.
		if (_listening >= 0) return; // the page has these while one is open

		if (e.IsActionPressed("ui_left", true))
		{
			AcceptEvent();
			if (_slot != 0) { _slot = 0; MenuSound.Play("tab"); Refresh(); }
		}
		else if (e.IsActionPressed("ui_right", true))
		{
			AcceptEvent();
			if (_slot != 1) { _slot = 1; MenuSound.Play("tab"); Refresh(); }
		}
		else if (e.IsActionPressed("ui_accept"))
		{
			AcceptEvent();
			Start(_slot);
		}
	}

	public override void _Input(InputEvent e)
	{
		if (_listening < 0) return; // open only while a press is being waited on
		switch (e)
		{
			case InputEventKey k:
				// Every key is consumed while listening, released and echoed ones too, so none
				// reaches the focused row and starts a new wait through ui_accept.
				GetViewport().SetInputAsHandled(); // off the row, which tabs on accept
				if (!k.Pressed || k.Echo) return;

				if (k.Keycode == Key.Escape) // escape backs out rather than binding
				{
					MenuSound.Play("back");
					Says?.Invoke(null);
					Stop(); return;
				}
				// On the pad readout keys are swallowed and ignored; only Escape gets through, to
				// back out.
				if (_listening != 0) return; // still waiting for that half's own press
				var key = k.Keycode;
				var why = Controls.Refusal(Id, key);
				if (why is not null)
				{
					MenuSound.Play("back");
					Says?.Invoke(why);
					// Resetting to the full six seconds means the player always gets a whole wait
					// after reading the refusal.
					_wait = Listen; // a refusal opens the wait again
					return;
				}
				Done(() => Controls.SetKey(Id, key));
				break;
			case InputEventJoypadButton b:
				GetViewport().SetInputAsHandled();
				// Releases are consumed too, so the release of the button that opened the readout
				// can't act on the page.
				if (!b.Pressed || _listening != 1) return; // the pad half only, and only once pressed
				var pad = b.ButtonIndex;
				var bar = Controls.Refusal(Id, pad);
				if (bar is not null)
				{
					MenuSound.Play("back");
					Says?.Invoke(bar);
					_wait = Listen;
					return;
				}
				Done(() => Controls.SetPad(Id, pad));
				break;
			// Stick motion is swallowed so a drifting stick can't move focus while a button is
			// awaited.
			case InputEventJoypadMotion: GetViewport().SetInputAsHandled(); break;
			// A click anywhere cancels; the click on a readout that opened it came before
			// listening began, so it does not land here.
			case InputEventMouseButton { Pressed: true }: GetViewport().SetInputAsHandled(); MenuSound.Play("back"); Stop(); break;
		}
	}

	private void Done(Action set)
	{
		// Stop comes before set so that when the change raises Controls.Changed, Refresh shows the
		// new binding and not the prompt.
		Stop();
		MenuSound.Play("tab");
		Says?.Invoke(null);
		set();
	}

	public override void _Draw()
	{
		var box = new StyleBoxFlat { BgColor = _hot ? MenuStyle.Fill : MenuStyle.Inset, AntiAliasing = true };
		box.SetCornerRadiusAll(10);
		if (_hot)
		{
			box.BorderColor = MenuStyle.Accent;
			box.SetBorderWidthAll(3);
			box.ShadowColor = new Color(MenuStyle.Accent, 0.40f);
			box.ShadowSize = 12;
		}
		DrawStyleBox(box, new Rect2(Vector2.Zero, Size));
	}
}
