using Godot;
using System;
using System.Collections.Generic;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>One tutorial explainer, captured at mentor-speech time: the wording, the
/// element it points at (null = speaker only), optional reaction, hint, slot values and an
/// optional card to show with the text.</summary>
public sealed record ChanseyPage(
	string Text, string Mood = "Normal",
	Func<Rect2?> Target = null, Action OnTarget = null,
	string Hint = null, IReadOnlyDictionary<string, string> Values = null,
	Func<Control> Card = null);

/// <summary>Chansey's speech bubble for the Derby tutorial: gold border, navy ground,
/// Chansey's portrait beside the keyword line, and a tail pointing at the thing being named.
/// Its own layer, so it runs over whatever scene is up.</summary>
public partial class ChanseyBubble : CanvasLayer
{
	public required Species Chansey;
	public required Func<Rect2?> Target;

	/// Catalogue key; Text is the wording, with `{name}` slots filled from Values.
	public string Key = "";
	public string Text = "";
	public Dictionary<string, string> Values = [];
	public string Mood = "Happy";
	/// Seconds on screen.
	public double Seconds = 9;
	/// Optional early-out - the derby can end before the clock does.
	public Func<bool> Done;
	/// Fires once, shortly after the bubble appears, with this bubble -
	/// read Box to find what it is covering right now.
	public static event Action<ChanseyBubble> Shown;

	/// The panel around the words, so callers can measure what it covers.
	PanelContainer _box;
	public Control Box => _box;
	/// What is on the screen: the wording with its slots filled.
	public string ShownText
	{
		get
		{
			var s = Text;
			foreach (var (k, v) in Values)
				s = s.Replace("{" + k + "}", v);
			return s;
		}
	}
	Tail _tail;
	double _clock;
	bool _shown, _leaving;

	public override void _Ready()
	{
		Layer = 12;
		// Always keeps the bubble ticking and fading while the tree is paused.
		ProcessMode = ProcessModeEnum.Always;
		var body = TalkLook.Body;
		var wrap = Math.Max(20, KeywordLook.Floors(GetViewport()).Shown);

		_box = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		var sb = new StyleBoxFlat
		{
			BgColor = ChanseyBox.Navy, BorderColor = ChanseyBox.Gold,
			ShadowColor = new Color(0, 0, 0, .35f), ShadowSize = 6, AntiAliasing = true,
			ContentMarginLeft = 8, ContentMarginRight = 14, ContentMarginTop = 6, ContentMarginBottom = 8,
		};
		sb.SetBorderWidthAll(3); sb.SetCornerRadiusAll(10);
		_box.AddThemeStyleboxOverride("panel", sb);
		var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 10);
		_box.AddChild(row);
		row.AddChild(new TextureRect
		{
			Texture = GameContent.Texture($"guide/chansey/{Mood}.png") ?? CareerArt.Portrait(Chansey),
			CustomMinimumSize = new Vector2(48, 48), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
			MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
		});
		var words = KeywordLine.Of(ShownText, body, wrap, Colors.White, null, null, body);
		words.MouseFilter = Control.MouseFilterEnum.Ignore;
		words.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		// The width is 42% of the viewport, capped at 360 px. On a 640 px wide screen that gives
		// about 269 px.
		words.CustomMinimumSize = new Vector2(Math.Min(360f, GetViewport().GetVisibleRect().Size.X * .42f), 0);
		foreach (var link in words.Links)
		{
			link.MouseFilter = Control.MouseFilterEnum.Ignore;
			link.Ink = KeywordLook.RoleColor(link.Entry?.Role ?? "accent").Lightened(.38f);
			link.Changed();
		}
		row.AddChild(words);
		_tail = new Tail { MouseFilter = Control.MouseFilterEnum.Ignore };
		// The tail is added before the box, so the box draws over the tail's base.
		AddChild(_tail);
		AddChild(_box);
		_box.Modulate = _tail.Modulate = new Color(1, 1, 1, 0);
		var tw = CreateTween().SetParallel();
		tw.TweenProperty(_box, "modulate:a", 1.0, .2);
		tw.TweenProperty(_tail, "modulate:a", 1.0, .2);
		MenuSound.Play("pop");
	}

	public override void _Process(double delta)
	{
		_clock += delta;
		var t = Target();
		// A null target starts the fade-out at once. The bubble keeps running while it fades, so
		// Leave's guard is what stops a second fade from starting.
		if (t is not Rect2 r) { Leave(); return; }                       // the thing is gone - be polite
		Place(r);
		// The 0.35-second wait lets the 0.2-second fade-in finish and layout settle before
		// listeners read Box.
		if (!_shown && _clock >= .35)
		{
			_shown = true;
			Shown?.Invoke(this);
		}
		if (_clock >= Seconds || Done?.Invoke() == true) Leave();
	}

	void Place(Rect2 t)
	{
		var view = _box.GetViewportRect().Size;
		var size = _box.Size;
		// The bubble goes on the side of the target with more room: a target left of centre gets
		// the bubble to its right, and one right of centre gets it to its left.
		var rightSide = t.GetCenter().X < view.X / 2;                    // point at what's there; open space is the other side
		// The bob is 4 px either way on a 0.9-second cycle. The box and the tip move together, so
		// the whole bubble nudges toward the target and back.
		var bob = 4f * Mathf.Sin((float)_clock * Mathf.Tau / .9f);       // the tail points, just gently
		var x = rightSide ? t.End.X + 22 + bob : t.Position.X - 22 - size.X - bob;
		// Keeps an 8 px margin. Math.Max stops the upper bound falling below 8 on a screen shorter
		// than the box, because Math.Clamp throws when max is less than min.
		var ty = Math.Clamp(t.GetCenter().Y - size.Y / 2, 8, Math.Max(8, view.Y - size.Y - 8));
		_box.Position = new Vector2(Math.Clamp(x, 8, Math.Max(8, view.X - size.X - 8)), ty);
		_tail.Right = rightSide;
		_tail.Tip = new Vector2(rightSide ? t.End.X + 6 + bob : t.Position.X - 6 - bob, t.GetCenter().Y);
		_tail.Base = new Vector2(rightSide ? _box.Position.X + 2 : _box.Position.X + size.X - 2,
			Math.Clamp(t.GetCenter().Y, ty + 12, ty + size.Y - 12));
		_tail.QueueRedraw();
	}

	public void Leave()
	{
		if (_leaving) return;
		// Time running out, Done and a lost target can all call Leave, so only the first call
		// fades out and frees the bubble.
		_leaving = true;                                                 // Leave is also Done's doing - say goodbye once
		var tw = CreateTween().SetParallel();
		tw.TweenProperty(_box, "modulate:a", 0.0, .25);
		tw.TweenProperty(_tail, "modulate:a", 0.0, .25);
		// Chain waits for both parallel fades to end before freeing.
		tw.Chain().TweenCallback(Callable.From(QueueFree));
	}

	/// Gold triangle: wide at the box, pointing at the thing named.
	partial class Tail : Control
	{
		public Vector2 Tip, Base;
		public bool Right;
		public override void _Draw()
		{
			var d = new Vector2(0, 10);
			var pts = new[] { Tip, Base - d, Base + d };
			DrawColoredPolygon(pts, ChanseyBox.Gold);
			DrawPolyline(new[] { pts[0], pts[1], pts[2], pts[0] }, new Color("8a5a00"), 2f, true);
		}
	}
}
