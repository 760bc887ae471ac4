/*
 * Builds a horizontal row with a coaching summary card beside a CareerTeachChoices picker, and
 * saves each lesson pick through CareerFiles.Teach. Run, Entry and Editable are read once in
 * _Ready, so they must be set before the node enters the tree.
 */
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game
{
	public partial class CareerTeachesRow : HBoxContainer
	{
		public CareerRun Run;
		public HallEntry Entry;
		/// Whether the lessons can be changed.
		public bool Editable;
		public CareerTeachChoices Choices { get; private set; }

		public override void _Ready()
		{
			// The row ignores the mouse while the card passes events on, so the card's tooltip and
			// tap handler still get them.
			MouseFilter = MouseFilterEnum.Ignore;
			AddThemeConstantOverride("separation", 10);
			var card = new VBoxContainer { MouseFilter = MouseFilterEnum.Pass, CustomMinimumSize = new Vector2(120, 0), SizeFlagsVertical = SizeFlags.ShrinkCenter };
			card.AddThemeConstantOverride("separation", -2);
			AddChild(card);
			card.AddChild(CareerTheme.Text(GameText.Get("coach.teaches"), CareerTheme.Label, 15, CareerTheme.Readable(CareerCoachLook.Pink)));
			card.AddChild(CareerTheme.Text(GameText.Get("coach.as-coach"), CareerTheme.Data, 17));
			card.AddChild(CareerTheme.Text(Editable ? GameText.Get("coach.pick-each") : GameText.Get("coach.picked-retired"), CareerTheme.LabelSemi, 12, CareerTheme.Muted));
			card.TooltipText = CareerRankLook.Wrap(GameText.Format(Editable ? "coach.row.tip-edit" : "coach.row.tip", CareerTheme.Args(("name", GameText.Name(Run.Species)))), 62);
			CareerRankLook.TapShows(card);

			Choices = new CareerTeachChoices { Content = Run.Content, Pack = Run.Pack, Entry = Entry, Editable = Editable,
				SizeFlagsHorizontal = SizeFlags.ExpandFill, Selected = CoachPicks.Lessons(Run.Content, Entry, Run.Pack) };
			// A pick is saved, and the saved entry becomes the row's entry.
			Choices.Picked += pick => {
				// Entry is replaced only when Teach returns a HallEntry; otherwise the previous
				// entry is kept.
				if (CareerFiles.Teach(Run, pick.Stat, pick.Aptitude, pick.Favourite) is HallEntry saved) Entry = saved;
			};
			AddChild(Choices);
		}
	}
}
