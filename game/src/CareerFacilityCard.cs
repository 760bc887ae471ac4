using System;
using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// One facility's face: level badge, current-stat gains (green), then the session line
/// (energy and fail chance), the bond-training reward ribbon, partner faces with bond bars, and
/// any wild Pokemon with its skill cards.
/// </summary>
public partial class CareerFacilityCard : CareerCard {
	public Facility Facility;
	public Color StatColor;
	private Label _level;
	private VBoxContainer _gains;
	private Label _energy;
	private PanelContainer _fail;
	private CareerBondChip _ribbon;            // the bond-training action's own reward ribbon
	private CareerRainbowFrame _glow;          // ...and the animated rainbow frame around it
	private (CareerRun Run, OptionPreview O)? _bonded;
	private GridContainer _partners;
	private Label _cards;
	// The training page: stat gains, session line and partner faces. When the page outgrows
	// the card it scrolls.
	private VBoxContainer _body;
	private HBoxContainer _cost;
	private Label _note;
	private VBoxContainer _wild;
	private string _wildKey;

	public override void _Ready() {
		var pad = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		pad.AddThemeConstantOverride("separation", 0);
		AddChild(pad);

		var head = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		head.AddThemeStyleboxOverride("panel", new StyleBoxFlat {
			BgColor = StatColor, AntiAliasing = true,
			CornerRadiusTopLeft = CareerTheme.Skin.Radius, CornerRadiusTopRight = CareerTheme.Skin.Radius,
			ContentMarginLeft = 12, ContentMarginRight = 10, ContentMarginTop = 6, ContentMarginBottom = 6
		});
		pad.AddChild(head);

		var headRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		head.AddChild(headRow);
		var name = CareerTheme.Text(CareerShown.Shown(Facility).ToUpperInvariant(), CareerTheme.Display, 20, Colors.White);
		name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		name.ClipText = true;
		headRow.AddChild(name);
		_level = CareerTheme.Text("", CareerTheme.Data, 15, Colors.White);
		_level.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		headRow.AddChild(_level);
		// The name keeps the room the level badge leaves plus a 6px gap, shrinking its font
		// between 20 and 15 to fit.
		headRow.Resized += () => CareerTheme.Fit(name, headRow.Size.X - _level.Size.X - 6, 20, 15);

		// Everything below sits inside one scrolling page.
		var pocket = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill };
		// Each pair becomes a theme constant such as margin_left set to 10.
		foreach (var (m, v) in new[] { ("left", 10), ("right", 10), ("top", 8), ("bottom", 10) })
			pocket.AddThemeConstantOverride($"margin_{m}", v);
		pad.AddChild(pocket);
		var scroll = new ScrollContainer {
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever,
			MouseFilter = MouseFilterEnum.Ignore
		};
		pocket.AddChild(scroll);
		_body = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_body.AddThemeConstantOverride("separation", 6);
		scroll.AddChild(_body);

		// A fixed minimum height keeps the session line at the same place across facilities
		// whatever the number of gain rows.
		_gains = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(0, 113) };
		_gains.AddThemeConstantOverride("separation", 3);
		_body.AddChild(_gains);

		// The session line: ⚡ energy · fail, read as one small ribbon.
		var costRow = _cost = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		costRow.AddThemeConstantOverride("separation", 4);
		_body.AddChild(costRow);
		costRow.AddChild(new CareerBolt {
			Color = CareerTheme.Muted, SizeFlagsVertical = SizeFlags.ShrinkCenter
		});
		_energy = CareerTheme.Text("", CareerTheme.Data, 18);
		costRow.AddChild(_energy);
		costRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
		_fail = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		costRow.AddChild(_fail);

		// Only bond training carries a reward ribbon; other actions stay quiet.
		_ribbon = new CareerBondChip { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
		_body.AddChild(_ribbon);
		// The ribbon's width depends on the body's width, which is zero until layout runs, so it
		// is rebound on every resize while a bond session is held.
		_body.Resized += () => {
			if (_bonded is { } b)
				_ribbon.Bind(b.Run, b.O, _body.Size.X);
		};
		_partners = new GridContainer {
			Columns = 2,
			MouseFilter = MouseFilterEnum.Ignore,
			SizeFlagsHorizontal = SizeFlags.ShrinkCenter
		};
		_partners.AddThemeConstantOverride("h_separation", 6);
		_partners.AddThemeConstantOverride("v_separation", 4);
		_body.AddChild(_partners);

		// Skill cards arriving across this action, centered.
		_cards = CareerTheme.Text("", CareerTheme.LabelSemi, 14, CareerTheme.Readable(CareerTheme.Accent));
		_cards.HorizontalAlignment = HorizontalAlignment.Center;
		_cards.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_cards.Visible = false;
		_body.AddChild(_cards);
		_note = CareerTheme.Text("", CareerTheme.Label, 15, CareerTheme.Muted);
		_note.HorizontalAlignment = HorizontalAlignment.Center;
		_note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_note.Visible = false;
		_body.AddChild(_note);

		_wild = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		_body.AddChild(_wild);

		_glow = new CareerRainbowFrame { Radius = CareerTheme.Skin.Radius, Visible = false };
		AddChild(_glow);
		// Runs before base._Ready so the card starts in the note-only state with every session
		// part hidden.
		ShowSession(false);   // before a session is bound, only the level and the note show
		base._Ready();
	}

	// Shared visibility for the session area vs. the note-only state.
	private void ShowSession(bool option) {
		_gains.Visible = _cost.Visible = _partners.Visible = option;
		if (!option) _cards.Visible = false;
		// Clearing the bonded pair here keeps a later resize from showing a ribbon for a session
		// that is no longer bound.
		if (!option) { _ribbon.Visible = _glow.Visible = false; _bonded = null; }
		// An empty note stays hidden so the card shows no blank line.
		_note.Visible = !option && _note.Text.Length > 0;
	}

	// Shared look: a level badge and a muted note; session content stays hidden until Bind.
	public void Clear(int level, string note) {
		_level.Text = GameText.Format("flow.widgets.level", new KeywordArgs().Set("level", level.ToString(), Tone.Plain));
		_note.Text = note;
		ShowSession(false);
	}

	public void Bind(CareerRun run, OptionPreview o) {
		ShowSession(true);
		_level.Text = GameText.Format("flow.widgets.level", new KeywordArgs().Set("level", o.Level.ToString(), Tone.Plain));

		// Green stat gains, then the green skill-point line, each with its own label chip.
		foreach (Node c in _gains.GetChildren(false)) c.QueueFree();
		// Only stats with a positive gain get a row; the skill-point row below is always added,
		// even at zero.
		for (int i = 0; i < 5; i++)
			if (o.Gains[i] > 0)
				_gains.AddChild(GainRow(CareerScreenWords.StatName(i), CareerTheme.StatColors[i], o.Gains[i],
					Colors.White));
		_gains.AddChild(GainRow(GameText.Get("career.main.skill-points"),
			CareerTheme.Skin.Light ? CareerTheme.FrameMid : CareerTheme.FrameMid, o.SkillPoints, CareerTheme.Ink));

		// Session line: ⚡ energy · fail.
		_energy.Text = CareerTheme.Signed(o.Energy);
		// Only an energy gain turns green; a loss or zero stays in plain ink.
		_energy.AddThemeColorOverride("font_color", o.Energy > 0 ? CareerTheme.GoodText : CareerTheme.Ink);
		// Zero fail reads good, up to 15 percent warns, anything above is bad.
		Color fc = o.FailPercent == 0 ? CareerTheme.Good : o.FailPercent <= 15 ? CareerTheme.Warn : CareerTheme.Bad;
		_fail.AddThemeStyleboxOverride("panel",
			CareerTheme.Box(CareerTheme.FillFor(fc, Colors.White, 4.55f), outline: null, radius: 7));
		foreach (Node c in _fail.GetChildren(false)) c.QueueFree();
		_fail.AddChild(CareerTheme.Text(GameText.Format("flow.widgets.fail",
			new KeywordArgs().Set("pct", o.FailPercent.ToString(), Tone.Plain)), CareerTheme.Label, 16, Colors.White));
		// Only bond training lights the ribbon and the rainbow frame.
		_ribbon.Visible = _glow.Visible = o.Partners.Any(s => s.BondTraining);
		// Keeping the run and preview lets the resize handler rebind the ribbon; null stops it
		// from rebinding a ribbon that is hidden.
		_bonded = _ribbon.Visible ? (run, o) : null;
		// Ribbon verbs stay inside the card at any portrait size.
		if (_ribbon.Visible)
			_ribbon.Bind(run, o, _body.Size.X > 0 ? _body.Size.X : CareerTheme.OnPhone(160f, 190f));

		foreach (Node c in _partners.GetChildren(false)) c.QueueFree();
		bool anyBond = o.Partners.Any(s => s.BondTraining);
		// Faces shrink to 40px in three columns when the card is crowded; otherwise 72px in two.
		int chipFace = o.Partners.Count > (o.Wild != null ? CareerTheme.OnPhone(2, 0) : anyBond ? CareerTheme.OnPhone(4, 2) : 4) ? 40 : 72;
		// Column count follows face size so small faces pack three to a row and large ones two.
		_partners.Columns = chipFace == 72 ? 2 : 3;
		// Bond bars read their thresholds from the run's bond rules.
		int bondAt = run.Content.Partners.Bond.BondTrainingAt;
		int bondMax = run.Content.Partners.Bond.Max;
		foreach (PartnerSpot s in o.Partners) {
			var (leanUp, leanDown) = CareerPartnerChip.LeanOf(s.Lean);
			// Only a partner's own card shows its role.
			string role = run.PartnerCard(s.Index) is { Own: true } card ? card.Role : null;
			_partners.AddChild(new CareerPartnerChip {
				Portrait = CareerArt.Portrait(run.Partner(s.Index)),
				Bond = s.Bond, BondAt = bondAt, BondMax = bondMax, Hint = s.Hint, BondTraining = s.BondTraining,
				Frame = CareerTheme.StatColors[(int)run.PartnerSpecialty(s.Index).Stat],
				Face = chipFace,
				LeanUp = leanUp, LeanDown = leanDown, Role = role,
				GoldFrame = run.PartnerCard(s.Index).GoldFrame,
				StoryGold = run.StoryGiven(s.Index).Any(h => h.Gold)
			});
		}
		_cards.Text = CareerCardLook.Session(o.Cards) ?? "";
		_cards.Visible = _cards.Text.Length > 0;
		// The tooltip is cleared when no cards arrive so a previous bind's tip does not linger.
		TooltipText = o.Cards is { Any: true }
			? CareerRankLook.Wrap(CareerCardLook.SessionTip(o.Cards), 62)
			: "";
		// Fade the partner faces in on each bind.
		_partners.Modulate = new Color(1, 1, 1, 0);
		CreateTween().TweenProperty(_partners, "modulate:a", 1f, 0.22).SetTrans(Tween.TransitionType.Cubic)
			.SetEase(Tween.EaseType.Out);
	}

	public void ShowWild(CareerRun run, WildSpot spot) {
		foreach (Node c in _wild.GetChildren(false)) c.QueueFree();
		_wild.Visible = spot != null;
		if (spot == null) { _wildKey = null; return; }
		// The key folds an old encounter back to the turn it appeared on, so a spot seen at turn 5
		// as new and at turn 6 as not new both key as "5:species:level"; a rebind of the same
		// encounter then never replays the deal-in.
		string key = $"{run.State.Turn - (spot.New ? 0 : 1)}:{spot.Species}:{spot.Level}";  // this turn's identity
		// Only a spot that is new and not yet shown animates; every later call passes a copy with
		// New cleared so the cards sit still.
		bool animate = spot.New && key != _wildKey;   // new encounter: cards deal in
		_wildKey = key;
		_wild.AddChild(new CareerWildSpot { Spot = animate ? spot : spot with { New = false },
			Species = run.Pack.FindSpecies(spot.Species) });
	}

	// One green label->value row, used for both stat gains and skill points; the label is a small
	// colored chip.
	private static HBoxContainer GainRow(string label, Color color, int value, Color ink) {
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore,
			CustomMinimumSize = new Vector2(0, 26) };
		row.AddThemeConstantOverride("separation", 8);
		var chip = CareerTheme.Chip(label, color, 15, ink);
		chip.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(88, 118), 0);   // fits SKILL POINTS
		chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;   // never stretch the row to the card's height
		row.AddChild(chip);
		var val = CareerTheme.Text($"+{value}", CareerTheme.Data, 21);   // numeral in the data face
		val.SizeFlagsVertical = SizeFlags.ShrinkCenter;   // sit on the band, not stretched to its height
		row.AddChild(val);
		return row;
	}
}
