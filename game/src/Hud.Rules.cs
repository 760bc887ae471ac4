/*
 * Lays out rule check boxes and pushes the whole switch set to the view before rerunning the race,
 * while the button handlers pass restart, new race and speed requests on to the view.
 */
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class Hud : CanvasLayer {
	private void Fill(VBoxContainer col, CheckBox box, CheckBox needs = null) {
		if (needs != null) {
			var indent = new MarginContainer();
			// A 22-pixel left margin sets a dependent box visually under the rule it needs.
			indent.AddThemeConstantOverride("margin_left", 22);
			indent.AddChild(box);
			col.AddChild(indent);
			box.TooltipText = GameText.Format("race.rules.needs-tip", new KeywordArgs()
				.Set("rule", needs.Text, Tone.Plain)
				.Set("tip", box.TooltipText, Tone.Plain));
		} else {
			col.AddChild(box);
		}
		// The pair keeps each box with its prerequisite; a null second item means the box is
		// independent.
		_ruleSwitches.Add((box, needs));
	}

	/// <summary>Hands the rule boxes to the view as one set and runs the race again under them;
	/// a box whose rule needs another counts only while that one is on.</summary>
	private void ApplyRules() {
		_view.TypeDuels = _duels.ButtonPressed;
		_view.LatePacing = _latePacing.ButtonPressed;
		_view.Moves = _moves.ButtonPressed;
		// With skills checked but moves unchecked, SkillTriggers is false even though its box
		// still shows checked.
		_view.SkillTriggers = _skills.ButtonPressed && _moves.ButtonPressed;
		_view.Pressure = _pressure.ButtonPressed && _moves.ButtonPressed;
		_view.HeldItems = _items.ButtonPressed;
		_view.ItemAbilities = _itemAbilities.ButtonPressed && _items.ButtonPressed;
		_view.ItemClause = _itemClause.ButtonPressed && _items.ButtonPressed;
		_view.ReactiveAbilities = _abilities.ButtonPressed;
		_view.Corners = _corners.ButtonPressed;
		_view.CornerSkills = _cornerSkills.ButtonPressed && _corners.ButtonPressed;
		_view.FieldObstacles = _obstacles.ButtonPressed;
		_view.FieldMoves = _fieldMoves.ButtonPressed && _obstacles.ButtonPressed;
		_view.ObstacleRegrowth = _regrowth.ButtonPressed && _obstacles.ButtonPressed;
		_view.Struggles = _struggles.ButtonPressed;
		_view.Signatures = _signatures.ButtonPressed;
		_view.RacePlans = _plans.ButtonPressed;
		_view.Terrains = _terrains.ButtonPressed;
		// Reruns on the view's current course and seed, so only the rules differ between runs.
		_view.StartRace(_view.CourseKey, _view.Seed);
	}

	private void OnRestartPressed() {
		_view.Restart();
	}

	private void OnReplayPressed() {
		_view.Restart();
	}

	private void OnNewRacePressed() {
		// Starts a fresh race on the course of the last result.
		_view.NewRace(_result.Course.Key);
	}

	private void OnSpeedPressed(float speed) {
		_view.SetSpeed(speed);
	}
}
