using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;
using TorsaTec.Career;

namespace TorsaTec.Game;

// Before a stretch of the week there is a small scene, and this is it on the
// full screen. A framed portrait, who it is, the choices, and what the last
// one did. Click or number keys; space carries on.
public partial class CareerEventPanel : CareerMoment
{
    public EventOffer Offer;

    public event Action<EventResult> Answered;
    public EventResult Result { get; private set; }

    // A wide stage.
    protected override float Width => Wide(960);

    private CareerBar _bondBar;
    private Label _bondValue;
    private VBoxContainer _choiceList;
    private VBoxContainer _foot;
    private readonly List<CareerCard> _choices = new();

    // Outcome lines and stretch rows per choice: at the result, everything but
    // the chosen line is dimmed (the branch roulette), and the stretches go.
    private readonly List<List<Control>> _outcomeLines = new();
    private readonly List<List<Control>> _jumpRows = new();

    protected override void Build(VBoxContainer col)
    {
        // Who offers it, and when.
        var who = Box(true, 14);
        col.AddChild(who);
        var kind = CareerTheme.Chip(KindText(), KindColor(), 15, null, 10);
        kind.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        who.AddChild(kind);
        var title = CareerTheme.Text(Offer.Title.ToUpperInvariant(), CareerTheme.Display, 34);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        title.ClipText = true;
        who.AddChild(title);
        var when = CareerTheme.Text(
            GameText.Format("moment.after-turn", new KeywordArgs().Set("turn", Offer.Turn.ToString())),
            CareerTheme.Label, 15, CareerTheme.Muted);
        when.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        who.AddChild(when);

        var body = Box(true, 20);
        col.AddChild(body);

        var (art, frame) = SpeakerArt();
        body.AddChild(Portrait(art, frame, 112));

        var text = Box(false, 6);
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        body.AddChild(text);

        var name = Box(true, 12);
        text.AddChild(name);
        name.AddChild(CareerTheme.Text(Offer.Speaker.Name.ToUpperInvariant(), CareerTheme.Label, 19,
            CareerTheme.Readable(frame)));
        if (Offer.Speaker.Partner >= 0 && Offer.Speaker.Partner < Run.Deck.Count)
            // The bond a line reads off — a partner's story is about the bond.
            name.AddChild(BondGauge(Offer.Speaker.Partner));

        text.AddChild(Para(Offer.Text, CareerTheme.LabelSemi, 23));

        _choiceList = (VBoxContainer)Box(false, 10);
        col.AddChild(_choiceList);
        foreach (var c in Offer.Choices)
        {
            var card = ChoiceCard(c);
            _choiceList.AddChild(card);
            _choices.Add(card);
        }

        // What the last choice did lands in its place, once there is one.
        _foot = (VBoxContainer)Box(false, 10);
        col.AddChild(_foot);
        _foot.AddChild(Conditions());
    }

    private string KindText() => Offer.Kind switch
    {
        "chain" => ChainStep() is var (step, of)
            ? GameText.Format("moment.kind.chain-step", new KeywordArgs().Set("step", step.ToString()).Set("of", of.ToString()))
            : GameText.Get("moment.kind.chain"),
        "partner" => GameText.Get("moment.kind.partner"),
        "racer" => GameText.Name(Run.Species).ToUpperInvariant(),
        "stone" or "trade" or "friendship" => GameText.Get("moment.kind.evolution"),
        _ => GameText.Get("moment.kind.event"),
    };

    private Color KindColor() => Offer.Kind switch
    {
        "chain" or "partner" => CareerTheme.Accent,
        "stone" or "trade" or "friendship" => CareerTheme.Gem,
        _ => CareerTheme.FrameMid,
    };

    // "CHAPTER · 1 OF 3" for a chain whose last beat you are reading.
    private (int, int)? ChainStep()
    {
        foreach (var chain in Run.Content.Events.Chains.Values.Concat(Run.Content.Events.LineChains.Values))
        {
            // A match gives a 1-based step. For example, the third beat of a four-beat chain reads
            // step 3 of 4. The first chain that holds the key wins.
            var i = Array.FindIndex(chain, e => e.Key == Offer.Key);
            if (i >= 0) return (i + 1, chain.Length);
        }
        return null;
    }

    // Whoever is talking: a partner in its portrait over its specialty's colour,
    // a rival over the rival yellow, any other species over the colour of its
    // first type, and a scene that names no one over the plain frame colour.
    private (Texture2D, Color) SpeakerArt()
    {
        var s = Offer.Speaker;
        // The partner index is range-checked against the deck before it is used. A speaker outside
        // that range falls through to the species or plain-frame art.
        if (s.Kind == SpeakerKind.Partner && s.Partner >= 0 && s.Partner < Run.Deck.Count)
            return (CareerArt.Portrait(Run.Partner(s.Partner)),
                CareerTheme.StatColors[(int)Run.PartnerSpecialty(s.Partner).Stat]);
        if (s.Species != null && Find(s.Species) is { } sp)
        {
            var yours = s.Kind == SpeakerKind.Racer;
            return s.Rival
                ? (CareerArt.Portrait(sp, s.Shiny), CareerRival.Yellow)
                : (CareerArt.Portrait(sp, yours && Run.Start.Shiny), CareerTheme.TypeColor(sp.Types[0]));
        }
        return (null, CareerTheme.FrameMid);
    }

    // The bond as a bar and a number, coloured by where it stands against the
    // point where it starts to help training.
    private Control BondGauge(int partner)
    {
        var b = Run.Content.Partners.Bond;
        var trust = Run.State.Bonds[partner];
        var row = Box(true, 6);
        row.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var tag = CareerTheme.Text(GameText.Get("moment.bond"), CareerTheme.Label, 14, CareerTheme.Muted);
        tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(tag);
        _bondBar = new CareerBar { CustomMinimumSize = new(120, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        _bondBar.Set(trust, b.Max, CareerTheme.BondColor(trust, b.BondTrainingAt, b.Max));
        row.AddChild(_bondBar);
        _bondValue = CareerTheme.Text(trust.ToString(), CareerTheme.Data, 16);
        row.AddChild(_bondValue);
        return row;
    }

    private CareerCard ChoiceCard(EventChoice c)
    {
        var card = new CareerCard();
        var lines = new List<Control>();
        _outcomeLines.Add(lines);
        var jumps = new List<Control>();
        _jumpRows.Add(jumps);

        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        foreach (var (name, value) in new[] { ("left", 16), ("right", 16), ("top", 9), ("bottom", 10) })
            pad.AddThemeConstantOverride("margin_" + name, value);
        card.AddChild(pad);

        var row = Box(true, 14);
        pad.AddChild(row);

        // The key is the pad's button legend: what this choice is, and where to
        // point it. One digit per choice — there are never more than a few.
        var key = (c.Index + 1).ToString();
        var legend = CareerTheme.Chip(key, CareerTheme.Accent, 19, CareerTheme.OnAccent, 10, CareerTheme.Data);
        legend.CustomMinimumSize = new(38, 0);
        legend.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(legend);

        var main = Box(false, 3);
        main.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(main);
        main.AddChild(CareerTheme.Text(c.Label, CareerTheme.Label, 23));

        foreach (var o in c.Outcomes)
        {
            var line = Box(true, 8);
            main.AddChild(line);
            lines.Add(line);
            if (c.Random)
            {
                var chance = CareerTheme.Chip(o.Chance + "%", CareerTheme.FrameMid, 15, CareerTheme.Ink, 6, CareerTheme.Data);
                chance.CustomMinimumSize = new(52, 0);
                chance.SizeFlagsVertical = SizeFlags.ShrinkBegin;
                line.AddChild(chance);
            }
            if (o.Item != null)
                // The stone it may set you up with: the same artwork wherever a
                // stone is offered, not just named in a sentence.
                line.AddChild(new CareerItemIcon
                {
                    Item = o.Item, Kind = "stone",
                    CustomMinimumSize = new(26, 26), SizeFlagsVertical = SizeFlags.ShrinkCenter,
                });
            line.AddChild(Rich(o.Summary, 20, CareerTheme.Muted));
            if (o.Evolves != null && Find(o.Evolves) is { } to)
            {
                // What that jump is worth, before you choose it: the numbers the
                // card sums when you go.
                var jump = Run.EvolutionJump(Run.Species, to);
                // A jump that adds nothing in total gets no row, so only evolutions that are worth
                // something show their numbers.
                if (Total(jump) > 0)
                {
                    var stretch = JumpRow(jump, happened: false);
                    main.AddChild(stretch);
                    jumps.Add(stretch);
                }
            }
        }

        // Index is copied into a local so that each handler keeps its own choice.
        int index = c.Index;
        card.Chosen += () => { if (Interactive) Answer(index); };
        // Hover lighting stops once a result is shown, so the picked card stays lit.
        card.Hovered += (on) => { if (Interactive && Result == null) Light(on ? index : -1); };
        return card;
    }

    // Show the hover at the seat. The moment keeps both the cursor and the pad,
    // and a choice should light up wherever the last input came from.
    public void Light(int index)
    {
        for (var i = 0; i < _choices.Count; i++)
        {
            _choices[i].Hot = i == index;
        }
    }

    // Choose: apply it, and redraw the card as a result — but stay on the
    // moment, so what changed can be read. Accept is what carries on, and only
    // then does it close.
    public void Answer(int index)
    {
        // This guard makes answering a one-shot. A second click, a key press, or an out-of-range
        // index after the first answer does nothing, so ChooseEvent runs once per moment.
        if (Result != null || index < 0 || index >= _choices.Count) return;

        Result = Run.ChooseEvent(index);
        // Listeners hear about the result before the card is redrawn, and Result is already set
        // when they run.
        Answered?.Invoke(Result);
        ShowResult(index);
    }

    private void ShowResult(int index)
    {
        // The unchosen cards go first: this title is the whole screen now, and
        // a crowd of choices around a result is noise.
        for (int i = 0; i < _choices.Count; i++)
        {
            if (i == index) continue;
            // Each unchosen card is removed from the list straight away as well as queued for
            // freeing. QueueFree alone would leave it laid out until the end of the frame.
            _choiceList.RemoveChild(_choices[i]);
            _choices[i].QueueFree();
        }

        var card = _choices[index];
        card.Hot = true;
        // The chosen card is forced hot and enabled so that it reads as the selected one. Its
        // Hovered handler no longer changes the lighting once Result is set.
        card.SetEnabled(true);

        // _jumpRows and _outcomeLines are indexed by the card's position. This matches the index
        // Answer receives, because both lists are filled in the same order as _choices in Build.
        foreach (var row in _jumpRows[index]) row.QueueFree();   // the stretch (and its icon) become the changes below

        // The roll that decided the outcome is read back from the event log, matched by this
        // offer's turn and key. LastOrDefault takes the newest entry if the same key was logged
        // more than once that turn. With no record, or a negative outcome index, no line is
        // dimmed.
        var record = Run.State.Events.LastOrDefault(x => x.Turn == Offer.Turn && x.Key == Offer.Key);
        var lines = _outcomeLines[index];
        // Dimming only means something when the choice had more than one outcome line. The
        // record's Outcome is compared against line positions, so it relies on lines having been
        // added in the same order as c.Outcomes.
        if (lines.Count > 1 && record != null && record.Outcome >= 0)
        {
            for (int i = 0; i < lines.Count; i++)
                lines[i].Modulate = new Color(1, 1, 1, i == record.Outcome ? 1 : 0.3f);
        }

        // The previous footer, holding the conditions, is queued for freeing and then rebuilt
        // below with the result, chips and a fresh conditions row.
        foreach (Node child in _foot.GetChildren()) child.QueueFree();
        var r = Result;

        // The bond moves where you can see it moving.
        if (_bondBar != null && _bondValue != null)
        {
            var b = Run.Content.Partners.Bond;
            var trust = Run.State.Bonds[Offer.Speaker.Partner];
            _bondBar.Set(trust, b.Max, CareerTheme.BondColor(trust, b.BondTrainingAt, b.Max));
            _bondValue.Text = trust.ToString();
        }

        var buttons = Box(true, 14);
        _foot.AddChild(buttons);
        var takeaway = Para(r.Text.Length > 0 ? r.Text : GameText.Get("moment.done"), CareerTheme.LabelSemi, 23);
        takeaway.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        buttons.AddChild(takeaway);
        var go = new Button
        {
            Text = GameText.Get("moment.continue"),
            CustomMinimumSize = new(200, CareerTheme.Tap(52)),
            TooltipText = GameText.Get("moment.continue-tip"),
        };
        go.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Close only happens while the moment is still interactive, the same gate the keyboard
        // path uses.
        go.Pressed += () => { if (Interactive) Close(); };
        buttons.AddChild(go);

        // The change, as chips: the whole ledger of the turn.
        var chips = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        chips.AddThemeConstantOverride("h_separation", 8);
        chips.AddThemeConstantOverride("v_separation", 8);
        foreach (var chip in ResultChips(r))
            chips.AddChild(chip);
        if (chips.GetChildCount() > 0)
            _foot.AddChild(chips);

        // An evolution is the turn's story at chip height: the part the jump
        // sentence could not say.
        if (r.Evolution?.Jump is { } jump)
            _foot.AddChild(JumpRow(jump, happened: true));
        if (r.Item != null)
            _foot.AddChild(CareerFindLook.GiftRow(r.Item, r.Outcome.ItemName ?? r.Item, r.Use is { } u ? GameText.Name("species", u.To, u.ToName) : null));

        _foot.AddChild(Conditions());
    }

    // The whole result as chips: stats, energy, mood, skill points, bond,
    // hints, exp, friendship, style, conditions and evolutions. The sentence up
    // top says the same thing out loud; this is the picture.
    private IEnumerable<Control> ResultChips(EventResult r)
    {
        // The evolution jump, and a boosted partner's jump, each get their own row or chip further
        // down. Taking them out of the raw change first keeps those stat gains from being counted
        // twice. For example, a +12 speed change that includes a +10 jump shows here as +2.
        var change = WithoutJump(
            WithoutJump(r.Change, r.Evolution?.Jump), r.Partner is { } boosted ? CareerCardLook.BoostJump(boosted) : null);
        // Only the first five slots of the change are treated as stats, in the same order as
        // StatShort and StatColors.
        for (var i = 0; i < 5; i++)
        {
            if (change[i] != 0)
                yield return ChangeChip(CareerTheme.StatShort[i], CareerTheme.Signed(change[i]),
                    change[i] > 0 ? CareerTheme.StatColors[i] : CareerTheme.Bad, Colors.White);
        }
        if (r.EnergyChange != 0)
            yield return ChangeChip(GameText.Get("moment.chip.energy"), CareerTheme.Signed(r.EnergyChange),
                r.EnergyChange > 0 ? CareerTheme.Good : CareerTheme.Warn);
        if (r.MoodAfter != r.MoodBefore)
        {
            var mood = CareerTheme.MoodColor(r.MoodAfter);
            yield return ChangeChip(GameText.Get("moment.chip.mood"),
                (r.MoodAfter <= r.MoodBefore ? "▼" : "▲") + " " + Hud.MoodName(r.MoodAfter).ToUpperInvariant(),
                mood, CareerTheme.TextOn(mood));
        }

        var ink = CareerTheme.FrameMid;
        if (r.SkillPoints != 0)
            yield return ChangeChip(GameText.Get("moment.chip.skill-pts"), CareerTheme.Signed(r.SkillPoints), ink, CareerTheme.Ink);
        var outcome = r.Outcome;
        // The partner-bond chip uses the same deck-range check as Build. An out-of-range partner
        // index therefore never reaches Run.Partner.
        if (outcome.Bond != 0 && Offer.Speaker.Partner >= 0 && Offer.Speaker.Partner < Run.Deck.Count)
            yield return ChangeChip(
                GameText.Format("moment.chip.partner-bond",
                    new KeywordArgs().Set("partner", GameText.Name(Run.Partner(Offer.Speaker.Partner)).ToUpperInvariant())),
                CareerTheme.Signed(outcome.Bond), ink, CareerTheme.Ink);
        if (outcome.BondAll != 0)
            yield return ChangeChip(GameText.Get("moment.chip.bond-all"), CareerTheme.Signed(outcome.BondAll), ink, CareerTheme.Ink);
        if (outcome.Hint != 0 && outcome.HintSkill != null
            && Run.Pack.Skills.TryGetValue(outcome.HintSkill, out var hinted))
            yield return ChangeChip(GameText.Get("moment.chip.hint"), GameText.Name(hinted), ink, CareerTheme.Ink);
        // The lessons of the story, gold ones first.
        foreach (var gain in outcome.Story.OrderBy(h => h.Gold ? 0 : 1))
            yield return gain.Gold
                ? GoldChip(CareerCardLook.SkillName(Run.Pack, gain.Skill), gain.Levels)
                : ChangeChip(GameText.Get("moment.chip.hint"),
                    CareerCardLook.SkillName(Run.Pack, gain.Skill) + " +" + gain.Levels, ink, CareerTheme.Ink);
        if (r.Exp != 0)
            yield return ChangeChip(GameText.Get("moment.chip.exp"), CareerTheme.Signed(r.Exp), ink, CareerTheme.Ink);
        if (outcome.Friendship != 0)
            yield return ChangeChip(GameText.Get("moment.chip.friendship"), CareerTheme.Signed(outcome.Friendship), ink, CareerTheme.Ink);
        if (outcome.Style is { } style)
            yield return ChangeChip(CareerCoachLook.AptName(style).ToUpperInvariant(),
                $"{outcome.StyleFrom}▶{outcome.StyleTo}", CareerCoachLook.Pink, Colors.White);
        foreach (var id in r.Added)
        {
            // Added conditions with no entry in the content are skipped rather than shown without
            // a name.
            if (Run.Content.Events.Condition(id) is not { } info) continue;
            yield return ChangeChip(GameText.Get("moment.chip.got"), CareerShown.Shown(info).ToUpperInvariant(),
                info.Good ? CareerTheme.Good : CareerTheme.Bad);
        }
        foreach (var id in r.Cured)
            yield return ChangeChip(GameText.Get("moment.chip.cured"), Run.Content.Events.ConditionName(id).ToUpperInvariant(), CareerTheme.Good);
        if (r.Evolution is { } evo)
            yield return ChangeChip(GameText.Get("career.card.evolved-chip"),
                GameText.Format("career.card.evolved-into",
                    new KeywordArgs().Set("from", GameText.SpeciesName(Run.Pack, evo.From).ToUpperInvariant())
                        .Set("to", GameText.SpeciesName(Run.Pack, evo.To).ToUpperInvariant())),
                CareerTheme.Accent, CareerTheme.OnAccent);
        if (r.Partner is { } pe)
        {
            yield return ChangeChip(GameText.Get("career.card.evolved-chip"),
                GameText.Format("career.card.evolved-into",
                    new KeywordArgs().Set("from", GameText.SpeciesName(Run.Pack, pe.From).ToUpperInvariant())
                        .Set("to", GameText.SpeciesName(Run.Pack, pe.To).ToUpperInvariant())),
                CareerTheme.Accent, CareerTheme.OnAccent);
            if (pe.Boost > 0)
                yield return ChangeChip(CareerTheme.StatShort[(int)pe.Stat], CareerTheme.Signed(pe.Boost),
                    CareerTheme.StatColors[(int)pe.Stat], Colors.White);
        }
    }

    // The seats: the number keys, on the row or the keypad, answer the moment
    // in front of you; once answered, accept carries on.
    public override void _UnhandledInput(InputEvent e)
    {
        if (!Interactive) return;
        // Once answered, only accept is consumed here. Digits are then ignored, so a second number
        // key cannot pick a different choice. Answer would also refuse it, since Result is already
        // set.
        if (Result != null)
        {
            // After the answer, accept is what carries on — same key that every
            // reward and report is dismissed with.
            if (Controls.Accept(e))
            {
                GetViewport().SetInputAsHandled();
                Close();
            }
            return;
        }
        // Only fresh presses count. A held key's repeats carry Echo, and a release has Pressed
        // false. Without this check a held digit or its release would be read as a second answer.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;

        // Keycodes for the top-row digits are consecutive, so 1 maps to index 0 and 2 to index 1.
        // If that lands outside the choices, the same key is retried against the keypad digits,
        // which are also consecutive. Any other key gives a negative or too-large index and falls
        // through untouched.
        int index = (int)k.Keycode - (int)Key.Key1;
        if (index < 0 || index >= _choices.Count)
            index = (int)k.Keycode - (int)Key.Kp1;
        if (index >= 0 && index < _choices.Count)
        {
            GetViewport().SetInputAsHandled();
            Answer(index);
        }
    }
}
