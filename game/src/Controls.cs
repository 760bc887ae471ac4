/*
 * Keeps each menu and race command's keyboard and gamepad bindings, saves them in a user config
 * file and copies them into Godot's InputMap. Most public methods first call Load, which reads the
 * saved bindings once into Now and pushes each one to its input action through Apply. Refusal
 * returns a message explaining why a binding is not allowed, or null if it is allowed. SetKey and
 * SetPad swap the old binding onto any clashing control, then Save rewrites the file and raises
 * Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
namespace TorsaTec.Game;

public static class Controls {
	public enum Where { Menus, Race, Anywhere }

	/// <summary>
	/// Fixed is a key that stays bound alongside the rebindable Key, and Key.None means there is no
	/// fixed key; Key and Pad are the defaults that Reset restores.
	/// </summary>
	public sealed record Control(string Id, string Action, Where Where,
		Key Fixed, Key Key, JoyButton Pad) {
			/// <summary>
			/// True for menu and anywhere controls except tab-prev, tab-next and mute; only these
			/// are protected by Refusal(id, pad).
			/// </summary>
			public bool Needed => Where != Where.Race && Id is not ("tab-prev" or "tab-next" or "mute"); }

	public static readonly Control[] All = {
		new("back", "ui_cancel", Where.Menus, Key.Escape, Key.Escape, JoyButton.B),
		new("accept", "ui_accept", Where.Menus, Key.None, Key.Enter, JoyButton.A),
		new("tab-prev", "ui_page_up", Where.Menus, Key.None, Key.Q, JoyButton.LeftShoulder),
		new("tab-next", "ui_page_down", Where.Menus, Key.None, Key.E, JoyButton.RightShoulder),
		new("lead-back", "lead_back", Where.Race, Key.None, Key.A, JoyButton.Start),
		new("lead-up", "lead_up", Where.Race, Key.None, Key.W, JoyButton.DpadUp),
		new("lead-down", "lead_down", Where.Race, Key.None, Key.S, JoyButton.DpadDown),
		new("lead-go", "lead_go", Where.Race, Key.None, Key.D, JoyButton.A),
		new("quit", "quit_race", Where.Race, Key.None, Key.Q, JoyButton.B),
		new("zone", "neutral_zone", Where.Race, Key.None, Key.E, JoyButton.Y),
		new("mute", "mute", Where.Anywhere, Key.None, Key.M, JoyButton.Back),
		new("race-pause", "race_pause", Where.Race, Key.None, Key.Space, JoyButton.X),
		new("camera", "race_camera", Where.Race, Key.None, Key.C, JoyButton.RightShoulder),
		new("menu", "menu", Where.Menus, Key.None, Key.Menu, JoyButton.Start),
		new("up", "ui_up", Where.Menus, Key.None, Key.Up, JoyButton.DpadUp),
		new("down", "ui_down", Where.Menus, Key.None, Key.Down, JoyButton.DpadDown),
		new("left", "ui_left", Where.Menus, Key.None, Key.Left, JoyButton.DpadLeft),
		new("right", "ui_right", Where.Menus, Key.None, Key.Right, JoyButton.DpadRight),
	};

	/// <summary>
	/// Refusal(id, key) turns these keys down for every control, whatever its context.
	/// </summary>
	static readonly Key[] GameKeys = { Key.A, Key.D, Key.W, Key.S, Key.Q, Key.E, Key.M };
	const string Path = "user://settings.cfg";
	/// <summary>
	/// Holds the current binding for each control id; after Load it has an entry for every control,
	/// and only Put changes it.
	/// </summary>
	static readonly Dictionary<string, (Key Key, JoyButton Pad)> Now = new();
	static bool _loaded;

	public static event Action Changed;

	public static Control Get(string id) => All.First(c => c.Id == id);
	public static Key KeyOf(string id) { Load(); return Now[id].Key; }
	public static JoyButton PadOf(string id) { Load(); return Now[id].Pad; }

	public static void Load() {
		// The flag is set before reading, so the file is read once per run and later edits to it
		// are not picked up.
		if (_loaded) return;
		_loaded = true;
		var cf = new ConfigFile();
		var ok = cf.Load(Path) == Error.Ok;
		foreach (var c in All) {
			// If the file is missing or unreadable, every control gets its defaults; a readable
			// file that lacks one entry falls back to the default for that entry.
			var key = (Key)(ok ? (long)cf.GetValue("controls", c.Id + ".key", (long)c.Key) : (long)c.Key);
			var pad = (JoyButton)(ok ? (long)cf.GetValue("controls", c.Id + ".pad", (long)c.Pad) : (long)c.Pad);
			Now[c.Id] = (key, pad);
			Apply(c);
		}
	}

	public static bool Pressed(InputEvent e, string id) { Load(); return e.IsActionPressed(Get(id).Action); }
	public static bool Accept(InputEvent e) => Pressed(e, "accept");
	public static bool Back(InputEvent e) => Pressed(e, "back");

	public static string Refusal(string id, Key key) {
		Load();
		var c = Get(id);
		if (GameKeys.Contains(key))
			return GameText.Format("controls.game-key", new KeywordArgs().Set("key", KeyName(key), Tone.Plain));
		// A fixed key cannot be moved off its control, so it is refused when it belongs to this
		// control or to a control in a clashing context; for example, giving accept Escape is
		// refused because back keeps Escape fixed in menus.
		var away = All.FirstOrDefault(o => o.Fixed != Key.None && Same(o.Fixed, key) && (o == c || Clash(c, o)));
		return away != null ? Kept(KeyName(key), away) : null;
	}

	public static string Refusal(string id, JoyButton pad) {
		Load();
		var c = Get(id);
		var none = Now[id].Pad == (JoyButton)(-1);
		// This is refused only when this control has no pad button, because the swap in SetPad
		// would hand that missing button, -1, to the needed control.
		var taken = All.FirstOrDefault(o => o != c && Now[o.Id].Pad == pad && Clash(c, o) && o.Needed && none);
		return taken != null ? Kept(PadName(pad), taken) : null;
	}

	static string Kept(string what, Control c) =>
		GameText.Format("controls.kept", new KeywordArgs().Set("key", what, Tone.Plain).Set("control", Name(c.Id), Tone.Plain));

	public static void SetKey(string id, Key key) {
		Load();
		var c = Get(id);
		var was = Now[id].Key;
		// A clashing control that already uses the new key takes this control's old key; for
		// example, setting tab-prev to E moves tab-next from E to Q.
		foreach (var o in All)
			if (o != c && Same(Now[o.Id].Key, key) && Clash(c, o)) Put(o, was, Now[o.Id].Pad);
		Put(c, key, Now[id].Pad);
		Save();
	}

	public static void SetPad(string id, JoyButton pad) {
		Load();
		var c = Get(id);
		var was = Now[id].Pad;
		// The same swap applies to pad buttons, and the displaced control may receive -1.
		foreach (var o in All)
			if (o != c && Now[o.Id].Pad == pad && Clash(c, o))
				Put(o, Now[o.Id].Key, was);
		Put(c, Now[id].Key, pad);
		Save();
	}

	public static void Reset() {
		Load();
		foreach (var c in All) Put(c, c.Key, c.Pad);
		Save();
	}

	public static bool AsStarted {
		get {
			Load();
			// True when every control is back on its defaults, as after Reset.
			return All.All(c => Now[c.Id] == (c.Key, c.Pad));
		}
	}

	/// <summary>
	/// Menu and race controls never clash, so they may share keys; an Anywhere control clashes with
	/// all controls.
	/// </summary>
	static bool Clash(Control a, Control b) => a.Where == b.Where || a.Where == Where.Anywhere || b.Where == Where.Anywhere;
	/// <summary>
	/// Key.None never matches, so unbound controls take no key; Enter and keypad Enter count as the
	/// same key, matching the pair that Apply binds.
	/// </summary>
	static bool Same(Key a, Key b) => a != Key.None && (a == b || (IsEnter(a) && IsEnter(b)));
	static bool IsEnter(Key k) => k is Key.Enter or Key.KpEnter;

	static void Put(Control c, Key key, JoyButton pad) { Now[c.Id] = (key, pad); Apply(c); }

	static void Save() {
		var cf = new ConfigFile();
		// The existing file is loaded first so that its other sections survive; if the load fails,
		// writing starts from an empty file.
		cf.Load(Path);
		foreach (var c in All) {
			cf.SetValue("controls", c.Id + ".key", (long)Now[c.Id].Key);
			cf.SetValue("controls", c.Id + ".pad", (long)Now[c.Id].Pad);
		}
		cf.Save(Path);
		Changed?.Invoke();
	}

	static void Apply(Control c) {
		if (!InputMap.HasAction(c.Action)) InputMap.AddAction(c.Action);
		// The event list is copied before erasing; only key and pad-button events are removed from
		// the action.
		foreach (var e in new List<InputEvent>(InputMap.ActionGetEvents(c.Action)))
			if (e is InputEventKey or InputEventJoypadButton) InputMap.ActionEraseEvent(c.Action, e);
		var (key, pad) = Now[c.Id];
		// Binds the fixed key and the current key, skipping None and skipping the second copy when
		// both are equal.
		foreach (var k in new[] { c.Fixed, key }.Where(k => k != Key.None).Distinct()) {
			InputMap.ActionAddEvent(c.Action, new InputEventKey { Keycode = k, Device = -1 });
			if (k == Key.Enter)
				InputMap.ActionAddEvent(c.Action, new InputEventKey { Keycode = Key.KpEnter, Device = -1 });
		}
		// -1 marks a control that has no pad button.
		if (pad != (JoyButton)(-1))
			InputMap.ActionAddEvent(c.Action, new InputEventJoypadButton { ButtonIndex = pad, Device = -1 });
	}

	public static string Name(string id) => GameText.Get("controls." + id);

	public static string KeyName(Key k) => k switch {
		Key.None => "—",
		Key.Up => "↑",
		Key.Down => "↓",
		Key.Left => "←",
		Key.Right => "→",
		Key.Escape => GameText.Get("controls.key.esc"),
		Key.Enter or Key.KpEnter => GameText.Get("controls.key.enter"),
		Key.Space => GameText.Get("controls.key.space"),
		Key.Backspace => GameText.Get("controls.key.backspace"),
		Key.Tab => GameText.Get("controls.key.tab"),
		Key.Pageup => "PgUp",
		Key.Pagedown => "PgDn",
		_ => OS.GetKeycodeString(k),
	};

	/// <summary>
	/// Buttons without a short name are shown as their numeric index.
	/// </summary>
	public static string PadName(JoyButton b) => b switch {
		JoyButton.Invalid => "—",
		JoyButton.A => "A",
		JoyButton.B => "B",
		JoyButton.X => "X",
		JoyButton.Y => "Y",
		JoyButton.LeftShoulder => "LB",
		JoyButton.RightShoulder => "RB",
		JoyButton.LeftStick => "LS",
		JoyButton.RightStick => "RS",
		JoyButton.Start => "Start",
		JoyButton.Back => "Select",
		JoyButton.DpadUp => GameText.Get("controls.pad.dpad") + " ↑",
		JoyButton.DpadDown => GameText.Get("controls.pad.dpad") + " ↓",
		JoyButton.DpadLeft => GameText.Get("controls.pad.dpad") + " ←",
		JoyButton.DpadRight => GameText.Get("controls.pad.dpad") + " →",
		_ => GameText.Format("controls.pad.button", new KeywordArgs().Set("n", ((int)b).ToString(), Tone.Plain)),
	};

	public static string Hint(string id) {
		var k = KeyOf(id);
		// If the rebindable key is None, the fixed key is used; an empty string means there is no
		// key to show.
		if (k == Key.None) k = Get(id).Fixed;
		return k == Key.None ? "" : KeyName(k);
	}

	/// <summary>
	/// Without a key hint, the words are returned unchanged.
	/// </summary>
	public static string Tip(string words, string id) {
		var key = Hint(id);
		return key == "" ? words : GameText.Format("controls.tip", new KeywordArgs().Set("does", words, Tone.Plain).Set("key", key, Tone.Plain));
	}
}
