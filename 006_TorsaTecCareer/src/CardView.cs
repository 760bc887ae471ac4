namespace TorsaTec.Career;

using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

/// <summary>
/// One "card" on the conditions screen. <see cref="Effects"/> are the card's
/// effect lines (only those switched on count); <see cref="Hints"/> are the
/// hint texts shown on the card. Species, role and skills are card stats,
/// printed on every card.
/// Own: does the player own the card?
/// </summary>
public sealed record CardView(
    string Species, int BondLevel, string Role, string Skills,
    int TrainingPct, int BondTrainingPct, int StartGaugePlus,
    int TrainingH, int BondTrainingH, int StartGauge,
    IReadOnlyList<CardLine> Effects,
    IReadOnlyList<string> Hints,
    bool Own,
    Stat Stat)
{
    /// <summary>Sum of this card's effect lines of a kind (currently in play).</summary>
    public int Sum(string kind) =>
        Effects.Where(e => e.On && e.Kind == kind).Sum(e => e.Value);
    /// <summary>A stat-targeted line's value, by kind and stat.</summary>
    public int Sum(string kind, Stat stat) =>
        Effects.Where(e => e.On && e.Kind == kind && e.Stat == stat).Sum(e => e.Value);
    /// <summary>Lines in play.</summary>
    public IEnumerable<CardLine> On => Effects.Where(e => e.On);
    /// <summary>The card's story lines, top to bottom. Empty by default.</summary>
    public IReadOnlyList<CardStoryLine> Story { get; init; } = [];
    public int StoryStep { get; init; } = 3;
    public int StoryFrom { get; init; } = 0;
    /// <summary>The Story lines marked gold.</summary>
    public IEnumerable<CardStoryLine> Golds => Story.Where(s => s.Gold);
    /// <summary>Golden frame on the card.</summary>
    public bool GoldFrame { get; init; }
    /// <summary>Label on the card header.</summary>
    public string Tag { get; init; } = "";
    /// <summary>"Raised from" on the card.</summary>
    public string RaisedFrom { get; init; }
    public int Evolutions { get; init; } = 0;
    /// <summary>The next card in the line.</summary>
    public CardNext Next { get; init; }
    public int EvolveBoost { get; init; } = 0;
    /// <summary>Effect lines that come from evolving.</summary>
    public IEnumerable<CardLine> EvolvedKick => Effects.Where(e => e.Evolved);
    /// <summary>
    /// Takes hundredths of a percent and shows one decimal place, dropping it when the tenth is
    /// zero. For example, 1234 shows as 12.3 and 1996 rounds to 200 tenths, which shows as a whole
    /// 20. The text comes from the "cards.percent.whole" or "cards.percent.tenths" format.
    /// </summary>
    public static string Percent(int hundredths)
    {
        // Adding 5 before dividing by 10 rounds half up to the nearest tenth. For example, 1234
        // gives 123 and 1235 gives 124.
        int t = (hundredths + 5) / 10; // tenths, rounded
        // Hundredths of a percent in, tenths of a percent printed.
        return t % 10 == 0 ? CareerText.Format("cards.percent.whole", ("whole", t / 10)) :
            CareerText.Format("cards.percent.tenths", ("whole", t / 10), ("tenth", t % 10));
    }
}

/// <summary>
/// The conditions screen's own stats as card lines: the train done, the bond
/// earned, the sessions played. Zero fields are absent.
/// </summary>
public sealed record SessionCards(
    StatBlock Kick, StatBlock MoodGains, int MoodBoost,
    int FailCut, int EnergyCut, int SkillPoints,
    int HintLevels)
{
    /// <summary>
    /// True when either stat block's five fields add up to a nonzero total, or when any of FailCut,
    /// EnergyCut, SkillPoints or HintLevels is nonzero. MoodBoost does not count towards this.
    /// </summary>
    public bool Any => Kick.Speed + Kick.Stamina + Kick.Power + Kick.Guts + Kick.Focus != 0
        || MoodGains.Speed + MoodGains.Stamina + MoodGains.Power + MoodGains.Guts + MoodGains.Focus != 0
        || FailCut != 0 || EnergyCut != 0 || SkillPoints != 0 || HintLevels != 0;
}
