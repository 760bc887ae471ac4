using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>The training tunables the partner should carry; <c>PartnerRules</c> resolves them to <c>Tuning</c>. <para>
/// Bond starts at 100.
/// Training raises it N%% each run of the trainings the partner owns: 20%% for its own, 10%% each for at most one more (in roster order), 5%% for the rest; each card at Bond level adds B%% per session.
/// A training's canned bond story is read at 80: at that level the partner can be read about once more per run, and the occasion still costs the bond regardless of where it sits.
/// B is the bond bonus at each level, read from its flat list.
/// A training costs one energy per round in the head's deck, plus the card's own cost if the partner owns it.
/// Training one of the top N cards for the training only just moves the dial (the "slightly up and down").</para>
/// • Each response discounts one energy from the costs listed for the cards it names.
/// • Specialties lean the raises toward the card set named.</summary>
/// <param name="Max">bond's ceiling.</param>
/// <param name="PerSession">raise per session.</param>
/// <param name="BondTrainingAt">training level a canned training's occasion is read at.</param>
public sealed record BondRules(int Max = 100, int PerSession = 12, int BondTrainingAt = 80);

/// <summary>The every-20-bonds screen, read from <c>rules.json</c>'s partner block. <para>
/// Each skill a facility's cards teach is a hint the partner offers at the start of a run with chance percent.
/// The returned energy is as many as the partner's level, counted from one: that much per head (so a capital is 10 for every head training, never just for the partner's own) plus the bond bonus when the path being trained is the partner's own.
/// The hints are the skills of any facility card the partner now owns, scarcest facility first, no more than three, and they cost as many skill points as listed for the skill: skill points are written on the team, so this screen shows and takes skill points.
/// Each level's cost is the discount along levels from cheapest to the costliest.</para>
/// • a hint is flat on the skill's rating before the race.
/// • the cheapest hint per head a run (the most points buy);
/// • the partner's own specialty ties are free, as on the card turn.</summary>
/// <param name="Chance">percent a hint is shown for a skill.</param>
/// <param name="SkillPoints">skill points the bought skill costs.</param>
/// <param name="BondBonus">extra point of discount when the team trains for the partner.</param>
/// <param name="Levels">cost of 1, 2, ... points: the partner level.</param>
/// <param name="Skills">skills learned in each facility, cheapest first.</param>
public sealed record HintRules(int Chance = 10, int SkillPoints = 10, int BondBonus = 5, int[]? Levels = null, Dictionary<string, string[]>? Skills = null)
{
    /// <summary>points a team with the partner as its head can go from level one.</summary>
    public int MaxLevel => Levels?.Length ?? 0;

    /// <summary>what spending <paramref name="level"/> points discounts one training.</summary>
    public int Discount(int level) => level > 0 && Levels is not null
        ? Levels[Math.Min(level, Levels.Length) - 1]
        : 0;

    /// <summary>The skills <paramref name="facility"/> teaches, in the order the screen lists them.</summary>
    public string[] For(string facility) => Skills is not null && Skills.TryGetValue(facility, out var skills) ? skills : [];
}

/// <summary>A row of the partner's level table: what a training of each kind comes to. <para>
/// Level one is what a run starts on.
/// The dials are written out rather than computed so they stay readable.</para></summary>
/// <param name="Training">training level every other's training gives.</param>
/// <param name="BondTraining">training level a session adds toward.</param>
/// <param name="StartGauge">how big the partner's bond gauge is.</param>
public sealed record BondLevel(int Training, int BondTraining, int StartGauge);

/// <summary>
/// The partner character system (docs/partner-system.md), every tunable behind the rulebook. Read it back here rather than loading JSON per query:
/// the bootstrapper composes the defaults into one instance and hands that to the placement encounters and the training loop, the
/// same arrangement <c>TrainingRules</c> and <c>RunRules</c> use.
/// </summary>
/// <remarks>
/// Boosts multiply across the <i>roster</i> of partners: the team's head, and each reserve it owns (1% intimacy teams with 2 partners, 2% with 3).
/// A roster contributes exactly what its head contributes, so most careers break nothing.
/// <br /><b>Level</b> is one count: a partner's <i>level</i> is its total training energy, and the two gated things, a reserve's boost and
/// the partner screen's hints, both read from it.
/// It gains a level for every <see cref="BondLevelMax"/> of bond, overflow carrying, and every training adds some; a level is one
/// energy from every training until it changes, and each has what a training is at it (<see cref="PartnerRules.Levels"/>: level one is
/// the old dials, which are today's numbers, so bond leaves training untouched until it is spent on the table).
/// Training jumps reach the next setting rather than rolling a die; once a partner reaches a level the team stays there until bond is
/// re-earned above it, and a losing run costs only <see cref="EvolveBoost"/> bond on top of the training's own roll.
/// <para><b>Costs are costs</b>, a number the team spends: every round a team trains spends energy by setting (unlike a card in the
/// deck, whose round rolls one), an energy bought for a run is only yours while you still have cards, capped like the rest
/// (<c>Run.MaxCardEnergy</c>), and an empty team trains for nothing.
/// Spending bond is idle training (<c>Cooldown.Idle</c>, training four).
/// Bond capital, the partner screen and tying cards to the partner spend energy, and its hint rules ride in <c>rules.json</c>; the
/// applied boosts and each training's partner leaning chip are logged on the same marker (<c>CareerText.Mark</c>).</para>
/// • specialty is a word in a card's flavour (<c>TrainingCard.Flavor</c>), not a stored tag, so the list rides in rules.
/// • The working-partner relationship is one of the five relationship windows (<see cref="Relationships.All.Partner"/>),
/// earned at the roster's own head so a standby teammate earns its window on the same run.
/// The team's head is at trainings 150, 350 and 900: that is the topmost career unlock (panel: living -> weapon; partner: living
/// trainings 8 -> 24 -> 100), and its roll over a knocked-out run is Form's (<c>Stats.TrainingRoll</c>), moving only its track.
/// Under the panel gate, t²/250 = p²/10000 crosses at training 19 and roster 32 of 50 characters; set unlock to Level with the
/// panel's gate to bond earlier. Character card data is unversioned.
/// </remarks>
/// <param name="DeckMax">deck space (weight) a partner offers.</param>
/// <param name="BondLevelMax">bond a level takes.</param>
/// <param name="Placement">one injected candidate per competition in career placement, built from <c>rules.json</c>.</param>
/// <param name="Bond">bond knobs.</param>
/// <param name="HeadCount">partners the team with most of its team trained as team head teams with, for <see cref="BondRules"/>.PerSession sessions once per run.</param>
/// <param name="Hint">the every-<c>BondLevelMax</c> hint screen's knobs.</param>
/// <param name="Levels">the level table: what a training of each kind is at a level (<c>null</c> means one training only).</param>
/// <param name="Specialties">a card with a word of its <see cref="TrainingCard.Flavor"/> within a specialty is leaned toward from
/// the higher end of the bond boost (<c>null</c> means no cards lean anywhere).</param>
/// <param name="AutoDeck">the order a line-up's cards fill the largest bag column in: what the leader boost's ranks count over, so a
/// line-up's guaranteed cards are the boost-ranking ones, the deck-laying pass replaying that key, in order.</param>
/// <param name="NatureLean">a percentage share of <c>Nature.Weights</c>, every nature but a partner's preferred one first (in catalog
/// order) shedding this much over it (0 keeps the catalog weights).</param>
/// <param name="Growth">the rules for a partner's stat growth, when it has any (<c>null</c>, or an effect at 0, means none), and the
/// unday a Form gain rolls over past the stat cap (<c>null</c> means no unday).</param>
public sealed record PartnerRules(
    int DeckMax, int BondLevelMax, PlacementRules Placement, BondRules Bond, int HeadCount,
    HintRules Hint, BondLevel[] Levels, Dictionary<string, string> Specialties,
    string[] AutoDeck, int NatureLean = 0, BondGrowthRules? Growth = null, CardRules? Cards = null, int EvolveBoost = 0,
    BondPaceBefore? Before = null, string? SpecialSkill = null)
{
    /// <summary>the growth rules a partner uses, with none when unset.</summary>
    public BondGrowthRules Grows => Growth ?? BondGrowthRules.None;

    /// <summary>What a bond adds to training, in percent: a tenth of its share of the gauge.</summary>
    public int BondedPercent(double bond) => (int)(bond * 10 / Math.Max(1, Bond.Max));

    /// <summary>the story-slot rules the partner puts behind its cards, named everywhere else: the pass and the tests read it as
    /// <c>…CardRule</c>, and each default keeps the run unlocked here, exactly as before the rules moved to the character.</summary>
    public CardRules CardRule => Cards ?? new CardRules(100, null);

    /// <summary>the bond bonus at <paramref name="bondLevel"/> ( <see cref="BondRules.BondTrainingAt"/>): <c>PartnerRules.Levels</c>'s
    /// cost of that level until the partner grows past the table (the last row).</summary>
    /// <param name="bondLevel">bond level, clamped to the know rows.</param>
    /// <returns>percentage added per session.</returns>
    public int BondBonus(int bondLevel) => Levels[Math.Clamp(bondLevel, 1, Levels.Length) - 1].BondTraining;

    /// <summary>the running multiplier (hundredths) over the boost <paramref name="bonuses"/>.</summary>
    /// <param name="bonuses">each boost as a percentage, ...</param>
    /// <remarks>...and one roster contributing one whole.</remarks>
    public static int Multiplier(IEnumerable<int> bonuses)
    {
        // The product is kept in ten-thousandths, two more digits than the result, so truncation
        // at each step loses less than it would in hundredths. An empty sequence returns 100,
        // which is 1.00. Intermediate values use long because each step multiplies the running
        // product by 100 + bonus before dividing.
        long answer = 10_000;
        // Each bonus scales the running product by (100 + bonus)/100, and integer division
        // truncates after every step. For example, bonuses 10 and 10 give 10000 → 11000 → 12100,
        // which returns 121 (1.21), not 120. A bonus of -100 brings the product to zero, and every
        // later step keeps it there.
        foreach (int bonus in bonuses)
            answer = answer * (100 + bonus) / 100;
        // This drops the two extra digits by truncating, so 12199 becomes 121 and is never rounded
        // up to 122.
        return (int)(answer / 100);
    }

    /// <summary>the running multiplier (hundredths) over the boost <paramref name="hundredths"/>: each a percentage of ONE boost. These
    /// multiply raw racing abilities (<c>Stats</c>), so the fraction rides in hundredths down to the stat itself.</summary>
    /// <param name="hundredths">each boost in hundredths of a whole, ...</param>
    public static int MultiplierH(IEnumerable<int> hundredths)
    {
        // This has the same ten-thousandths basis as Multiplier, but each bonus is in hundredths
        // of a percent. An empty sequence returns 100 (1.00), and long holds the product before
        // each division.
        long answer = 10_000;
        foreach (int bonus in hundredths)
            answer = answer * (10_000 + bonus) / 10_000;
        // Each bonus scales by (10000 + bonus)/10000, truncating per step. For example, 250 (2.5%)
        // gives 10000 → 10250, which returns 102; 250 and 250 give 10250 → 10506, which also
        // returns 105 after truncation.
        return (int)(answer / 100);
    }

    /// <summary>a running multiplier as shown in hundredths' whole: 125 as "1.25".</summary>
    /// <param name="multiplier">boost multiplier in hundredths.</param>
    public static string Times(int multiplier) => CareerText.Format("partner-rules.times", ("whole", multiplier / 100), ("hundredths", (multiplier % 100).ToString("00")));
}
