/*
 * Draws a slanted banner that slides in from beyond the left edge, holds, then speeds off to the
 * right, all within Seconds of race time. Setup fixes the course text once per race, UpdateFrame
 * is fed the race clock each frame, and _Draw derives every position from the stored time.
 */
using System;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The intro card, slid in from the left edge as the race begins: the course's name,
/// length, class and ground, and the weather when there is any.</summary>
public partial class IntroCard : Control
{
	/// <summary>How long the card stays, slide and all.</summary>
	public const float Seconds = 3.2f;

	private string _name = "", _detail = "", _weather = "";
	private double _time;

	const float Slide = 0.35f;
	float _left;

	public void Setup(RaceResult r)
	{
		var c = r.Course;
		_name = GameText.Name(c).ToUpperInvariant();
		_detail = GameText.Format("race.intro.detail", new KeywordArgs()
			.Set("length", c.Length.ToString())
			.Set("class", Hud.DistanceName(c.DistanceClass))
			.Set("ground", Hud.GroundName(c))
			.Set("racers", r.Racers.Length.ToString()));
		_detail = GameText.Format("race.intro.with-handed", new KeywordArgs()
			.Set("detail", _detail)
			.Set("handed", CourseWords.Handed(c)));
		QueueRedraw();
	}

	public void UpdateFrame(double time, string weather, float left)
	{
		// Once both the new and the stored time are past 3.3, beyond Seconds, the card is gone and
		// later frames skip the redraw; the first frame past that point is still stored and
		// redrawn, which clears the card.
		if (time > 3.3f && _time > 3.3f)
		{
			return;
		}

		_time = time;
		_weather = weather;
		_left = left;
		QueueRedraw();
	}

	public override void _Draw()
	{
		var t = (float)_time;
		if (t >= Seconds || _name == "")
		{
			return;
		}
		var e = Mathf.Min(1, t / Slide);
		var exit = Mathf.Clamp((t - (Seconds - Slide)) / Slide, 0, 1);
		// Cubic ease-out: at t = 0.175, e = 0.5 and ease = 0.875, so the card still sits Size.X ×
		// 0.125 left of rest.
		var ease = 1 - Mathf.Pow(1 - e, 3);
		var w = Size.X - _left - 24;
		var fromX = _left + 24;
		const float yTop = 150, height = 84, slant = 30;
		// At rest the top-left corner is slant right of fromX and the top-right lands on Size.X;
		// exit is squared so the card speeds up as it leaves.
		var x = fromX + slant - Size.X * (1 - ease) + Size.X * exit * exit;
		var fill = new Color(UiTheme.WindowFill, 0.92f);
		var corners = new[]
		{
			new Vector2(x, yTop),
			new Vector2(x + w - slant, yTop),
			new Vector2(x + w - 2 * slant, yTop + height),
			new Vector2(x - slant, yTop + height),
		};
		DrawColoredPolygon(corners, fill);
		DrawLine(corners[0], corners[1], UiTheme.Gold, 3);
		DrawLine(corners[3], corners[2], UiTheme.Gold, 3);
		DrawLine(corners[0] + new Vector2(0, 5), corners[1] + new Vector2(0, 5), UiTheme.FrameMid, 2);
		var line = _weather != ""
			? GameText.Format("race.intro.with-weather", new KeywordArgs()
				.Set("detail", _detail)
				.Set("weather", _weather))
			: _detail;
		// Horizontal middle of the parallelogram, less a lag that starts at 60 px and falls
		// linearly to zero between t = 0.1 and 0.45, so the text trails the panel in.
		var centre = x + (w - 2 * slant) / 2 - (1 - Mathf.Min(1, Mathf.Max(0, (t - .1f) / Slide))) * 60;

		var big = UiTheme.Display;
		const int bigSize = 46;
		var bigWidth = big.GetStringSize(_name, fontSize: bigSize).X;
		var at = new Vector2(centre - bigWidth / 2, yTop + 50);
		// The name is drawn three times: a dark outline and a mid-tone copy 3 px lower form a drop
		// shadow, then the ink copy goes on top.
		DrawStringOutline(big, at + new Vector2(0, 3), _name,
			HorizontalAlignment.Left, -1, bigSize, 6, UiTheme.FrameDark);
		DrawString(big, at + new Vector2(0, 3), _name,
			HorizontalAlignment.Left, -1, bigSize, UiTheme.FrameMid);
		DrawString(big, at, _name,
			HorizontalAlignment.Left, -1, bigSize, UiTheme.Ink);

		const int smallSize = 19;
		var smallWidth = UiTheme.Label.GetStringSize(line, fontSize: smallSize).X;
		DrawString(UiTheme.Label, new Vector2(centre - smallWidth / 2, yTop + 74), line,
			HorizontalAlignment.Left, -1, smallSize, UiTheme.Muted);
	}
}
