namespace TorsaTec.Sim;

/// <summary>
/// Turns signature moves into inherited corner skills.
/// </summary>
public static class InheritedSkills
{
    /// <summary>The prefix of every inherited skill's key.</summary>
    public const string Prefix = "inherited-";

    /// <summary>The key an inherited skill is recorded under, the catalogue key of the move.</summary>
    public static string KeyFor(string signature) => Prefix + signature;

    /// <summary>One signature as a corner skill, under <see cref="KeyFor"/> so it's told
    /// apart. Its condition is the signature's own, else <see cref="InheritedSkillRules.Fallback"/>.</summary>
    public static SkillInfo Of(InheritedSkillRules rules, SignatureInfo sig)
    {
        // Each bonus is cut to the rules' share; the cost is the rules' fixed cost.
        var speed = Through(rules, sig.Speed);
        // A slow value above zero marks the skill a debuff, but only when the share of speed came
        // out zero.
        var slow = Through(rules, sig.Slow);
        var heal = Through(rules, sig.Heal);
        // A negative duration counts as none, and anything longer is cut to SecondsMax.
        var seconds = Math.Min(rules.SecondsMax, Math.Max(0, sig.Seconds));
        // Speed outranks slow and slow outranks heal, so one signature yields a single kind even
        // when it carries several bonuses.
        var kind = speed > 0 ? "speed" : slow > 0 ? "debuff" : heal > 0 ? "recovery" : "lift";
        if (kind == "lift")
        {
            // No speed, slow or heal: the rules' stand-in speed bonus.
            speed = rules.LiftSpeed;
            seconds = rules.LiftSeconds;
            kind = "speed";
        }
        else if ((speed > 0 || slow > 0) && seconds == 0)
        {
            // A speed or slow bonus without a duration gets the stand-in duration, capped.
            seconds = Math.Min(rules.SecondsMax, rules.LiftSeconds);
        }

        // Uses 1 and Cooldown 30 are the same for every inherited skill, whatever the signature.
        return new SkillInfo(KeyFor(sig.Key), sig.Name + " (inherited)", "normal",
            Kind: kind,
            When: sig.When is { Length: > 0 } phase ? phase : rules.Fallback,
            Speed: speed, Seconds: seconds, Drain: 100, Heal: heal, Slow: slow,
            // The signature's range in metres, 6 if it draws none, at least 1.
            Range: Math.Max(1, sig.Reach is { } reach ? reach.Metres : sig.Throw is { } throws ? throws.Reach : 6),
            null, null, null, null, null, null,
            Cost: rules.Cost, Uses: 1, Cooldown: 30, "", null, sig.Key)
        {
            // InheritsName holds the bare move name without the " (inherited)" suffix.
            InheritsName = sig.Name,
        };
    }

    /// <summary>The inherited skill for each signature, in its order, each signature once.</summary>
    public static IEnumerable<SkillInfo> Of(InheritedSkillRules rules, IEnumerable<SignatureInfo> signatures)
    {
        // With no rules the sequence is empty rather than throwing.
        if (rules is null) yield break;
        // Key comparison is ordinal and case-sensitive; the first signature with a key wins and
        // later ones are dropped.
        var seen = new HashSet<string>();
        foreach (var sig in signatures)
            if (seen.Add(sig.Key))
                yield return Of(rules, sig);
    }

    /// <summary>
    /// Rounds half up, and any positive bonus keeps at least 1: at 50%, 3 gives (150+50)/100 = 2,
    /// and 1 gives 0 lifted to 1.
    /// </summary>
    static int Through(InheritedSkillRules rules, int value) =>
        value <= 0 ? 0 : Math.Max(1, (value * rules.Share + 50) / 100);
}
