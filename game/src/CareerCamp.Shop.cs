using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using static Godot.Control;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
	// The shop: the Kecleon keeper at its stall, and a tag under it that opens
	// the shop on a click and shows a card on hover.

	void BuildShop()
	{
		_keeper = CampMon.Make(_pack.GetSpecies("kecleon"));
		_keeper.Position = CampLayout.ToScreen(Stall);
		_keeper.Phase = 11;
		_keeper.Beat(0, 2, "Idle", "Idle", "Charge");
		_mons.AddChild(_keeper);
		_mons.AddChild(new CampStall { Position = CampLayout.ToScreen(Stall + new Vector2(0, 9)) });
		_shopTag = new CampTag
		{
			Title = GameText.Get("camp.row.shop").ToUpperInvariant(),
			Edge = new Color("2fae6b"),
			Position = CampLayout.ToScreen(Stall + new Vector2(-14, 20))
		};
		_shopTag.Pressed += OpenShop;
		_shopTag.Hover += on => { if (on) ShowShopCard(); else Hover(null); };
		_hud.AddChild(_shopTag);
	}


	// How many skills in the shop can be bought right now.
	int Buyable => _run.Shop().Count(s => s.CanBuy);

	void RefreshShop()
	{
		// After the run ends, the count is forced to zero, so neither the buy line nor the pulse
		// shows.
		int sp = _run.State.SkillPoints, afford = _run.IsOver ? 0 : Buyable;
		bool shopLive = GuideOn(GuideSwitch.Shop);
		_shopTag.Visible = shopLive;
		if (_keeper != null) _keeper.Visible = shopLive;
		foreach (CampStall ls in _mons.GetChildren().OfType<CampStall>()) ls.Visible = shopLive;
		_shopTag.Enabled = !_run.IsOver && shopLive;
		_shopTag.SetSub(
			GameText.Format("camp.row.shop-sub", CampExplain.Args(("sp", sp))),
			new Color("ffc83d"),
			null,
			afford > 0 ? GameText.Format("camp.shop.tag-buy", CampExplain.Args(("n", afford))) : null);
		// The pulse is only for attended passes. Under a policy, purchases are made without it.
		_shopTag.Pulse = afford > 0 && _policy == null;
	}

	public override void _ExitTree()
	{
		// Worth jobs and results are dropped when the screen leaves the tree, so none carry over
		// to the next visit.
		ShopWorth.Clear();
		CareerTheme.Restore(_floors);
	}

	// Starts the worth replays for the shop's rows ahead of time, only on an
	// attended pass with the shop switched on and the run still going.
	void PrefetchShopWorth()
	{
		if (_policy != null || !GuideOn(GuideSwitch.Shop) || _run.IsOver) return;
		ShopRace race = ShopRace.For(_run);
		if (race == null) return;
		ShopWorth.For(_run, race, ShopJudge.ToReplay(ShopJudge.Rows(_run, race)).ToArray());
	}

	void ShowShopCard()
	{
		// The worth replays start when the card is hovered, so they may be under way before the
		// shop is opened.
		if (_busy) return; PrefetchShopWorth();
		// Children are freed first so the card never stacks content from an earlier hover.
		foreach (Node o in _card.GetChildren(false)) o.QueueFree();
		VBoxContainer col = new() { };
		col.AddThemeConstantOverride("separation", 4);
		_card.AddChild(col);
		col.AddChild(CareerTheme.Text(
			GameText.Format("camp.shop.card-title", new KeywordArgs().Set("keeper",
				GameText.SpeciesName(_pack, "kecleon").ToUpperInvariant())),
			CareerTheme.Display, 24));
		ShopSkill cheapest = _run.Shop().Where(s => s.CanBuy).OrderBy(s => s.Price).FirstOrDefault();
		col.AddChild(CareerTheme.Text(cheapest == null
				? GameText.Format("camp.shop.card-none", _run.State.SkillPoints)
				: GameText.Format("camp.shop.card-cheapest", _run.State.SkillPoints,
					CampExplain.Args(("skill", GameText.Name(cheapest.Skill)), ("price", cheapest.Price))),
			CareerTheme.LabelSemi, 16, CareerTheme.Muted));
		col.AddChild(CareerTheme.Text(GameText.Get("camp.shop.card-free"),
			CareerTheme.LabelSemi, 16, CareerTheme.Muted));
		_card.Visible = true;
	}

	void OpenShop()
	{
		if (_busy || _shop != null || _run.IsOver
			|| (_policy != null && GuideTour.Instance == null)
			|| !GuideOn(GuideSwitch.Shop)) return;
		_card.Visible = false; CampTip.Close(true);
		_shop = new CampShop { Run = _run, Keeper = _pack.GetSpecies("kecleon") };
		// The save is written after every single purchase, not once when the shop closes.
		_shop.Bought += _ => CareerFiles.WriteSave(_slot, _run.Save());
		_shop.Closed += () =>
		{
			CampSound.Sfx("Cancel", 1f, 0, 0.03);
			CampSound.Music("camp");
			// _busy is cleared only here. It stays set for as long as the shop is open, which
			// blocks the card and a second open.
			_shop = null; _busy = false; Refresh();
			GuideCheck();
		};
		_busy = true;
		CampSound.Sfx("Confirm", 1f, 0, 0.03);
		CampSound.Music("shop");
		_fx.AddChild(_shop);
	}

	// A screenshot pass through the shop: opens it even under a policy, waits
	// for the sort and the worth replays, logs how long they took, then shoots
	// the table, a NEVER row and a keyword card or two.
	async void PlayShopDemo()
	{
		SceneTree tree = GetTree();
		// The policy is cleared only for the OpenShop call, so its guard against policy-driven
		// passes lets the demo in. It is restored at once so the rest of the pass still runs under
		// the policy.
		ICareerPolicy wait = _policy;
		_policy = null;
		OpenShop();
		_policy = wait;
		// OpenShop can still refuse: while busy, after the run is over, or with the shop switched
		// off. Then there is nothing to shoot.
		if (_shop == null) return;
		await ToSignal(tree.CreateTimer(0.35), SceneTreeTimer.SignalName.Timeout);
		CampShop shop = CampShop.Current;
		if (shop != null && !shop.Sorted) Shot("shop-working");
		// One counter serves both waits below, so the second limit is a total. The sort may take
		// up to 120 s, and the replays get whatever is left of 240 s.
		double waited = 0;
		// The sort first, then the replays for the turn after, each with its own limit.
		while (CampShop.Current is { Sorted: false } && waited < 120)
		{ await ToSignal(tree.CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout); waited += 0.1; }
		// The loop stops early if the shop closes, and the check after it then ends the pass.
		while (CampShop.Current != null && ShopWorth.AfterJob is { Finished: false } && waited < 240)
		{ await ToSignal(tree.CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout); waited += 0.1; }
		shop = CampShop.Current;
		if (shop == null) return;
		if (ShopWorth.AfterJob is { } shopJob)
			GD.Print($"Shop worth after next: {shopJob.Done} of {shopJob.Total} replays, {waited.ToString("0.0", CultureInfo.InvariantCulture)} s in all");
		GD.Print($"Shop worth: {_run.Species.Name}, turn {_run.State.Turn}, {(shop.Race?.Race.Name)}: "
			+ $"{(ShopWorth.Took is { } took ? took.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) : "?")} s for the replays "
			+ $"({ShopWorth.Job?.Done} of {ShopWorth.Job?.Total}, {ShopWorth.Job?.Runs} runs a skill; {ShopWorth.Workers} worker threads, {(ShopWorth.Threaded ? "threaded" : "a tick at a time")})");
		await ToSignal(tree.CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);
		Shot("shop");
		// The first skill marked NEVER that is not learned yet, then back to the top row.
		ShopJudgement firstNever = shop.Judged.FirstOrDefault(j => j.Never && !j.Item.Learned);
		if (firstNever != null) { shop.ShowRow(firstNever.Item.Key); await ToSignal(tree.CreateTimer(0.4), SceneTreeTimer.SignalName.Timeout); Shot("shop-never"); shop.ShowRow(shop.Judged[0].Item.Key); await ToSignal(tree.CreateTimer(0.3), SceneTreeTimer.SignalName.Timeout); }
		// A keyword card from the top five rows, a terrain word if there is one.
		List<KeywordLink> links = shop.Judged.Take(5).Select(j => shop.RowOf(j.Item.Key)).Where(r => r != null)
			.SelectMany(r => r.FindChildren("*", "", true, false).OfType<KeywordLink>())
			.Where(l => l.Id is not "white-skill" and not "gold-skill").ToList();
		KeywordLink link = links.FirstOrDefault(l => l.Id is "run" or "swim" or "flight") ?? links.FirstOrDefault();
		if (link != null) { link.Open(); await ToSignal(tree.CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout); Shot("shop-card"); KeywordCards.Close(); await ToSignal(tree.CreateTimer(0.3), SceneTreeTimer.SignalName.Timeout); }
		// The worth card, preferring a link that carries a context.
		KeywordLink worthLink = shop.FindChildren("*", "", true, false).OfType<KeywordLink>()
			.Where(l => l.Id == "worth").OrderBy(l => l.Context == null ? 1 : 0).FirstOrDefault();
		if (worthLink != null) { worthLink.Open(); await ToSignal(tree.CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout); Shot("shop-worth-card"); KeywordCards.Close(); }
		// The program exits only on a pass that writes shots to a folder.
		if (_shotDir != null) tree.Quit(0);
	}

	// The skills a policy bought, popped up one above another over the keeper.
	void ShowBotPurchases(IReadOnlyList<SkillPurchase> bought)
	{
		if (_keeper == null) return;
		for (int i = 0; i < bought.Count; i++)
			Pop(_keeper.Position - new Vector2(60, _keeper.Height + 40 + 34 * i),
				bought[i].Name.ToUpperInvariant(), new Color("ffc83d"), CareerTheme.Label);
	}

	// Recognises the command-line switch that asks for a signature checkpoint
	// demo, and says whether it was this one.
	bool ParseSignatureArg(string arg)
	{
		if (arg != "--demo-signature-check") return false;
		_demoSignatureCheck = true;
		return true;
	}

	/// <summary>The checkpoint this screen should show: the one the turn that
	/// just came in judged, or the newest one the reports or the load
	/// remembered - only if it belongs to the current turn and has not been
	/// shown yet.</summary>
	SignatureCheck PendingSignatureCheck(TurnReport report)
	{
		if (_run.IsOver || !_run.SignatureLevelsOn) return null;
		SignatureCheck check = report?.SignatureCheck
			?? (_reports.Count > 0 ? _reports[^1].SignatureCheck : null)
			?? _loadedCheck;
		// A checkpoint is returned only once per turn. _signatureShown records the turn already
		// played, so a later Refresh on the same turn gets null.
		return check is { Turn: var turnNo } && turnNo == _run.State.Turn && turnNo != _signatureShown ? check : null;
	}

	/// <summary>On load, keeps the checkpoint the last report recorded when it
	/// belongs to the current turn and the run's last choice was a turn.</summary>
	void LoadedSignatureCheck()
	{
		if (_reports.Count == 0 || _reports[^1].SignatureCheck is not { Turn: var t } check
			|| t != _run.State.Turn) return;
		// The check is kept only if the last choice was a turn. A load after some other choice
		// does not bring the checkpoint back.
		if (_run.Choices.Count == 0 || !CareerRun.IsTurn(_run.Choices[^1])) return;
		_loadedCheck = check;
	}

	/// <summary>For the demo: the newest checkpoint the run's state holds.</summary>
	SignatureCheck DemoSignatureCheck()
		=> _run.State.SignatureChecks is { Length: > 0 } checks ? checks[^1] : null;

	void PlaySignatureCheck(TurnReport report, Action then, SignatureCheck demo = null)
	{
		SignatureCheck check = demo ?? PendingSignatureCheck(report);
		SignatureInfo sig;
		// With no checkpoint, or no look for this species and level, the caller goes straight on
		// and the screen is never marked busy.
		if (check == null || (sig = SignatureLook.For(_pack, _run.Species, _content.Scenario.Rules, check.Level)) == null)
		{ then(); return; }
		// This is set before any animation, so a second call during the flash or the dialogue does
		// not replay the checkpoint.
		_signatureShown = check.Turn;
		_busy = true;
		GD.Print($"Signature checkpoint turn {check.Turn}: {check.Fans}/{check.Need} fans, {(check.Up ? "up to" : "stays at")} Lv {check.Level}");
		// A level that stays goes straight to Chansey; a level up gets the flash first.
		if (!check.Up) { ChanseyOnCheckpoint(check, sig, then); return; }
		// The level's pips under the flash, lit in a pale gold over a deep amber.
		SignaturePips pips = new()
		{
			Level = check.Level,
			Pip = 26, Flash = 1f,
			Lit = new Color("fff3c4"),
			Dim = new Color(0.25f, 0.17f, 0f, 0.45f),
			Rim = new Color("3a2600"),
		};
		// The signature's name over the step from the old level to the new one.
		CampCoachFlash line = new()
		{
			Title = GameText.Name(sig).ToUpperInvariant(),
			Sub = SignatureLook.LevelText(check.Level - 1).ToUpperInvariant()
				+ "  ▶  " + SignatureLook.LevelText(check.Level).ToUpperInvariant(),
			Band = new Color("e8a800"), Under = pips,
			// Full length on an attended pass, quicker under a policy.
			Pace = _policy == null ? 1d : Math.Clamp(BeatSeconds / 2.4, 0.45, 1d),
			Faces = new[] { new CampCoachFace(_run.Species, _run.Start.Shiny, true, false) }
		};
		// When the pips come in, a twinkle plays and their flash fades out.
		line.UnderIn += () =>
		{
			// The twinkle and the fade start together when the pips enter. The fade runs Flash
			// from 1 to 0 over 0.6 s.
			CampSound.Sfx("_UNK_DUN_Twinkle", 1.35f, -3f, 0.03);
			pips.CreateTween().TweenMethod(Callable.From((float v) => pips.Flash = v), 1f, 0f, 0.6);
		};
		line.Done += () =>
		{
			_racer.Beat(0, "Hop", "Idle");
			ChanseyOnCheckpoint(check, sig, then);
		};
		AddChild(line);
		// The flash shot is timed at 0.8 s into the flash. It does not wait for any signal from
		// the flash.
		if (_shotDir != null)
			GetTree().CreateTimer(0.8).Timeout += () => Shot($"t{check.Turn:00}-signature-flash");
	}

	/// <summary>Chansey's half of the checkpoint: she speaks the outcome with
	/// chips for the level and the fans, and the caller goes on once her
	/// dialogue closes.</summary>
	void ChanseyOnCheckpoint(SignatureCheck check, SignatureInfo sig, Action then)
	{
		// Fan counts with thousands grouping.
		static string N(int m) => m.ToString("N0", CultureInfo.InvariantCulture);
		const string level = "level";
		RaceRules rules = _content.Scenario.Rules;
		KeywordArgs args = new KeywordArgs()
			.Set("racer", GameText.Name(_run.Species))
			.Set("skill", GameText.Name(sig))
			.Set(level, check.Level.ToString(CultureInfo.InvariantCulture));
		SignatureCheckpoint next = _content.Scenario.SignatureLevels?.From(check.Turn + 1);
		// When the level stays, this line is replaced in the else branch below.
		string line = check.Up ? GameText.Format("talk.sig.up", args) : null;
		string detail = null;
		List<CampChip> chips = [];
		string grew;
		if (check.Up)
		{
			// The new level's rule as the detail, the step between levels as a
			// chip, and below it the fans the next level needs - or, past the
			// last one, the fans gathered.
			detail = SignatureLook.Line(sig, rules);
			chips.Add(new CampChip(SignatureLook.LevelText(check.Level - 1).ToUpperInvariant()
				+ " → " + SignatureLook.LevelText(check.Level).ToUpperInvariant(), SignatureLook.Gold, true));
			// Past level 5, or with no later checkpoint, there is no next target to name, so the
			// fans gathered are shown instead.
			grew = check.Level < 5 && next != null
				// Trailing full stops and spaces stripped, in any script.
				? GameText.Format("signature.check.next", new KeywordArgs()
					.Set("fans", N(next.Fans)).Set("date", _run.Date(next.Turn))
				).TrimEnd('.', '。', ' ')
				: GameText.Format("talk.sig.fans", new KeywordArgs().Set("fans", N(check.Fans)));
			chips.Add(new CampChip(grew, TalkLook.Ink) { Soft = true, Rim = TalkLook.KeyRim });
		}
		else
		{
			// A check that stays names the date of the next one, or on the last
			// level the missed-last line, with the fans against the need.
			line = next != null && check.Level < 5
				? GameText.Format("signature.check.missed", args
					.Set("date", _run.Date(next.Turn)))
				: GameText.Format("signature.check.missed-last", args);
			chips.Add(new CampChip(GameText.Format("signature.check.fans", new KeywordArgs()
				.Set("fans", N(check.Fans)).Set("need", N(check.Need))), CareerTheme.Muted));
		}
		Species chansey = _pack.FindSpecies("chansey");
		CampDialogue diag = new()
		{
			Speaker = chansey,
			Name0 = chansey != null ? GameText.Name(chansey) : "",
			Title = GameText.Get("signature.check.title"),
			Detail = detail,
			Color = new Color("f7a8c8"),
			AutoAfter = BotWait is { } botWait
				? (double?)(botWait * 1.6d) : null
		};
		_fx.AddChild(diag);
		diag.Say(line, chips);
		// The nurse hops and Chansey cries as she speaks.
		if (_nurse != null)
			_nurse.Beat(1, "Hop", "Idle");
		if (chansey != null)
			CampSound.Cry(chansey, 1f, -6f);
		if (_shotDir != null)
			diag.Said += () => GetTree().CreateTimer(0.3).Timeout += () => Shot($"t{check.Turn:00}-signature-{(check.Up ? "up" : "missed")}");
		// The caller continues only once the dialogue has closed. On a level up that is after both
		// the flash and the talk.
		diag.Closed += () => { Refresh(); then(); };
	}

	/// <summary>Forgets the wild, chased and hatching mons, the wild spot and
	/// the controls that went with them.</summary>
	void ResetWild()
	{
		_wildMon = _chaseMon = _hatchMon = null;
		_wildSpot = null;
		_wildTag = _wildHit = _eggSpot = null;
		_notices = null;
	}

	// Whether two wild spots are the same mon at the same facility.
	static bool SameWild(WildSpot a, WildSpot b)
		=> a != null && b != null && a.Species == b.Species && a.Facility == b.Facility && a.Level == b.Level
			&& a.Shiny == b.Shiny;

	// The trail slot after the last partner, or just past the trail's end when
	// the partners fill it.
	static Vector2 WildSpotAt(int fi, int partners)
	{
		Vector2[] spots = CampLayout.Trails[fi].Slots;
		// The index is clamped so a full trail never reads past its last slot. With 4 slots and 4
		// or more partners, the mon takes slot 3 pushed 30 right and 10 down.
		Vector2 at = CampLayout.ToScreen(spots[Math.Min(partners, spots.Length - 1)]);
		return partners < spots.Length ? at : at + new Vector2(30, 10);
	}

	void RefreshWild(int[] bySpot)
	{
		WildSpot want = _preview?.Wild;
		// The wild mon stands at the slot after its facility's last partner and
		// idles there for as long as the facility carries one.
		if (_wildMon != null && !SameWild(_wildSpot, want))
		{
			// The spot changed: a mon that was being chased is kept for the
			// chase, any other goes.
			if (_chasing is { } left && _chaseMon == null && _wildSpot is { } chased
				&& chased.Species == left.Species && chased.Facility == left.Facility)
				_chaseMon = _wildMon;
			else _wildMon.QueueFree();
			_wildMon = null;
			_wildTag?.QueueFree(); _wildHit?.QueueFree();
			_wildTag = _wildHit = null;
		}
		_wildSpot = want;
		if (want == null) return;
		int fi = Array.FindIndex(_content.Rules.Facilities, f => f.Key == want.Facility);
		// A facility with no trail on the layout shows no wild mon, though _wildSpot is still set
		// to it.
		if (fi < 0 || fi >= CampLayout.Trails.Length) return;
		Vector2 at = WildSpotAt(fi, bySpot[fi]);
		Species sp = SpeciesOrNull(want.Species);
		// An unknown species likewise shows nothing and leaves _wildMon null.
		if (sp == null) return;
		// An existing mon is reused and only moved. The pop-in below plays only for a mon made on
		// this call.
		bool created = _wildMon == null;
		if (created)
		{
			_wildMon = CampMon.Make(sp, want.Shiny);
			_mons.AddChild(_wildMon);
		}
		_wildMon.Position = at;
		_wildMon.Beat(0, 2, "Idle", "Idle");
		// A newly arrived mon pops in with a hop and an exclaim, unless the
		// screen is busy.
		if (created && want.New && !_busy)
		{
			_wildMon.Scale = new Vector2(0.2f, 0.2f);
			_wildMon.CreateTween().TweenProperty(_wildMon, "scale", Vector2.One, 0.3)
				.SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
			_wildMon.Beat(0, "Hop", "Idle");
			CampSound.Sfx("EVT_Emote_Exclaim", 1f, -8f);
		}
		_wildTag?.QueueFree(); _wildHit?.QueueFree();
		// The tag takes the colour of the mon's rarity tier, washed lighter when
		// white text would be needed on it, and reads the mon's word and level
		// over how many turns it stays.
		Color tagFill = CareerWildLook.Tier(want.Rarity, want.Shiny);
		// Only fills that would need white text are lightened, so the label can use dark text on
		// every tier.
		if (CareerTheme.TextOn(tagFill) == Colors.White) tagFill = CareerTheme.FillFor(tagFill, null);
		PanelContainer tag = new() { MouseFilter = MouseFilterEnum.Ignore };
		tag.AddThemeStyleboxOverride("panel", CareerTheme.Box(tagFill, null, 7, 2));
		HBoxContainer tagCol = HBox(5);
		tag.AddChild(tagCol);
		// A promised mon uses the lure's word; any other the plain or shiny wild word.
		string word = WildSource.IsPromise(want.Source) ? CareerLureLook.Word(want.Source, want.Shiny)
			: GameText.Get(want.Shiny ? "camp.word.shiny" : "camp.wild.word");
		tagCol.AddChild(CareerTheme.Text(
			GameText.Format("camp.wild.tag", CampExplain.Args(("word", word), ("level", want.Level))),
			CareerTheme.Label, 13, CareerTheme.TextOn(tagFill)));
		tagCol.AddChild(CareerTheme.Text(
			want.TurnsLeft <= 1 ? GameText.Get("camp.wild.last-turn") : GameText.Format("camp.wild.stays", want.TurnsLeft),
			CareerTheme.LabelSemi, 12, CareerTheme.TextOn(tagFill)));
		// The tag goes to index 0 and the hover area to index 1, so both sit under every other HUD
		// control and the hover area sits over the tag.
		_hud.AddChild(tag); _hud.MoveChild(tag, 0);
		_wildTag = tag;
		// A hover area over the mon, a little above its head, for the tooltip;
		// the tag is placed clear of the hint bubbles already on screen.
		float head = _wildMon.Height;
		// The bubble rects are taken once. Later calls to place after a resize avoid these same
		// rects, not any bubbles added since.
		Rect2[] bangs = _fx.GetChildren(false).OfType<HintBubble>()
			.Where(b => !b.IsQueuedForDeletion()).Select(b => b.Reach).ToArray();
		Control hit = new()
		{
			MouseFilter = MouseFilterEnum.Pass,
			Position = at - new Vector2(30, head + 34),
			Size = new Vector2(60, head + 40)
		};
		// Placed now and again whenever the tag changes size.
		Action place = () => CareerHints.Cluster(hit, tag,
			new Vector2(hit.Size.X * 0.5f, tag.Size.Y + 8), bangs);
		tag.Resized += place;
		place();
		_hud.AddChild(hit); _hud.MoveChild(hit, 1);
		// The tooltip closure keeps this spot, so it still describes this mon after _wildSpot
		// moves on.
		WildSpot spot = want;
		CampTip.Attach(hit, () => CareerKeyTips.For(spot.Species, spot.Facility, spot.Source));
		_wildHit = hit;
	}
}
