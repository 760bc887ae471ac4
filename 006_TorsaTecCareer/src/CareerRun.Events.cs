/*
 * Turns event records into the text and buttons a player sees, and reads back what story hints a
 * past answer gave a partner. Offer is the main entry: ChoicesOf lists the buttons, TextEvolution
 * resolves which evolution each button talks about, and Fill swaps placeholders in every title,
 * story, label and outcome line. A button's position in ChoicesOf is the index stored on the
 * record as Choice and used in the button id, so Gifts and StoryGiven depend on ChoicesOf building
 * the same list in the same order. Outcomes and StoryFor split outcome chances so that story hints
 * gated on success appear as separate rows.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed partial class CareerRun
{
  /// <summary>
  /// For each evolution out of the current species, takes the first condition that fits the event
  /// kind; evolutions with no fitting condition are dropped. A stone condition matches its Item, or
  /// its HeldItem when Item is null, against the given item, and any stone matches when item is
  /// null. Friendship needs the racer's friendship to reach the required value. Any other kind
  /// gives an empty list.
  /// </summary>
  List<(string To, EvolutionCondition Condition)> EvolutionsFor(string kind, string? item) =>
    [.. Content.Evolutions.From(State.Species).Select(e => (
      e.To,
      Condition: e.Conditions.FirstOrDefault(c => kind switch
      {
        "stone" => IsStone(c) && (item is null || (c.Item ?? c.HeldItem) == item),
        "trade" => c.Kind == "trade",
        "friendship" => c.Kind == "friendship" && c.Friendship <= State.Friendship,
        _ => false
      }))).Where(x => x.Condition is not null).Select(x => (x.To, x.Condition!))];

  /// <summary>
  /// Chain steps are reported as "chain" whatever kind the event declares.
  /// </summary>
  string KindOf(EventInfo e) => Content.Events.IsChainStep(e.Key) ? "chain" : e.Kind;

  /// <summary>
  /// A "partner" speaker with no partner on the record (index below zero) falls through to the last
  /// arm and is looked up as a species named "partner". A rival speaker shows the rival racing that
  /// turn when there is one, else the event's stranger species, else a bare name.
  /// </summary>
  EventSpeaker Speaker(EventInfo e, EventRecord r) => e.Speaker switch
  {
    "racer" => new EventSpeaker(SpeakerKind.Racer, ShownSpecies.Key, RacerName, -1),
    "partner" when r.Partner >= 0 => new EventSpeaker(SpeakerKind.Partner, _partners[r.Partner].Key, PartnerName(r.Partner), r.Partner),
    "rival" => RivalOn(r.Turn) is { } rival
      ? new EventSpeaker(SpeakerKind.Stranger, rival.Species, rival.Line.Name, -1) { Rival = true, Shiny = rival.Shiny }
      : Pack.FindSpecies(e.Stranger ?? "") is { } stranger
        ? new EventSpeaker(SpeakerKind.Stranger, stranger.Key, StrangerName(e, CareerText.Name("species", stranger.Key, stranger.Name)))
        : new EventSpeaker(SpeakerKind.Stranger, null, StrangerName(e, e.Stranger ?? e.Speaker)),
    _ => Pack.FindSpecies(e.Speaker) is { } named
      ? new EventSpeaker(SpeakerKind.Stranger, named.Key, StrangerName(e, CareerText.Name("species", named.Key, named.Name)))
      : new EventSpeaker(SpeakerKind.Stranger, null, StrangerName(e, e.Speaker))
  };

  /// <summary>
  /// An event-specific speaker name, through its localized key, replaces the fallback whenever the
  /// event sets one.
  /// </summary>
  static string StrangerName(EventInfo e, string fallback) => e.SpeakerName is null ? fallback
    : CareerText.Content(CareerKeys.Event(e.Key, "speaker"), e.SpeakerName);

  string PartnerName(int partner) => CareerText.Name("species", _partners[partner].Key, _partners[partner].Name);

  // An evolution waiting at a crossroads carries its own pair of words.
  bool Evolving(EventRecord r) => r.Evolving is not null && Content.Events.Find(r.Key)?.Evolving is not null;

  /// <summary>
  /// Uses the evolving text key only when both the record and the event have an evolution waiting.
  /// Fill gets no evolution here, so {to}, {with} and {when} come out empty.
  /// </summary>
  string EventTitle(EventRecord r)
  {
    var e = Played(r);
    return Fill(Evolving(r) ? CareerText.Content(CareerKeys.Evolving(r.Key, "title"), e.Title) : CareerText.Content(CareerKeys.Event(r.Key, "title"), e.Title), r, null);
  }

  string EventStory(EventRecord r)
  {
    var e = Played(r);
    return Fill(Evolving(r) ? CareerText.Content(CareerKeys.Evolving(r.Key, "text"), e.Text) : CareerText.Content(CareerKeys.Event(r.Key, "text"), e.Text), r, null);
  }

  /// The label of a choice: the teaching label for a teaching, the evolve answer's own line for an evolution,
  /// else the choice's own.
  string ChoiceLabel(EventInfo e, EventRecord r, EventChoiceInfo choice, (string To, EvolutionCondition Condition)? evo) =>
    choice.Teaches is not null ? CareerText.Get("turn.teach.label")
      : Fill(ReferenceEquals(choice, e.Evolve)
          ? CareerText.Content(CareerKeys.EvolveChoice(r.Key, "label"), choice.Label)
          : CareerText.Content(CareerKeys.Choice(r.Key, Evolving(r), IndexOfRef(e.Choices, choice), "label"), choice.Label), r, evo);

  /// <summary>
  /// Matches by reference, not equality; gives -1 when the item is not in the array.
  /// </summary>
  static int IndexOfRef<T>(T[] list, T item) where T : class => Array.FindIndex(list, x => ReferenceEquals(x, item));

  /// <summary>
  /// Picks the text key by where the outcome sits: a teaching always uses the teach line, and an
  /// outcome that is not among the choice's Outcomes (index -1) uses the choice-level text key
  /// instead of an outcome key.
  /// </summary>
  string OutcomeLine(EventInfo e, EventRecord r, EventChoiceInfo choice, EventOutcomeInfo outcome, (string To, EvolutionCondition Condition)? evo)
  {
    if (choice.Teaches is not null) return TeachLine(r, choice);
    if (string.IsNullOrEmpty(outcome.Text)) return "";
    int index = choice.Outcomes is null ? -1 : IndexOfRef(choice.Outcomes, outcome);
    var key = ReferenceEquals(choice, e.Evolve)
      ? CareerKeys.EvolveChoice(r.Key, index >= 0 ? $"outcome.{index}.text" : "text")
      : index >= 0 ? CareerKeys.Outcome(r.Key, Evolving(r), IndexOfRef(e.Choices, choice), index)
      : CareerKeys.Choice(r.Key, Evolving(r), IndexOfRef(e.Choices, choice), "text");
    return Fill(CareerText.Content(key, outcome.Text), r, evo);
  }

  /// The buttons of an event: the evolve answer first — for a stone from the bag, else one per change whose
  /// conditions are met — then the event's own choices, then a teaching when one is offered.
  List<(EventChoiceInfo Choice, string? To, EvolutionCondition? Condition, string? Item)> ChoicesOf(EventInfo e, EventRecord r)
  {
    // Order matters: the evolve button comes first, so index 0 is the bag button when there is
    // one. The bag button replaces the per-evolution buttons; otherwise every eligible evolution
    // gets its own button sharing the same e.Evolve choice.
    var choices = new List<(EventChoiceInfo, string?, EvolutionCondition?, string?)>();
    if (e.Evolve is { Bag: true } bagLine && r.Item is not null && BagHolds(r.Item))
      choices.Add((bagLine, null, null, r.Item));
    else if (e.Evolve is not null)
      foreach (var (to, condition) in EvolutionsFor(e.Kind, r.Item))
        choices.Add((e.Evolve, to, condition, null));
    // The event's own choices follow in declared order, with no evolution target or item.
    choices.AddRange(e.Choices.Select(c => ((EventChoiceInfo)c, (string?)null, (EvolutionCondition?)null, (string?)null)));
    var teach = TeachChoice(e, r);
    if (teach is not null) choices.Add((teach, null, null, null));
    return choices;
  }

  // The evolve answer's bag recognition: an item the wild rules know as a stone.
  bool BagHolds(string item) => Content.WildRules.FindRule.Item(item) is { Kind: "stone" };

  (string To, EvolutionCondition Condition)? TextEvolution(string? to, EvolutionCondition? condition, string? bag)
  {
    // An explicit target wins. For a bag button the stone evolutions of the current species are
    // searched for the bag item; a default tuple (null Item1) means no match and gives null.
    if (to is not null) return (to, condition!);
    if (bag is null) return null;
    var stone = StoneEvolutions(State.Species).FirstOrDefault(x => x.Item3 == bag);
    return stone.Item1 is null ? null : (stone.Item1, stone.Item2);
  }

  /// <summary>
  /// Lists stones from answered bag events where button 0 was picked and no evolution is logged for
  /// that event key on that turn; one gift per such record.
  /// </summary>
  public IReadOnlyList<EventGift> Gifts => [.. State.Events.Where(r => r is { Answered: true, Choice: 0, Item: not null }
    && Content.Events.Find(r.Key)?.Evolve is { Bag: true } && BagHolds(r.Item!) && !State.Evolutions.Any(e => e.Event == r.Key && e.Turn == r.Turn))
    .Select(r => new EventGift(r.Turn, r.Key, r.Item!))];

  // A bag item's line: what it evolves the racer into, else that it is kept.
  string BagText(string item)
  {
    // Names the species the item evolves the racer into when EvolvesWith finds one; otherwise the
    // keep line is used.
    string it = ItemName(item, Content.WildRules.FindRule.Name(item));
    return EvolvesWith(item) is { } species ? CareerText.Format("turn.bag.evolves", ("item", it), ("racer", RacerName), ("to", CareerText.Name("species", species, Pack.GetSpecies(species).Name))) : CareerText.Format("turn.bag.keep", ("item", it));
  }

  /// <summary>
  /// Replaces every placeholder on each call; one that has no value for this record becomes an
  /// empty string.
  /// </summary>
  string Fill(string text, EventRecord r, (string To, EvolutionCondition Condition)? evo)
  {
    var table = Content.Evolutions;
    // The held item only matters for a trade; {with} stays empty for other kinds.
    var held = evo?.Condition is EvolutionCondition c ? c.HeldItem : null;
    var when = evo?.Condition is { Time: "day" } ? CareerText.Get("turn.event.when-day")
      : evo?.Condition is { Time: "night" } ? CareerText.Get("turn.event.when-night") : "";
    var race = RaceOn(r.Turn);
    if (text.Contains("{rival}"))
    {
      if (Rival is { } rival) text = text.Replace("{rival}", rival.Name);
      else
      {
        var e = Content.Events.Find(r.Key);
        var standIn = e?.SpeakerName is not null ? StrangerName(e, e.SpeakerName) : "";
        // A stand-in opening a sentence is capitalized; elsewhere it reads in lower case.
        text = StandInStart.Replace(text, m => m.Groups[1].Value + CareerText.Cap(standIn));
        text = text.Replace("{rival}", standIn.Length > 0 ? char.ToLowerInvariant(standIn[0]) + standIn[1..] : standIn);
      }
    }
    // A race without scenario info is shown by its raw key; {skill} is filled only for a skill the
    // pack knows.
    return text.Replace("{race}", race is null ? "" : Content.Scenario.RaceOf(race) is { } raceInfo ? CareerShown.Shown(raceInfo) : race.Key)
               .Replace("{placing}", race is null ? "" : CareerText.Ordinal(race.Placing))
               .Replace("{racer}", RacerName)
               .Replace("{partner}", r.Partner >= 0 ? PartnerName(r.Partner) : "")
               .Replace("{facility}", r.Partner >= 0 ? CareerShown.Shown(PartnerSpecialty(r.Partner)) : "")
               .Replace("{skill}", r.Skill is not null && Pack.Skills.ContainsKey(r.Skill) ? SkillName(r.Skill) : "")
               .Replace("{item}", r.Item is not null ? ItemName(r.Item, table.Name(r.Item)) : "")
               .Replace("{to}", evo.HasValue ? CareerText.Name("species", evo!.Value.To, Pack.GetSpecies(evo.Value.To).Name) : "")
               // A trade that names a held item gets its holding clause.
               .Replace("{with}", held is not null && evo?.Condition?.Kind == "trade"
                 ? CareerText.Format("turn.event.holding", ("item", ItemName(held, table.Name(held))))
                 : "")
               .Replace("{when}", when);
  }

  /// <summary>
  /// First race logged on that turn, or null when there was none.
  /// </summary>
  RaceRecord? RaceOn(int turn) => State.Races.FirstOrDefault(x => x.Turn == turn);

  EventOffer Offer(EventRecord r)
  {
    var e = Played(r);
    var records = ChoicesOf(e, r);
    var choices = records.Select((c, i) =>
    {
      var evo = TextEvolution(c.To, c.Condition, c.Item);
      var partnerTo = PartnerTo(r, c.Choice);
      // The Stays flag is passed on only when the record has an evolution waiting.
      var outcomes = Outcomes(e, r, c.Choice).Select(o => View(o.Outcome, r, c.To, c.Item, o.Chance, o.Story, partnerTo, c.Choice.Stays && r.Evolving is not null, c.Choice.Teaches)).ToArray();
      return new EventChoice(i, ChoiceLabel(e, r, c.Choice, evo), new ValueList<EventOutcomeView>(outcomes), $"{EventPrefix}{r.Key}:{i}");
    }).ToArray();
    // Counts earlier records with the same key: two earlier plays make this the third, so order is
    // 3.
    var order = State.Events.Count(x => x.Key == r.Key && x.Turn < r.Turn) + 1;
    return new EventOffer(r.Turn, r.Key, KindOf(e), EventTitle(r), EventStory(r), Speaker(e, r), new ValueList<EventChoice>(choices), order,
      Content.Events.IsChainStep(r.Key) ? 1 : Content.Events.MaxOf(e),
      e.MaxPlacing > 0 || e.MinPlacing > 0 ? RaceOn(r.Turn) : null);
  }

  /// A choice's outcomes with the story hints each carries: a hint gated on success splits every outcome by its
  /// chance into one that carries the hint and one that carries its fallback.
  List<(EventOutcomeInfo Outcome, int Chance, StoryHint[] Story)> Outcomes(EventInfo e, EventRecord r, EventChoiceInfo choice)
  {
    // Each outcome gives one row, or two when a success-gated hint exists; the two rows' chances
    // always sum to the outcome's chance.
    var (hints, split) = StoryFor(e, r, choice);
    var views = new List<(EventOutcomeInfo, int, StoryHint[])>();
    foreach (var o in choice.Each)
    {
      if (split is not var (level, second, fallback)) { views.Add((o, o.Chance, hints)); continue; }
      // Rounded share of the chance that carries the hint: chance 25 at level 50 gives
      // (1250+50)/100 = 13, leaving 12 for the fallback row. Level 0 gives 0, so only the fallback
      // row remains.
      int plain = (o.Chance * level + 50) / 100;
      if (plain > 0) views.Add((o, plain, [.. hints.Append(second).Where(h => h.Levels > 0)]));
      if (o.Chance - plain > 0) views.Add((o, o.Chance - plain, [.. hints, .. fallback]));
    }
    return views;
  }

  /// The story hints a choice carries from its partner's card, and the hint gated on the outcome's success
  /// together with its chance and fallback.
  (StoryHint[] Story, (int Chance, StoryHint Second, StoryHint[] Fallback)? Split) StoryFor(EventInfo e, EventRecord r, EventChoiceInfo choice)
  {
    // No hints when the event has no story choice or the partner index lies outside the cards.
    if (e.StoryChoice is not int k || r.Partner < 0 || r.Partner >= _cards.Length) return ([], null);
    // Told only when this choice is, by reference, the choice the event names as its story choice.
    var told = k >= 0 && k < e.Choices.Length && ReferenceEquals(e.Choices[k], choice);
    var hints = new List<StoryHint>();
    (int, StoryHint, StoryHint[])? split = null;
    // Card priority: the form this choice turns the partner into, then the evolving form, then for
    // answered or non-pending records the form before this record, else the current card.
    var to = PartnerTo(r, choice);
    // The card of the form the partner takes through this choice.
    var lead = to is not null ? CardOf(r.Partner, to, false)
      : r.Evolving is not null ? CardOf(r.Partner, r.Evolving, choice.Stays)
      : r.Answered || !ReferenceEquals(r, PendingRecord) ? CardOf(r.Partner, FormBefore(r.Partner, r))
      : _cards[r.Partner];
    // Non-gold hints are always kept; a gold second hint only when not told; a choice-gated gold
    // hint gives the hint when told, else its fallback. A success-gated hint becomes the split, a
    // later one replacing an earlier.
    foreach (var line in lead.Story.Where(x => x.On))
    {
      var hint = new StoryHint(line.Skill, line.Levels, line.Gold);
      var fallback = line.Fallback is not null && line.FallbackLevels > 0 ? new StoryHint[] { new(line.Fallback, line.FallbackLevels, false) } : [];
      if (!line.Gold) hints.Add(hint);
      else if (line.Second) { if (!told) hints.Add(hint); }
      else if (line.Gate == "choice") hints.AddRange(told ? new StoryHint[] { hint } : fallback);
      else if (line.Gate == "success") split = (line.Chance, hint, fallback);
      else hints.Add(hint);
    }
    // Drops hints with no levels; the split's hint is filtered later in Outcomes.
    return ([.. hints.Where(h => h is { Levels: > 0 })], split);
  }

  /// The story hints the first answered story event gave a partner, read back from its choice and outcome;
  /// empty when there is none.
  public IReadOnlyList<StoryHint> StoryGiven(int partner)
  {
    // Rebuilds the buttons and outcome rows of the first answered story event for this partner,
    // then reads the stored indexes back through them.
    var e2 = Content.Events;
    foreach (var r in State.Events)
    {
      if (r.Partner != partner || !r.Answered || e2.Find(r.Key) is not { StoryChoice: not null }) continue;
      var e = Played(r);
      var choices = ChoicesOf(e, r);
      // A stored choice past the rebuilt buttons ends the search with no hints.
      if (r.Choice >= choices.Count) break;
      var outcomes = Outcomes(e, r, choices[r.Choice].Choice);
      // Outcome indexes the split rows from Outcomes, not the choice's raw outcome list.
      return r.Outcome >= 0 && r.Outcome < outcomes.Count ? outcomes[r.Outcome].Story : [];
    }
    return [];
  }

  // Gold hints are listed first, then the rest.
  string StoryText(IReadOnlyList<StoryHint> story)
  {
    // The counts go to Format with each list; with no hints the result is an empty string.
    var gold = story.Where(h => h.Gold).ToList();
    var steps = story.Where(h => !h.Gold).ToList();
    var parts = new List<string>();
    if (gold.Count > 0) parts.Add(CareerText.Format("turn.story.gold", gold.Count, ("skills", yg(gold))));
    if (steps.Count > 0) parts.Add(CareerText.Format("turn.story.white", steps.Count, ("skills", yg(steps))));
    return string.Join(" ", parts);

    // The skills of some hints, listed.
    string yg(List<StoryHint> hints) => CareerText.List(hints.Select(h => SkillName(h.Skill)).ToList(), false);
  }
}
