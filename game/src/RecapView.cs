using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Sim;
using static TorsaTec.Game.RecapWords;

namespace TorsaTec.Game;

/// <summary>
/// <para>The race, looked at. Each moment of the recap is a card: a big number,
/// what happened, why, and what would have helped.</para>
/// <para>
/// The words come from <see cref="RecapWords"/>. Below the cards sit the
/// player's weakness and a tip, when there are any.
/// </para>
/// </summary>
public partial class RecapView : VBoxContainer
{
	/// <summary>Up: green, won. Always bright, on black.</summary>
	public static readonly Color Gain = CareerTheme.FillFor(new("1f9a5a"), Colors.White, 4.55f);

	/// <summary>Down: red, lost. Always bright, on black.</summary>
	public static readonly Color Loss = CareerTheme.FillFor(new("d33a44"), Colors.White, 4.55f);

	/// <summary>
	/// Turns the recap's tip into words. When it is missing or gives nothing,
	/// the tip is worked out from the pack instead.
	/// </summary>
	public System.Func<RecapNote, string>? TipLine;

	/// <summary>Handed to the recap words for the why, helps and tip lines.</summary>
	public System.Func<string, bool>? Changes;

	/// <summary>The picked moment, for following it in the ring.</summary>
	public event System.Action<RecapMoment>? Watch;
	/// <summary>The worked-out recap, once it is done.</summary>
	public Recap? Recap { get; private set; }
	/// <summary>The moment cards, in order.</summary>
	public IReadOnlyList<Control> Cards => _cards;
	public bool Tips = true;
	public bool ShowHeading = true;
	public bool ShowNotes = true;
	public int Columns = 2;

	readonly List<Control> _cards = [];

	/// <summary>Which entry this is the recap of.</summary>
	int _entry = -1;
	ContentPack? _pack;
	RaceResult? _result;

	/// <summary>The worked-out recap, still being worked out.</summary>
	Task<Recap>? _task;
	Label? _working;
	double _workingFor;

	/// <summary>
	/// The last recap, so that building this view anew for the same race does
	/// not work it out again. Keyed on the race and the entry.
	/// </summary>
	static (RaceResult Race, int Entry, Task<Recap> Recap)? _last;

	/// <summary>Whether a view is waiting on the recap, which earns it the longer budget per tick.</summary>
	static bool _awaited;

	public RecapView()
	{
		AddThemeConstantOverride("separation", 8);
		MouseFilter = MouseFilterEnum.Ignore;
	}

	/// <summary>
	/// The recap, worked out in ticks in the background. A recap already worked
	/// out, or being worked out, for the same race and entry is handed back.
	/// </summary>
	public static Task<Recap> Work(Node owner, ContentPack pack, RaceResult result, int entry)
	{
		// Reuse only when it is the very same race object and entry; the reference cast skips any
		// equality the type may define. A canceled task is worked out again, but a faulted one is
		// handed back as it is.
		if (_last is { } last && (object)last.Race == result && last.Entry == entry && !last.Recap.IsCanceled)
			return last.Recap;

		// Reset here, so a fresh recap starts on the short budget of 8 until a view calls Run and
		// finds it not yet done.
		_awaited = false;
		var task = Background.RunInTicks(owner,
			RaceRecap.ForInTicks(pack, result, entry, maxReplays: 12),
			// Awaited earns the longer budget. Handed across, already done, gets the short one.
			() => _awaited ? 20 : 8);
		// Only one recap is kept, so a different race or entry replaces it, and asking again for
		// the old one works it out anew.
		_last = (result, entry, task);
		return task;
	}

	/// <summary>
	/// The recap, for the race that was just run: shown at once if it is
	/// already worked out, otherwise once <see cref="_Process"/> sees it done.
	/// </summary>
	public void Run(ContentPack pack, RaceResult result, int entry)
	{
		_pack = pack;
		_result = result;
		_entry = entry;
		// Cleared before the task is asked for, so Recap never shows an earlier race while this
		// one is being worked out.
		Recap = null;
		_task = Work(this, pack, result, entry);
		Clear();

		// A task handed back already done is shown in this same call, with no placeholder and no
		// waiting for a tick.
		if (_task.IsCompletedSuccessfully)
		{
			// Already worked out: show it at once rather than the placeholder.
			Show(pack, result, _task.Result);
			return;
		}

		// Not done yet: say so until it is.
		_awaited = true;
		_working = UiTheme.Text(GameText.Get("recap.working"), UiTheme.LabelSemi, 17, UiTheme.Muted);
		_workingFor = 0;
		if (ShowHeading) AddChild(Heading());
		AddChild(_working);
	}

	public void Show(ContentPack pack, RaceResult result, Recap recap)
	{
		_pack = pack;
		_result = result;
		_entry = recap.Entry;
		Recap = recap;
		// Dropping the task stops _Process from calling Show a second time for a recap that is
		// already on screen.
		_task = null;
		Clear();
		KeywordLook.Use(UiTheme.Skin);

		if (ShowHeading) AddChild(Heading());

		if (recap.Top.Count == 0)
		{
			AddChild(UiTheme.Text(GameText.Get("recap.none"), UiTheme.LabelSemi, 17, UiTheme.Muted));
		}
		else
		{
			// A grid, not an HBox, so many cards wrap to a second row rather than outgrow the window.
			var row = new GridContainer
			{
				Columns = Math.Max(1, Columns),
				MouseFilter = MouseFilterEnum.Ignore,
			};
			row.AddThemeConstantOverride("h_separation", 8);
			row.AddThemeConstantOverride("v_separation", 8);
			AddChild(row);
			for (var i = 0; i < recap.Top.Count; i++)
			{
				var card = MomentCard(pack, result, recap.Top[i]);
				row.AddChild(card);
				_cards.Add(card);

				// Each card fades in a little after the one before.
				card.Modulate = new Color(1, 1, 1, 0);
				card.CreateTween().TweenProperty(card, "modulate:a", 1.0, 0.2).SetDelay(0.08 * i);
			}
		}

		if (ShowNotes)
		{
			var weakness = Weakness(result, recap);
			// Tips off gives no tip at all. Otherwise the recap's own tip is used when TipLine
			// turns it into text, and a null from TipLine, or no TipLine, falls back to the tip
			// worked out from the pack.
			var tip = !Tips ? null
				: recap.Tip is not null && TipLine?.Invoke(recap.Tip) is { } t
					? (t, new KeywordArgs())
					: Tip(pack, recap, Changes);

			if (weakness is not null || tip is not null)
			{
				var notes = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
				notes.AddThemeConstantOverride("separation", 8);
				AddChild(notes);

				if (weakness is var (weak, weakArgs))
					notes.AddChild(Note(GameText.Get("recap.weakness"), UiTheme.Bad, weak, weakArgs));

				if (tip is var (adv, advArgs))
					notes.AddChild(Note(GameText.Get("recap.tip"), UiTheme.Gold, adv, advArgs));
			}
		}

		// The closing note is added only under moment cards, since it would mean nothing after the
		// empty message.
		if (recap.Top.Count > 0)
			AddChild(KeywordLine.Of(GameText.Get("recap.note"), UiTheme.LabelSemi, 14, UiTheme.Muted));
	}

	/// <summary>Empties the view: every child is removed and freed.</summary>
	void Clear()
	{
		// _working is nulled along with the children, so _Process stops writing to a label that is
		// being freed.
		_cards.Clear();
		_working = null;
		foreach (var child in GetChildren())
		{
			// Removed at once and freed later; until the next frame the old children would still
			// take up room in the box.
			RemoveChild(child);
			child.QueueFree();
		}
	}

	public override void _Process(double delta)
	{
		if (_working is not null)
		{
			// Animated dots after the words.
			_workingFor += delta;
			// Any dots or ellipsis in the text are cut off, then one to three dots follow,
			// changing three times a second: at 0.5s, (int)1.5 % 3 = 1, giving two dots.
			_working.Text = GameText.Get("recap.working").TrimEnd('.', '…')
				+ new string('.', 1 + (int)(_workingFor * 3) % 3);
		}

		// Once the recap is worked out, show it.
		var task = _task;
		// Waits for a finished task. Without a pack and result, or after Show has set the task to
		// null, there is nothing to do.
		if (task is not { IsCompleted: true } || _pack is null || _result is null) return;
		// Nulled before Show or Clear run, so a finished task is dealt with exactly once.
		_task = null;
		if (task.IsCompletedSuccessfully)
		{
			Show(_pack, _result, task.Result);
		}
		else
		{
			GD.PushWarning("Race recap failed: " + task.Exception?.GetBaseException().Message);
			// On a failure or cancel the placeholder is removed and the view stays empty, with the
			// warning only in the log.
			Clear();
		}
	}

	/// <summary>The recap's title, in capitals.</summary>
	static Label Heading() =>
		UiTheme.Text(GameText.Get("recap.title").ToUpperInvariant(), UiTheme.Label, 16, UiTheme.FrameLight);

	/// <summary>One moment of the race, made into a card you read and can press to watch it.</summary>
	MomentCard MomentCard(ContentPack pack, RaceResult result, RecapMoment m)
	{
		var card = new MomentCard
		{
			Moment = m,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			CustomMinimumSize = new Vector2(260, 0),
			TooltipText = GameText.Get("recap.watch"),
		};
		// The moment is captured in the closure, so every card raises Watch with its own moment.
		card.Pressed += () => Watch?.Invoke(m);

		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 10);
		card.AddChild(row);

		var badge = new PanelContainer
		{
			CustomMinimumSize = new Vector2(46, 40),
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		// Only a positive Delta is shown as a gain; zero counts as a loss and gets the red badge.
		badge.AddThemeStyleboxOverride("panel",
			UiTheme.Box(m.Delta > 0 ? Gain : Loss, (m.Delta > 0 ? Gain : Loss).Lightened(0.3f),
				UiTheme.FrameDark, 4, 2));
		var number = UiTheme.Text(RecapWords.Delta(m.Delta), UiTheme.Display, 24, Colors.White);
		number.HorizontalAlignment = HorizontalAlignment.Center;
		number.VerticalAlignment = VerticalAlignment.Center;
		badge.AddChild(number);

		// The number first, the words beside it.
		row.AddChild(badge);
		var words = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
		words.AddThemeConstantOverride("separation", 3);
		row.AddChild(words);

		var (what, whatArgs) = What(result, m);
		words.AddChild(KeywordLine.Of(what, UiTheme.Label, 17, UiTheme.Ink, whatArgs));

		var (why, whyArgs) = Why(result, m, _entry, Changes);
		words.AddChild(Line(GameText.Get("recap.why"), why, whyArgs));

		if (Helps(pack, m, Changes) is var (helps, helpsArgs))
			words.AddChild(Line(GameText.Get("recap.helps"), helps, helpsArgs));

		// And that it plays back, so it is something you can do rather than have been told about.
		var play = new TextureRect
		{
			Texture = UiTheme.Icon("play"),
			CustomMinimumSize = new Vector2(16, 16),
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
			MouseFilter = MouseFilterEnum.Ignore,
			Modulate = UiTheme.Muted,
		};
		// Handed to the card so that Restyle can turn the icon gold along with the frame.
		card.Play = play;
		row.AddChild(play);
		return card;
	}

	/// <summary>One line of a moment: a small label, then the words.</summary>
	static Control Line(string key, string text, KeywordArgs args)
	{
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 6);

		var label = UiTheme.Text(key.ToUpperInvariant(), UiTheme.Label, 12, UiTheme.Muted);
		// A fixed width keeps the words of every why and helps line starting at the same column.
		label.CustomMinimumSize = new Vector2(46, 0);
		label.SizeFlagsVertical = SizeFlags.ShrinkBegin;
		row.AddChild(label);

		var words = KeywordLine.Of(text, UiTheme.LabelSemi, 15, UiTheme.Ink, args, valueFont: UiTheme.DataMedium);
		words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		row.AddChild(words);
		return row;
	}

	/// <summary>A side of the race you get to keep: your weakness, or what to do differently.</summary>
	static Control Note(string title, Color color, string text, KeywordArgs args)
	{
		var card = new PanelContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		card.AddThemeStyleboxOverride("panel", UiTheme.Box(
			new Color(UiTheme.Inset, 0.85f), UiTheme.Inset, color, border: 5, padX: 8, padY: 8));

		var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		stack.AddThemeConstantOverride("separation", 2);
		card.AddChild(stack);
		stack.AddChild(UiTheme.Text(title.ToUpperInvariant(), UiTheme.Label, 13, UiTheme.Readable(color)));
		stack.AddChild(KeywordLine.Of(text, UiTheme.LabelSemi, 16, UiTheme.Ink, args, valueFont: UiTheme.DataMedium));
		return card;
	}

}

/// <summary>
/// One moment of the race, as a card. The whole card lights up while the
/// pointer or the focus is on it, and a click or accept presses it.
/// </summary>
public partial class MomentCard : PanelContainer
{
	/// <summary>The moment this card shows.</summary>
	public RecapMoment Moment;
	public TextureRect? Play;

	public event System.Action? Pressed;
	bool _hot;

	public override void _Ready()
	{
		FocusMode = FocusModeEnum.All;
		MouseFilter = MouseFilterEnum.Stop;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		// Pointer hover is tracked in _hot, since focus alone would not light the card under the
		// mouse.
		MouseEntered += () => { _hot = true; Restyle(); };
		MouseExited += () => { _hot = false; Restyle(); };
		FocusEntered += Restyle;
		FocusExited += Restyle;
		Restyle();
	}

	/// <summary>Lights the whole card while the pointer or the focus is on it.</summary>
	void Restyle()
	{
		var lit = _hot || HasFocus();
		// Lit cards become fully opaque with a gold frame; unlit ones stay at 0.85 opacity,
		// matching the notes below.
		AddThemeStyleboxOverride("panel", UiTheme.Box(
			new Color(UiTheme.Inset, lit ? 1f : 0.85f), UiTheme.Inset, lit ? UiTheme.Gold : UiTheme.FrameMid, border: 6, padX: 8, padY: 8));
		if (Play is not null) Play.Modulate = lit ? UiTheme.Gold : UiTheme.Muted;
	}

	/// <summary>Presses on <b>release</b> of the left button inside the card, or on accept.</summary>
	public override void _GuiInput(InputEvent e)
	{
		// Fires on release, and only when the pointer is still inside the card, so a press dragged
		// off the card does nothing.
		if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } b
			&& new Rect2(Vector2.Zero, Size).HasPoint(b.Position))
		{
			AcceptEvent();
			MenuSound.Play("pop");
			Pressed?.Invoke();
			return;
		}

		// Accept presses the card with no sound, unlike a click.
		if (e.IsActionPressed("ui_accept")) { AcceptEvent(); Pressed?.Invoke(); }
	}

	/// <summary>The same as a click, for a screen that presses the card from code.</summary>
	public void Tap() => Pressed?.Invoke();
}
