/*
 * Adds rule check boxes to a column, indenting any box that depends on another, and passes the
 * race buttons and speed choice on to the view.
 */
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class Hud : CanvasLayer {
	private void AddRuleSwitch(VBoxContainer col, CheckBox box, CheckBox needs = null) {
		if (needs != null) {
			var indent = new MarginContainer();
			indent.AddThemeConstantOverride("margin_left", 22);
			indent.AddChild(box);
			col.AddChild(indent);
			// The tooltip is rebuilt to name the required rule around the box's old tooltip, so
			// that text must be set before this call.
			box.TooltipText = GameText.Format("race.rules.needs-tip", new KeywordArgs()
				.Set("rule", needs.Text, Tone.Plain)
				.Set("tip", box.TooltipText, Tone.Plain));
		} else {
			col.AddChild(box);
		}
		// Records the box with its prerequisite, or null when it stands alone.
		_ruleSwitches.Add((box, needs));
	}

	private void OnRestartPressed() {
		_view.Restart();
	}

	private void OnReplayPressed() {
		_view.Restart();
	}

	private void OnNewRacePressed() {
		_view.NewRace(_result.Course.Key);
	}

	private void OnSpeedPressed(float speed) {
		_view.SetSpeed(speed);
	}
}
