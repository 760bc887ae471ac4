using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

public sealed record FriendshipRules(
    int Start = 70,
    int Max = 255,
    int Train = 2,
    int Rest = 3,
    int Picnic = 10,
    int Race = 3,
    int Center = 3);

/// <summary>
/// The event rules that do not belong to any one reaction.
/// </summary>
public sealed record EventRules {
    /// <summary>
    /// Given positionally as 40 and 30, with zero rates in None.
    /// </summary>
    public EventRates Rates { get; init; } = new(40, 30);

    /// <summary>
    /// The repeat caps an event falls back to when it carries none of its
    /// own.
    /// </summary>
    public EventRepeats Repeats { get; init; } = new(0, 0);

    public FriendshipRules Friendship { get; init; } = new();

    /// <summary>
    /// The condition catalogue, looked up by key (see
    /// <see cref="ConditionInfo"/>).
    /// </summary>
    public ConditionInfo[] Conditions { get; init; } = [];

    /// <summary>The story chains, keyed by facility name.</summary>
    public Dictionary<string, EventInfo[]> Chains { get; init; } = new();

    /// <summary>The line-specific chains, keyed by line code.</summary>
    public Dictionary<string, EventInfo[]> LineChains { get; init; } = new();

    /// <summary>
    /// The turn offset of each chain step. Indexed by step - 1.
    /// </summary>
    public int[] LineTurns { get; init; } = [];

    public EventInfo[] Events { get; init; } = [];

    /// <summary>
    /// The turn offset of a chain step, 0 for an out-of-range step.
    /// </summary>
    public int LineTurn(int step) =>
        step < 1 || step > LineTurns.Length ? 0 : LineTurns[step - 1];

    /// <summary>
    /// Every event: facility chains first, then line chains, then the rest.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<EventInfo> All =>
        Chains.Values.SelectMany(c => c)
            .Concat(LineChains.Values.SelectMany(c => c))
            .Concat(Events);

    /// <summary>
    /// Zero rates, with every other rule at its default.
    /// </summary>
    public static readonly EventRules None = new() { Rates = new(0, 0) };

    /// <summary>
    /// Gives null for a key no chain or event carries.
    /// </summary>
    public EventInfo Find(string key) => Index.ByKey.GetValueOrDefault(key);

    /// <summary>
    /// True for keys in facility or line chains, never for keys only in Events.
    /// </summary>
    public bool IsChainStep(string key) => Index.Steps.Contains(key);

    /// <summary>Whether an event only replays one already lived: a "rewatch" kind.</summary>
    public bool IsRewatch(string key) => Find(key)?.Kind == EventKinds.Rewatch;

    /// <summary>How many copies of a condition the racer may hold at once: one.</summary>
    public int DuplicateCap(string condition) => 1;

    // Cached lookup, rebuilt when the collections it was built from change.
    KeyIndex? _index;

    /// <summary>
    /// Reuses the cached index only while Chains, LineChains and Events are the same instances it
    /// was built from. Replacing a collection rebuilds it; adding or removing items in place does
    /// not.
    /// </summary>
    KeyIndex Index {
        get {
            var c = _index;
            if (c is not null
                && c.Chains == Chains
                && c.Lines == LineChains
                && c.Events == Events)
                return c;
            var byKey = new Dictionary<string, EventInfo>();
            // TryAdd keeps the first event met for a key, so a facility chain step shadows a line
            // chain step or loose event with the same key.
            foreach (var e in All) byKey.TryAdd(e.Key, e);
            return _index = new KeyIndex(Chains, LineChains, Events,
                Chains.Values.Concat(LineChains.Values).SelectMany(c => c)
                    .Select(e => e.Key).ToHashSet(), byKey);
        }
    }

    /// <summary>
    /// Holds the collections only to compare identity on the next lookup.
    /// </summary>
    sealed record KeyIndex(
        object Chains,
        object Lines,
        object Events,
        HashSet<string> Steps,
        Dictionary<string, EventInfo> ByKey);

    /// <summary>
    /// The step a facility's chain opens on, null for a facility with no
    /// chain.
    /// </summary>
    public EventInfo StoryStep(string facility) =>
        Chains.TryGetValue(facility, out var chain) ? StoryStep(chain) : null;

    /// <summary>
    /// The step of a chain that carries the story choice.
    /// </summary>
    public static EventInfo StoryStep(IReadOnlyList<EventInfo> chain) =>
        chain.FirstOrDefault(e => e.StoryChoice is not null);

    /// <summary>
    /// The chain met for a line and a facility, the line-specific one
    /// winning.
    /// </summary>
    public EventInfo[] ChainFor(string line, string facility) =>
        line is not null && LineChains.TryGetValue(line, out var lc)
            ? lc
            : Chains.TryGetValue(facility, out var c) ? c : null;

    /// <summary>
    /// How many times this event may run: once for a one-off event,
    /// otherwise its own maximum or the shared one.
    /// </summary>
    public int MaxOf(EventInfo e) => e.Once ? 1 : e.Max ?? Repeats.Max;

    /// <summary>The cooldown this event is held to, in turns.</summary>
    public int CooldownOf(EventInfo e) => e.Cooldown ?? Repeats.Cooldown;

    /// <summary>
    /// Whether this event may fire again here: fewer runs than its maximum
    /// (0 = unlimited), and its cooldown since the last one elapsed.
    /// </summary>
    public bool MayRepeat(EventInfo e, IEnumerable<EventRecord> before,
        int turn)
    {
        // Runs and the latest turn are counted only from records with this event's key. Last stays
        // 0 when none match.
        var runs = 0;
        var last = 0;
        foreach (var r in before)
            if (r.Key == e.Key) { runs++; last = Math.Max(last, r.Turn); }
        // An event that has never run may always fire, whatever its cap or cooldown.
        if (runs == 0) return true;
        var max = MaxOf(e);
        var cooldown = CooldownOf(e);
        // A maximum or cooldown of 0 or less turns that check off. With cooldown 3 and the last
        // run on turn 5, the event may fire again from turn 8.
        return (max <= 0 || runs < max)
            && (cooldown <= 0 || turn - last >= cooldown);
    }

    /// <summary>
    /// The condition a key names, read out of the rule set's catalogue.
    /// </summary>
    public ConditionInfo Condition(string key) =>
        Conditions.FirstOrDefault(c => c.Key == key);

    /// <summary>
    /// The condition's shown name. An unknown key shows as itself.
    /// </summary>
    public string ConditionName(string key) =>
        Condition(key)?.Shown() ?? key;
}

/// <summary>The chance in 100 of a partner's event after training, and of another event.</summary>
public sealed record EventRates(int Partner, int Other);

/// <summary>How often an event may fire by default, and the turns between two firings.</summary>
public sealed record EventRepeats(int Max, int Cooldown);
