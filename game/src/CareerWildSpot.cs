using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// A wild spot in the overworld, drawn as a card in its rarity tier's colour: a band with the lure
/// that drew it, the level and the turns it stays, then the portrait, the name and the ball and chance
/// of catching it. A new spot swells into its place.
/// </summary>
public partial class CareerWildSpot : PanelContainer
{
	public WildSpot Spot;
	public Species Species; // null when the spot has no core species; Spot.Name names it then
	public override void _Ready()
	{
		// Every node in the card ignores the mouse so clicks and hovers reach whatever lies
		// beneath; the tooltip is set on this panel only.
		MouseFilter = MouseFilterEnum.Ignore;
		var rarity = CareerWildLook.Tier(Spot.Rarity, Spot.Shiny);
		var card = new StyleBoxFlat { BgColor = CareerTheme.Inset, BorderColor = rarity, AntiAliasing = true };
		card.SetBorderWidthAll(2);
		card.SetCornerRadiusAll(8);
		AddThemeStyleboxOverride("panel", card);
		// A spot without a core species falls back to its own name, so the tooltip and the heading
		// always have something to show.
		var speciesName = Species != null ? GameText.Name(Species) : Spot.Name;
		TooltipText = GameText.Format("wild.spot.tip", CareerTheme.Args(("name", speciesName), ("rarity", CareerWildLook.TierName(Spot.RarityName, Spot.Rarity).ToLowerInvariant()), ("level", Spot.Level.ToString()), ("facility", Spot.FacilityName)));

		var col = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		col.AddThemeConstantOverride("separation", 0);
		AddChild(col);

		// a band across the card's top, in the tier colour, carries the level and how long the spot stays
		var band = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		var strip = new StyleBoxFlat { BgColor = rarity, AntiAliasing = true, ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 1, ContentMarginBottom = 1 };
		strip.CornerRadiusTopLeft = strip.CornerRadiusTopRight = 6;
		band.AddThemeStyleboxOverride("panel", strip);
		col.AddChild(band);
		var bar = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		bar.AddThemeConstantOverride("separation", 6);
		band.AddChild(bar);
		// Text on the band is inked for contrast against the tier colour, so a pale tier still
		// gets readable lettering.
		var ink = CareerTheme.TextOn(rarity);
		if (WildSource.IsPromise(Spot.Source))
		{
			// the lure that drew the spot, named on its own pill
			var scent = CareerLureLook.Color(Spot.Source);
			var tag = CareerTheme.Chip(CareerLureLook.Tag(Spot.Source), scent, 12, CareerTheme.TextOn(scent));
			tag.SizeFlagsVertical = SizeFlags.ShrinkCenter; // a tall card would stretch it into a fat oval
			bar.AddChild(tag);
		}
		// one line, small enough to sit in the band's height: a plain lured spot already has its pill,
		// so it shows only the level; every other spot shows its word with the level
		bar.AddChild(CareerTheme.Text(WildSource.IsPromise(Spot.Source) && !Spot.Shiny
				? CareerWildLook.Lv(Spot.Level)
				: GameText.Format("wild.spot.band", CareerTheme.Args(("word", CareerLureLook.Word(Spot.Source, Spot.Shiny)), ("level", Spot.Level.ToString()))), CareerTheme.Label, 15, ink));
		bar.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
		bar.AddChild(CareerTheme.Text(CareerWildLook.Stay(Spot.TurnsLeft), CareerTheme.Label, 15, ink));

		// the body: a portrait frame on the left, the name to the right on top with the outlook under it
		var inner = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
		// Tighter top and bottom padding than left and right keeps the card short under the band.
		foreach (var (edge, pad) in new[] { ("left", 6), ("right", 6), ("top", 5), ("bottom", 5) })
			inner.AddThemeConstantOverride("margin_" + edge, pad);
		col.AddChild(inner);
		var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		stack.AddThemeConstantOverride("separation", 3);
		inner.AddChild(stack);
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 7);
		stack.AddChild(row);
		row.AddChild(new CareerWildFace
		{
			Portrait = Species != null ? CareerArt.Portrait(Species, Spot.Shiny) : null, Frame = rarity,
			Shiny = Spot.Shiny, Face = 54, SizeFlagsVertical = SizeFlags.ShrinkCenter
		});
		var right = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
		right.AddThemeConstantOverride("separation", 0);
		row.AddChild(right); // the name sits directly over the chance, as one block
		var name = CareerTheme.Text(speciesName.ToUpperInvariant(), CareerTheme.Display, 19);
		name.ClipText = true; // a long one clips rather than shoving the rail out
		right.AddChild(name);
		// The fit runs on every resize of the right column rather than once, since its width is
		// unknown until layout; the name shrinks from 19 toward 12 to fit the column less 4
		// pixels.
		right.Resized += () => CareerTheme.Fit(name, right.Size.X - 4, 19, 12);
		// under the name: the chase with its ball and odds, else the chance as it leaves, else that it stays
		var chase = Spot.Chase;
		var why = chase != null ? "wild.spot.train" : Spot.Leaving != null ? "wild.spot.leaves" : "wild.spot.stays";
		// The chase takes precedence over the leaving chance; with neither, only the "stays" line
		// shows and no ball row is added.
		var ctx = chase ?? Spot.Leaving;
		right.AddChild(CareerTheme.Text(GameText.Get(why), CareerTheme.Label, 14, CareerTheme.Muted));
		if (ctx != null)
			right.AddChild(ChanceRow(ctx, 22));
		// The leaving chance goes on its own row in the outer stack, under the portrait row, and
		// in a smaller size (18 against 22) so the chase still reads as the main chance.
		if (Spot.Chase != null && Spot.Leaving is { } worse) // a chased spot that is also leaving shows that chance too
		{
			var cold = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
			cold.AddThemeConstantOverride("separation", 4);
			stack.AddChild(cold);
			var warn = CareerTheme.Text(GameText.Get("wild.spot.leaves"), CareerTheme.Label, 14, CareerTheme.Muted);
			warn.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			warn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			cold.AddChild(warn);
			cold.AddChild(ChanceRow(worse, 18));
		}

		if (Spot.New)
		{
			// it isn't there one turn and in full colour the next: the card swells into its place. Godot
			// animates Scale from the node's pivot; left at zero every card pops in shrunk toward the top-left.
			Resized += () => PivotOffset = Size / 2;
			// Starting at 0.88 rather than zero keeps the card legible during the swell; the Back
			// transition overshoots past one before settling.
			Scale = new Vector2(0.88f, 0.88f);
			CreateTween().TweenProperty(this, "scale", Vector2.One, 0.3).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
		}
	}

	/// <summary>
	/// A ball and the chance on it, at any size, coloured by how good the chance is.
	/// </summary>
	private static Control ChanceRow(ChasePreview c, int size)
	{
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 4);
		// For example, at size 22 the ball icon is 20 pixels square.
		var ball = size - 2; // the icon draws its own outline (see CareerBallIcon), so it sits a hair short of the text
		row.AddChild(new CareerBallIcon { Ball = CareerWildLook.BallKey(c.Ball), CustomMinimumSize = new Vector2(ball, ball), SizeFlagsVertical = SizeFlags.ShrinkCenter });
		// Bands are inclusive at the lower edge: 75 and up reads as good, 40 to 74 as plain ink,
		// below 40 as a warning.
		var ink = c.Chance >= 75 ? CareerTheme.GoodText : c.Chance >= 40 ? CareerTheme.Ink : CareerTheme.WarnText;
		row.AddChild(CareerTheme.Text(CareerWildLook.Chance(c), CareerTheme.Data, size, ink));
		return row;
	}
}
