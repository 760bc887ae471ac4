using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// One Pokémon's small card in the inventory (design/screens/inventory.md).
/// A tap is reported to the caller, which decides what it does. The faces
/// inside are owned by Pokémon and handed in by the caller — see CampRowFace.
/// </summary>
public partial class CampRowSpot : Control
{
	public event System.Action Tapped;
	public event System.Action<bool> Hovered;

	/// <summary>This spot's resting place inside its strip. The lift and the
	/// kept-after-numbers rise move it off and back; this is what they move it
	/// from.</summary>
	public Vector2 Home;

	public Color Edge = Colors.Gray;
	public int NameSize = 15, SmallSize = 11, MetaSize = 13, Face = 30;
	public float K = 1f;
	private PanelContainer _box; private Label _name, _energy, _times; private CampPips _pips;
	private Control _bolt; private HBoxContainer _faces;
	private HBoxContainer _meta;
	private HBoxContainer _failLine;
	private PanelContainer _failChip;
	private PanelContainer _most;
	private KeywordLink _fail; private Control _badge;
	private bool _on = true, _picked, _hot, _cursor;
	private bool _rainbow, _shown = true;
	private float _lift, _rise = 1f, _t;
	private int _nameMax, _nameMin;
	private string _fullName = "", _failWords = "";

	public Control Faces => _faces;
	public Control Badge => _badge;

	/// <summary>The face just dealt into this spot — every later beat turns it
	/// over, restyles it, or reads its numbers there (openingBeat).</summary>
	public CampRowFace FirstFace => _faces.GetChildren().OfType<CampRowFace>().FirstOrDefault();
	/// <summary>The "Lv." label in the level pips (CampPips.cs), for the beats
	/// that carry a change of head across onto the spot.</summary>
	public Control LevelLabel => _pips;
	/// <summary>The chip's name, for the beats that step and click keywords.</summary>
	public KeywordLink FailLink => _fail;

	/// <summary>
	/// Setters skip equal values so unchanged state costs no restyle or redraw.
	/// </summary>
	public bool Picked { get => _picked; set { if (_picked == value) return; _picked = value; Restyle(); } }
	public bool Hot { get => _hot; set { if (_hot == value) return; _hot = value; Restyle(); } }
	public bool Cursor { get => _cursor; set { if (_cursor == value) return; _cursor = value; QueueRedraw(); } }
	/// <summary>Ruins/Glass Slippers/Shiny — design/screens/inventory.md
	/// "Glow". Glows the whole spot: this card is the only thing on screen
	/// without a card of its own to say which it is.</summary>
	public bool Rainbow
	{
		get => _rainbow;
		set { if (_rainbow == value) return; _rainbow = value; QueueRedraw(); }
	}

	/// <summary>Counts toward something — stars, today's energy, or nothing left
	/// (CampRowState.cs). A spot that doesn't is faded instead.</summary>
	public bool On => _on;

	/// <summary>Whether this spot is one the game owns (design/screens/inventory.md
	/// "Rebuilding the Roster") — as opposed to one it is only eating out of.
	/// Showing it doesn't rebuild anything: a shown spot rises into its strip and
	/// a hidden one falls out of it and is then made invisible.</summary>
	public bool Shown
	{
		get => _shown;
		set
		{
			if (_shown == value) return;
			_shown = value;
			// These are not children of the strip — the Grid lays out what is a
			// child — so they keep their rect while parked off to the side and
			// rising back is just restoring what they already are (Crest.Rise).
			Visible = true;
		}
	}

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Stop;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		TextureFilter = TextureFilterEnum.Linear;

		_box = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		_box.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(_box);

		var v = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		v.AddThemeConstantOverride("separation", Mathf.RoundToInt(3 * K)); _box.AddChild(v);
		// Allow up to two lines and a step smaller than design/screens ("Next").
		_name = CareerTheme.Text("", CareerTheme.Display, NameSize);
		_name.ClipText = true;
		_name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		// The floor is five steps below NameSize but never under 10 before theming; the ceiling is
		// kept at or above the floor so the shrink loop in FitName always has a valid range.
		_nameMin = CareerTheme.Size(System.Math.Max(10, NameSize - 5));
		_nameMax = System.Math.Max(UiTheme.Sized(NameSize), _nameMin);
		v.AddChild(_name);

		var tags = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		v.AddChild(tags);
		_pips = new CampPips
		{
			CustomMinimumSize = new Vector2(0, Mathf.Round(9 * K)),
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
			Dot = 7 * K, Gap = 3 * K,
		};
		_pips.MouseFilter = MouseFilterEnum.Pass;
		tags.AddChild(_pips);
		tags.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
		_times = CareerTheme.Text("", CareerTheme.Data, SmallSize, CareerTheme.Readable(new Color("8a5cf6")));
		_times.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		tags.AddChild(_times);

		// The faces tile out — FailRoom's three-face core assumed one face, so
		// the row now shrinks its core to the faces it is holding (wires/
		// camp-7.svg: a pair takes two lines before it talks paper).
		_faces = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill };
		_faces.AddThemeConstantOverride("separation", 3);
		v.AddChild(_faces);

		// The numbers. The fail chip leaves this row when it is crowded and is
		// laid out on a line of its own under it (PlaceFail) — room for a wide
		// chance and a rare age label side by side on a three-across face.
		var meta = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		_meta = meta;
		meta.AddThemeConstantOverride("separation", Mathf.RoundToInt(3 * K)); v.AddChild(meta);
		_bolt = new CampBolt
		{
			CustomMinimumSize = new Vector2(MetaSize * 0.75f, MetaSize * 0.9f),
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		};
		meta.AddChild(_bolt);
		_energy = CareerTheme.Text("", CareerTheme.Data, MetaSize, CareerTheme.Muted);
		_energy.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		meta.AddChild(_energy);
		meta.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });

		_failChip = new PanelContainer
		{
			MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter, Visible = false,
		};
		_failChip.AddThemeStyleboxOverride("panel", CareerTheme.Box(
			CareerTheme.FillFor(CareerTheme.Bad, null, 4.5f), null, Mathf.RoundToInt(6 * K), 0, false, 99));
		meta.AddChild(_failChip);
		_fail = new KeywordLink
		{
			Id = "fail-chance", Font = CareerTheme.Label, FontSize = CareerTheme.Size(SmallSize),
			Style = KeywordStyle.OnChip, Ink = Colors.White,
		};
		_failChip.AddChild(_fail);
		// A chip is a label, not a button — no focus ring for a keyboard that
		// isn't there (the shell strip's nav buttons make the same choice).
		_fail.Ready += () => _fail.FocusMode = FocusModeEnum.None;
		_failLine = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
		v.AddChild(_failLine);

		// Points are the win screen's number, not this row's — but when nothing
		// of people's follows what the player stakes, the spot still earned the
		// Stats for points (advance.svg): a small gold outer spot marks it, so it
		// is visible before the run and not only found at the final reckoning.
		_most = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false, ZIndex = 1 };
		var box = CareerTheme.Box(new Color("f2b600"), null, Mathf.RoundToInt(7 * K), 0, false, 99);
		box.ShadowColor = new Color(0.12f, 0.16f, 0.27f, 0.2f);
		box.ShadowOffset = new Vector2(0, 2 * K);
		box.ShadowSize = 1;
		_most.AddThemeStyleboxOverride("panel", box);
		_most.AddChild(CareerTheme.Text(GameText.Get("camp.row.points-most").ToUpperInvariant(),
			CareerTheme.Label, SmallSize - 1, new Color("1f2a44")));
		AddChild(_most);

		MouseEntered += () => Hovered?.Invoke(true);
		MouseExited += () => Hovered?.Invoke(false);
		Restyle();
	}

	/// <summary>
	/// An off spot never shows the top-scorer tag, whatever the caller asks.
	/// </summary>
	public void ShowMost(bool most) { if (_most != null) _most.Visible = most && _on; }

	public void Bind(string name, int level, int top, System.Collections.Generic.IReadOnlyList<Control> faces,
		string energy, Color energyInk, string fail, string notToday, string times, Control badge)
	{
		// A null energy string marks the spot as off: faded, unlifted, no bolt, and shown with the
		// notToday text.
		_on = energy != null;
		_fullName = name;
		FitName();
		_pips.Level = level;
		// Top is clamped to at least 1 so the pips always have a nonzero scale.
		_pips.Top = System.Math.Max(1, top);
		_pips.Fill = Edge;
		_pips.QueueRedraw();
		_times.Text = times ?? "";
		_times.Visible = times != null;
		// Old faces are detached before freeing so the new ones lay out at once, not after the
		// queued free runs.
		foreach (var old in _faces.GetChildren(false)) { _faces.RemoveChild(old); old.QueueFree(); }
		// Faces share the card's width: the gap between them is 3 at most and
		// shrinks, below zero if need be, when two or more need the room
		// (wires/camp-7.svg).
		float x = Size.X - 20 * K; int gap = 3;
		// With two or more faces the gap is whatever is left after each face's Face + 4 divided
		// among the gaps, capped at 3 and allowed below zero. Example: Face 30, K 1, width 120
		// gives x = 100; three faces take 102, so gap = floor(-2 / 2) = -1 and they overlap by a
		// pixel.
		if (faces.Count > 1) { float f = Face + 4; gap = (int)System.Math.Min(3, System.Math.Floor((x - f * faces.Count) / (faces.Count - 1))); }
		_faces.AddThemeConstantOverride("separation", gap);
		foreach (var f in faces) _faces.AddChild(f);
		_energy.Text = energy ?? notToday;
		_energy.AddThemeColorOverride("font_color", energy == null ? CareerTheme.Muted : energyInk);
		_bolt.Visible = energy != null;
		_failChip.Visible = fail != null;
		_failWords = fail ?? "";
		if (fail != null) SayFail(fail);
		// A replaced badge is freed; passing the same badge again keeps it alive.
		if (_badge != null && _badge != badge) _badge.QueueFree();
		_badge = badge;
		// A badge that already has a parent is left where it is; only a loose one is adopted.
		if (badge != null && badge.GetParent() == null) AddChild(badge);
		Restyle();
	}

	public void FitName()
	{
		if (_name == null) return;
		var box = _box.GetThemeStylebox("panel");
		float innerWidth = Size.X - box.GetMargin(Side.Left) - box.GetMargin(Side.Right);
		// Before the first layout the width is zero or less; the name is left as it is, so FitName
		// must run again once the card has its size.
		if (innerWidth <= 0) return;
		var font = _name.GetThemeFont("font");
		float Width(string t, int s) => font.GetStringSize(t, HorizontalAlignment.Left, -1, s).X;
		// One line first; a name that won't fit at the floor takes two
		// (LineBreaks.TwoLines), never three — that is what the leeway buys.
		int size = _nameMax;
		while (size > _nameMin && Width(_fullName, size) > innerWidth) size--;
		string text = _fullName;
		// No single-line size between the floor and the ceiling fit, so two-line splits are tried
		// from the largest size down and the first that fits wins.
		if (Width(_fullName, size) > innerWidth)
			for (int s = _nameMax; s >= _nameMin; s--)
				if (LineBreaks.TwoLines(_fullName, innerWidth, t => Width(t, s)) is { } two) { text = two; size = s; break; }
		// Only a one-line result is trimmed; a two-line split already fits at its chosen size.
		if (!text.Contains('\n') && Width(text, size) > innerWidth)
		{
			int i = text.Length - 1;
			while (i > 1 && (char.IsHighSurrogate(text[i - 1]) || Width(text[..i].TrimEnd() + "…", size) > innerWidth)) i--;
			text = text[..i].TrimEnd() + "…";
		}
		_name.Text = text;
		_name.AddThemeFontSizeOverride("font_size", size);
		// Measured against the measurer ("Next" rule 6), then carried the other way
		// for Camp's ReadyRows (NameHeight). Godot's own line spacing pads all round,
		// so two lines of it sit a little further apart than the -26% that
		// CareerTheme.Time was built on; -12% of the size made the second line a
		// dead stop from the date beneath it, with a few pixels of clearance rather
		// than a few below. Font descent does not change with size, so 12% is that
		// whole constant.
		if (text.Contains('\n')) _name.AddThemeConstantOverride("line_spacing", -Mathf.RoundToInt(size * 0.12f));
		else _name.RemoveThemeConstantOverride("line_spacing");
	}

	/// <summary>How many pixels this card's name block takes now, including any
	/// spacing Godot adds between its two lines — the block has to be made visible
	/// to be counted, so Camp's ReadyRows (CampScreen.cs) overdraws it afterwards
	/// when that is what made the sizes here. Background comment on camp.svg
	/// (Nidoran♂ ♂/♀); the card-height half of that same comment is Needed below,
	/// not this — a fixed NameHeight alone still compressed the spot that draws.</summary>
	public float NameHeight => _name?.GetMinimumSize().Y ?? 0;

	/// <summary>The height the name block is allowed to be, in pixels: set to 0 to
	/// count it, then to what one-line/two-line row balancing chose — one row's
	/// names qualify for richer faces, the same rule open rows already share. Once
	/// no name is bigger than the row's budget there is no richer rung left, so
	/// every row settles on 2 and 3.</summary>
	public float NameRoom { set { if (_name != null) _name.CustomMinimumSize = new Vector2(0, value); } }

	/// <summary>Pixels tall the box's own contents have to be (Godot's
	/// GetCombinedMinimumSize); Camp compares these figures across each strip
	/// when it sizes the rows.</summary>
	public float Needed => _box?.GetCombinedMinimumSize().Y ?? 0;

	private float Inner
	{
		get { var b = _box.GetThemeStylebox("panel"); return Size.X - b.GetMargin(Side.Left) - b.GetMargin(Side.Right); }
	}

	// The chip's full string stored so it can move between the two lines
	// without losing the word or the number — one place decides the words.
	private void SayFail(string words) { _fail.Words = words; _fail.Changed(); }

	/// <summary>Whether the chip no longer fits at a comfortable face size on
	/// this core's own line (wires/camp-7.svg): a three-across pair of LARGE
	/// faces against a wide chance with a rare age label. The row then gives
	/// the chip its own line under the strip.</summary>
	public bool FailCrowded
	{
		get
		{
			if (_failChip == null || !_failChip.Visible) return false;
			// Restores the full words first, since PlaceFail may have left the shortened form on
			// the chip and the width must be judged on the whole string.
			SayFail(_failWords);
			return _bolt.GetCombinedMinimumSize().X + _energy.GetCombinedMinimumSize().X
				+ _failChip.GetCombinedMinimumSize().X + 3 * _meta.GetThemeConstant("separation") > Inner;
		}
	}

	/// <summary>The height the chip's own line needs; 0 while it stays put —
	/// Camp reads it alongside NameHeight before it balances the rows.</summary>
	public float FailHeight { get { var c = _failChip; return c != null && c.Visible ? _failChip.GetCombinedMinimumSize().Y : 0; } }

	/// <summary>Moves the chip between the binding line and its own under-line
	/// (FailRoom above). Cheap and idempotent — Layout calls it before Needed
	/// and again before reconcile on the same settled geometry, so the second
	/// pass finds nothing to move.</summary>
	public void PlaceFail(bool under, float room)
	{
		if (_failChip == null) return;
		var host = under ? (Control)_failLine : _meta;
		if (_failChip.GetParent() != host)
		{
			// Reparenting needs the chip removed first; Godot refuses to add a node that still has
			// a parent.
			_failChip.GetParent().RemoveChild(_failChip);
			host.AddChild(_failChip);
		}
		_failLine.Visible = under;
		_failLine.CustomMinimumSize = new Vector2(0, under ? room : 0);
		// A hidden chip still moves host so the two lines stay in step, but there is nothing to
		// measure or shorten.
		if (!_failChip.Visible) return;
		SayFail(_failWords);
		if (under && _failChip.GetCombinedMinimumSize().X > Inner)
		{
			// Still too wide on its own line, and this chip is the one with rows
			// to lose: the qualifier is optional information, the chance is not.
			int f = _failWords.IndexOfAny("0123456789".ToCharArray());
			if (f > 0) SayFail(_failWords.Substring(f));
		}
	}

	/// <summary>Hover lift and the move-in rise (design/screens/camp.md
	/// "Fading in two halves"; should-be-on-the-screen-remix.md). The rainbow
	/// frame is drawn in _Draw along the same _t this advances.</summary>
	public override void _Process(double delta)
	{
		_t += (float)delta;
		// What is in this strip is in it — the settle is the one move a card
		// actually owns; the cursor lift is better tied to what is picked, not
		// to whatever answers it (should-be-on-the-screen-remix.md).
		float lift = !_on ? 0 : _picked ? 12 * K : (_hot || _cursor) ? 4 * K : 0;
		// Moves toward the target at 90*K px per second and snaps once within 0.05, so the value
		// settles exactly rather than creeping forever.
		_lift = Mathf.Abs(_lift - lift) > 0.05f ? Mathf.MoveToward(_lift, lift, (float)delta * 90 * K) : lift;
		// The same pair, the other way round: a card that is on the roster is in
		// its strip, and one that is off it is down over the hearth — so a card in
		// transit has a side to be moving towards at every instant
		// (should-be-on-the-screen-remix.md: "none in the air with nowhere to go").
		float rest = _shown ? 1f : 0f;
		// The rise runs 0..1 at 6 per second, about a sixth of a second end to end, and snaps
		// within 0.001 so the hide check below can hit exactly zero.
		_rise = Mathf.Abs(_rise - rest) > 0.001f ? Mathf.MoveToward(_rise, rest, (float)delta * 6) : rest;
		// Only once the fall has fully finished is the spot made invisible; the Shown setter turns
		// it back on so it can rise again.
		if (!_shown && _rise <= 0f) Visible = false;
		// the rise eases cubic out — decelerating arrival, not linear
		// (should-be-on-the-screen-remix.md "even the arrivals are linear")
		float lifted = 1 - (1 - _rise) * (1 - _rise) * (1 - _rise);
		// The fall distance is the card's height plus 40*K, so at _rise 0 it sits fully below its
		// Home.
		float fall = (1 - lifted) * (Size.Y + 40 * K);
		// the lift and the fall both ride whole pixels — an eased eighth rests
		// the card one blurred pixel under its neighbours while it is moving
		Position = Home - new Vector2(0, Mathf.Round(_lift - fall));
		// alpha only — a per-frame brightness tween above 0.5 wakes mobile's
		// backdrop cost the row settle left mean 2ms once paused and left it 14
		// (phone-stutter.md, by elimination); same swap the topbar made
		Modulate = new Color(1, 1, 1, Mathf.Clamp(_rise * 1.5f, 0f, 1f));
		// The badge hangs half above the top-left corner and is placed every frame, since its own
		// size can change.
		if (_badge != null) _badge.Position = new Vector2(-6 * K, -_badge.Size.Y / 2 - 2 * K);
		if (_most.Visible)
		{
			_most.Size = _most.GetCombinedMinimumSize();
			// The tag is sized to its contents each frame and sits over the top-right corner, 6*K
			// past the edge.
			_most.Position = new Vector2(Size.X - _most.Size.X + 6 * K, -_most.Size.Y / 2 - 4 * K);
		}
		// The glow and the rings animate along _t, so they are redrawn every
		// frame while any of them is showing.
		if (_rainbow || _picked || _cursor) QueueRedraw();
	}

	public override void _Draw()
	{
		var rect = new Rect2(Vector2.Zero, Size);
		// The keyword formation grown to what is in here: the card drags it
		// rather than the card creating it (Art/wires/idle.svg "replacing
		// the one"), so a live card always carries it.
		if (_rainbow && _on) CampRowLook.Rainbow(this, rect, _t, 4, 9);
		// The player's place in it — a square corner with a balanced bracket
		// (CampShop.PressFrame): a rounded marquee against the angular frame
		// read as one shape rather than a selection.
		if (_cursor && !_picked) CampRowLook.Ring(this, rect.Grow(_rainbow ? 7 : 0), new Color(CareerTheme.Ink, 0.85f), 2);
		// Keyboard marquee around the strip (RestSlotRing in effectPlay.test.ts).
		if (_cursor && _picked && _rainbow) CampRowLook.Ring(this, rect.Grow(7), CareerTheme.Accent, 2);
	}

	// A click is tap and press is easy to mistake for one; a button commits on
	// release, the way every other control in the game does
	// (should-be-on-the-screen-remix.md: the strip loses a card on press alone).
	public override void _GuiInput(InputEvent e)
	{
		// Only the left button's release counts as a tap; the press is consumed too so it does not
		// fall through to controls beneath.
		if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
		{
			AcceptEvent(); Tapped?.Invoke();
		}
		else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left }) AcceptEvent();
	}

	private void Restyle()
	{
		// Before _Ready has built the box, restyling is put off until _Ready calls it.
		if (_box == null) return;
		_box.AddThemeStyleboxOverride("panel", CampRowLook.Button(Edge, _on, _picked, K));
		_box.Modulate = new Color(1, 1, 1, _on ? 1f : 0.6f);
		_name.AddThemeColorOverride("font_color", _on ? CareerTheme.Ink : CareerTheme.Muted);
		// Going off hides the tag, and it stays hidden until ShowMost is called again.
		if (!_on && _most != null) _most.Visible = false;
		MouseDefaultCursorShape = _on ? CursorShape.PointingHand : CursorShape.Arrow;
		QueueRedraw();
	}
}
