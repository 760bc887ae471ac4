using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TorsaTec.Sim;

/// <summary>
/// Every number the simulation uses, so a course can override them without rebuilding. A field a course leaves out keeps the constructor's value, since a hand-written course lists only what it changes.
/// </summary>
public sealed class RaceTuning
{
    /// <summary>
    /// Set where every species shows the same stats, because the grid then has neither spread nor trade-off and reads as broken. Authored once and copied by reference into every course saying it.
    /// </summary>
    public JsonObject? EvenStats { get; init; }

    /// <summary>
    /// For a course whose field is the whole grid: each aptitude rank becomes an equal step of one stat, ranked by different stats in different courses.
    /// </summary>
    public JsonObject? AptitudeGrid { get; init; }

    /// <summary>
    /// The overlay is built on first read and cached. Without EvenStats the instance stands for
    /// itself. The "evenStats" key is removed before merging, so the derived tuning has no
    /// EvenStats and its own Even is itself.
    /// </summary>
    [JsonIgnore] public RaceTuning Even => _even ??= EvenStats == null ? this : Overlay(EvenStats);
    /// <summary>
    /// "aptitudeGrid" is dropped for the same reason. The derived tuning's Grid is itself, so no
    /// chain of overlays builds up.
    /// </summary>
    [JsonIgnore] public RaceTuning Grid => _grid ??= AptitudeGrid == null ? this : Overlay(AptitudeGrid, "aptitudeGrid");

    private RaceTuning? _even;
    private RaceTuning? _grid;

    /// <summary>
    /// The public overlay drops "evenStats", so a variant built from this tuning does not carry its
    /// EvenStats along.
    /// </summary>
    public RaceTuning Overlay(JsonObject over) => Overlay(over, "evenStats");

    private RaceTuning Overlay(JsonObject over, string drop)
    {
        // Never-ignore writes every property, even null or default ones, so each override key
        // finds a node to merge into. The options start from ContentJson.Options, so property
        // names match what a course file uses.
        var opts = new JsonSerializerOptions(ContentJson.Options) { DefaultIgnoreCondition = JsonIgnoreCondition.Never };
        // Serialising and then deserialising gives a new tuning that shares no objects with this
        // one. Overriding a section never alters the defaults.
        var merged = JsonSerializer.SerializeToNode(this, opts)!.AsObject();
        // The removal happens before the merge, so an override can still set the dropped key
        // explicitly.
        merged.Remove(drop);
        DeepMerge(merged, over);
        return JsonSerializer.Deserialize<RaceTuning>(merged, opts)!;
    }

    /// <summary>
    /// Objects merge key by key at every depth. Arrays, numbers and strings replace the whole
    /// value. {"stamina":{"base":500}} changes Base and keeps PerStat and SwimShare. An explicit
    /// null replaces the value with null.
    /// </summary>
    internal static void DeepMerge(JsonObject into, JsonObject from)
    {
        foreach (var (key, value) in from)
        {
            // The replacement is cloned because a JsonNode can have only one parent. Without the
            // clone, the same override applied twice, or kept by its source, would throw.
            if (value is JsonObject fo && into[key] is JsonObject io) DeepMerge(io, fo);
            else into[key] = value?.DeepClone();
        }
    }

    /// <summary>
    /// Each RaceTuning gets its own section instances, and sections are init-only. A course that
    /// names one section keeps the constructor defaults for the rest.
    /// </summary>
    public GradeTuning Grades { get; init; } = new();
    public StaminaTuning Stamina { get; init; } = new();
    public StyleSet Styles { get; init; } = new();
    public PositionKeepTuning PositionKeep { get; init; } = new();
    public SpurtTuning Spurt { get; init; } = new();
    public HazardTuning Hazard { get; init; } = new();
    public SpeedTuning Speed { get; init; } = new();
    public WeatherTuning Weather { get; init; } = new();
    public FocusTuning Focus { get; init; } = new();
    public WeightTuning Weight { get; init; } = new();
    public PackTuning Pack { get; init; } = new();
    public AbilityTuning Abilities { get; init; } = new();
    public ReadingTuning Reading { get; init; } = new();
    public DefendingTuning Defending { get; init; } = new();
    public PlanSwitchTuning PlanSwitch { get; init; } = new();
    public SavvyTuning Savvy { get; init; } = new();
    public TemperamentTuning Temperament { get; init; } = new();
    public BoxTuning Box { get; init; } = new();
    public HairpinTuning Hairpin { get; init; } = new();
    public BankTuning Bank { get; init; } = new();
    public DownhillTuning Downhill { get; init; } = new();
    public SBendTuning SBend { get; init; } = new();
    public PowerTuning Power { get; init; } = new();
    public AptitudeTuning Aptitude { get; init; } = new();
    public BumpTuning Bumps { get; init; } = new();
    public StyleHoldTuning StyleHold { get; init; } = new();
    public StyleCostTuning StyleCost { get; init; } = new();
    /// <summary>
    /// Two-character symbols must come before their one-character prefixes. If "&gt;" were tried
    /// first, "x&gt;=3" would split into "x" and "=3", and "=3" fails the number parse. Since "!="
    /// is matched here, a leading '!' only means negation when no operator is found.
    /// </summary>
    public BerryTuning Berry { get; init; } = new();

    /// <summary>The mood steps between Terrible and Perfect (10 by default).</summary>
    public int MoodStep { get; init; } = 10;

    /// <summary>
    /// Single-lane wire with a decisive finish, mid-race pacing thresholds, and only a mild struggle standstill.
    /// </summary>
    public static readonly RaceTuning LatePacing = new();

    /// <summary>
    /// Single-lane wire with the balance retuned for this decisive finish: a multi-segment run overshoots at random, so the standstill cap matters, and a handicap race needs a visible re-breathe between stretches.
    /// </summary>
    public static readonly RaceTuning Original = new()
    {
        Stamina = new() { Base = 500, SwimShare = 0 },
        PositionKeep = new() { ChaseBehind = 30, Chase = [1020, 1150] },
    };
}

/// <summary>
/// Race-speed percentages by grade, for the authored `grades` strings described under Terms. Applied for fixed, homebrew and scouted Pokémon alike.
/// </summary>
public sealed class GradeTuning
{
    /// <summary>S through F. The explicit F is what makes A+ stronger on a handicap; a missing F grades as worst by rule.</summary>
    public int[] Speed { get; init; } = [104, 100, 97, 94, 91, 88, 85, 80];

    /// <summary>
    /// The speed and stamina test's limits, for comparing its ratio and distance across tunings: 40 is its old fixed ratio and 100 its fixed power.
    /// </summary>
    public int Early { get; init; } = 40;
    /// <summary>
    /// Paired with Early as the other limit of the same test.
    /// </summary>
    public int Late { get; init; } = 100;
    /// <summary>
    /// Eight entries in the same S-to-F order as Speed. The drain rises from 85 at S to 155 at F,
    /// while Speed falls.
    /// </summary>
    public int[] Drain { get; init; } = [85, 92, 100, 108, 117, 128, 140, 155];

    /// <summary>Ground speed percentage by distance grade. S is neutral, so the S-ranked races and the authored catalogue are unchanged; D and F give way, which is what makes them the long-range races described under Terms.</summary>
    public int[] Distance { get; init; } = [103, 100, 98, 96, 93, 90, 87, 84];
}

/// <summary>
/// The aptitude ranks an identical entry gets wherever it starts or goes. One setting for the whole room.
/// </summary>
public sealed class AptitudeTuning
{
    /// <summary>
    /// Course speed and stamina by the entry's S-F speed grade: the same entry's race speed already varies that much across distances, and differently by style, for very little difference in course effect. The running loads draining less used the neighbouring pair as their step and became a spread; 110% and 40% are the extremes they reached.
    /// </summary>
    public int[] Style { get; init; } = [110, 100, 90, 80, 70, 60, 50, 40];
}

/// <summary>
/// How hard a runner holds its race style, by how far behind the leader it is. In a 4-place race the old 2/3/6 buckets almost never held a runner back at all, which is why they ran up the whole pack.
/// </summary>
public sealed class StyleHoldTuning
{
    /// <summary>The leader and 2nd are never held; a runner that far back is fighting for placings and ignores the brakes.</summary>
    public int[] Places { get; init; } = [0, 0, 30, 45];

    /// <summary>The runner's own share of <see cref="Config.ChargeMinimum"/>. The standing enemy is the pack, which this holds back accordingly; the rival ones are a runner's own challenges, weighted higher. Each entry is that one runner's means, as a percentage points.</summary>
    public int[] Charge { get; init; } = [0, 0, 0, 0];

    /// <summary>How much a rival's spurt costs the style, by how far behind the leader it is. Only above the gap over a second, because a runner in second place is entitled to is whoever the last corner put there, and treating every spurt the same pinned the front runner at speed for the whole closing stretch instead of letting them answer from the front.</summary>
    public int[] Kick { get; init; } = [0, 0, 30, 45];

    /// <summary>How close is contention: within this many percentage points of the leader.</summary>
    public int Gap { get; init; } = 1;

    /// <summary>How much of the style's headroom "within two of the leader" is, before the gap runs out. The even-spread test's reading: running up with the leader for 80 metres is all that "up front in second" asks.</summary>
    public int Ease { get; init; } = 20;

    /// <summary>How steep the easing is, in percentage points of headroom per point behind.</summary>
    public int EaseMetre { get; init; } = 10;

    /// <summary>The held floor: in metres a point under <see cref="Config.ChargeMinimum"/>, which is what a runner is owed while holding the leader. 750 is the calibrated false holding speed; 700 re-breathes more of the whole field and cost more than it returned, and 650 is further off.</summary>
    public int Floor { get; init; } = 750;

    /// <summary>At broken metres is how the whole deficit is recovered; less would never reach 2nd. New pacing draws one unit per metre ahead of the pace, so this is half the old's allowance-to-run-close.</summary>
    public int Drain { get; init; } = 1000;
}

/// <summary>
/// Every array here has eight entries, and each starts at 100 or 0 for the first two places.
/// </summary>
public sealed class StyleCostTuning
{
    /// <summary>The leader is not caught at all; this is by place, not by how fast is going to get there.</summary>
    public int[] FiredUp { get; init; } = [100, 100, 115, 130, 150, 175, 200, 250];

    /// <summary>A pursuer measures its whole deficit against its own ground, so a front runner cannot tell how much of it is the leader recovering another's deficit: that is the leader losing to someone else, and has to pay for it. This is the share of the deficit that removes from its style.</summary>
    public int[] Keep { get; init; } = [100, 100, 90, 75, 60, 45, 30, 15];

    /// <summary>What a pursuer pays as it closes, scaled by how far short it is of recovering all the way up to the leader (so a runner that stops short of closing costs nothing for that). Up to T7, because a place costs its full shortfall allowance and more below it once a late gap re-asserts.</summary>
    public int[] Charge { get; init; } = [0, 0, 6, 12, 18, 26, 34, 45];

    /// <summary>What working your way higher costs, by how many places you gained: 2nd costs nothing, each place after costs a little more, as a percentage of the style's speed. Up to the 9 places a 10-place race can give.</summary>
    public int[] Places { get; init; } = [0, 0, 7, 16, 22, 29, 35, 40];
}

// Berries
//
// Bushes line the whole course, the field queues by estimated time to reach
// them, and a berry is worth a steady delta of ground rather than a jump, so
// eating shelves the gap between berries (no promised dead zones) instead of
// opening a hole. Two plans: closing takes only the berries its real deficit
// requires, passing takes every one. The opener contests its own spots.

public sealed class BerryTuning
{
    /// <summary>
    /// "off" (never eats), "catchup" (closes its own gap) or "stop" (every
    /// course stops: taps the race-surface stop before finish, runs it out
    /// and eats at once; anything the speeds don't surface is left to
    /// catchup).
    /// </summary>
    public string Mode { get; init; } = "stop";
    /// <summary>Metres of its total run a bush stands from the finish: 100 puts one beside the line, 50 one in each half, and every bush holds the same share so legs count the same.</summary>
    public int Approach { get; init; } = 100;

    /// <summary>Percent of its total run it stops at: 95 is where the displayed ticks sit. Varies per runner; +-(Brake/10)% more each, drawn from the race rng (the only stop randomness).</summary>
    public int Target { get; init; } = 95;
    /// <summary>A berry's base value (percentage of the runner's own ground speed), by style.</summary>
    public int[] Styles { get; init; } = [65, 85, 100, 105];

    /// <summary>
    /// The least a berry has to be worth for it to reach the field queue at
    /// all, as a percentage of everyone's own ground speed. The discrimination
    /// is where the runner already stands - a berry already passed finds
    /// nothing - and the worst normal picking (2% of ground, v4.6.0.30 noise)
    /// is worth 6-9, so below 10 there is nothing to pick from.
    /// </summary>
    public int MinGain { get; init; } = 10;
    /// <summary>
    /// PitLanes under "stop": bushes off the racing line to either side of
    /// centre, with the line between the outermost pairs left clear (1 =
    /// either side, 2 = also a pair just off centre, 3 = also a pair beyond
    /// them). Bushes stand alongside the racing line, not in it: model courses
    /// are 20m wide and only the starting gate is marked, so a bush amidships
    /// would be under a runner's feet. Sidling over to a side-line bush costs
    /// the sideways run at the next normal altitude to the spot, same rate as
    /// Diagonals.
    /// </summary>
    public int PitLanes { get; init; } = 3;

    /// <summary>
    /// Percent of Brake's top speed a runner takes while eating with others in the race, ramping up against every runner still to come: the bushes shelter its back (v4.5.9), so it sheds less of its pace than running clear.
    /// </summary>
    public int Spots { get; init; } = 4;
    /// <summary>
    /// The stop's top speed, as a percent of the terminal (0.1065 m/100ms at
    /// 80 Painback): 90% is the server's decelRate 0.0959, and also the best observed deceleration along a race run.
    /// </summary>
    public int Brake { get; init; } = 1000;
    /// <summary>
    /// Percent of the total the stop begins from, so a 1m stop is a braking
    /// run rather than a cliff. The server ramps acceleration, so its
    /// deceleration visibly builds over ~5m before settling at decelRate.
    /// </summary>
    public int Eat { get; init; } = 70;
    /// <summary>
    /// How much easing off stops it: a runner that eats is going SLOWER, and
    /// speed races (a target time just a little high) reward going slow, so a
    /// berry that buys nothing beyond its place is a loss against running on.
    /// EatesBerry credits the measured loss; a combat place over it still earns
    /// the berry.
    /// </summary>
    public int EatPerGain { get; init; } = 5;
    /// <summary>
    /// Percent of Brake a runner re-breathes at when the pack is already alongside at the stop: between one runner and each one still to come the old 0 left an empty stretch every corner (the gap opens roughly ten fold there, v4.6.1).
    /// </summary>
    public int Restart { get; init; } = 200;
}

/// <summary>
/// Bumps come as a soft/hard pair. Each has a slow percent, a duration in milliseconds and a push
/// falloff.
/// </summary>
public sealed class BumpTuning
{
    /// <summary>
    /// How closely the bumped's motion lines up with the mover's (100 = the whole speed can turn into the push, 0 = none of it: runners shoving each other across the lane rather than being stopped in their tracks).
    /// </summary>
    public int Closing { get; init; } = 100;

    /// <summary>
    /// How strongly a runner is pushed away from a neighbour alongside it, as a percent of the same gap at full strength: no collision, but tight packing keeps runners apart the same way a barge keeps its neighbours off it.
    /// </summary>
    public int Side { get; init; } = 35;
    /// <summary>
    /// Soft-bump slowdown percent, paired with the duration on the next line.
    /// </summary>
    public int SoftSlow { get; init; } = 40;
    /// <summary>
    /// Duration of the soft slowdown, in milliseconds.
    /// </summary>
    public int SoftMs { get; init; } = 1000;

    /// <summary>
    /// How the push falls over the two metres behind an overtaking runner, as a percent of its own speed at the seam: 100 stops it there, 0 shoves it at the same speed forever. A string that never recovers is the minority here.
    /// </summary>
    public int SoftPush { get; init; } = 15;
    /// <summary>
    /// Hard-bump slowdown percent. At 100 it is the full value, against 40 for a soft bump.
    /// </summary>
    public int HardSlow { get; init; } = 100;
    /// <summary>
    /// Duration of the hard slowdown in milliseconds, longer than the soft bump's 1000.
    /// </summary>
    public int HardMs { get; init; } = 1500;

    /// <summary>
    /// How the push falls over the four metres behind an overtaking runner, as a percent of its own speed at the seam (see <see cref="SoftPush"/>). A collision is what bounces a runner; a glancing seam is the usual in a race.
    /// </summary>
    public int HardPush { get; init; } = 35;
}

/// <summary>
/// The default stamina section. Original overrides Base to 500 and SwimShare to 0.
/// </summary>
public sealed class StaminaTuning
{
    /// <summary>Main pool = <see cref="Base"/> + <see cref="PerStat"/> × this SUM over all six stats × 1000, so a design varying one stat still spends the mass the original all-six sums spent at each setting. Stats sum 2×Distance(route)+1200 (BST+600, × <see cref="PerStat"/>/1000), minus the hit parked slots (same excess as speed); swimming splits its route percent (<see cref="SwimShare"/>) to the swim pool.</summary>
    public int Base { get; init; } = 300;
    /// <summary>
    /// Multiplier in the pool formula, read per mille: 800 is 0.8 per stat point.
    /// </summary>
    public int PerStat { get; init; } = 800;
    /// <summary>
    /// Percent of the route's stamina split into the swim pool. Original sets it to 0.
    /// </summary>
    public int SwimShare { get; init; } = 50;
}

/// <summary>
/// How each race style holds behind its leader. <see cref="Allowance"/> is what its speed and stamina functions take as their starting point (the same one for everyone, so nobody is punished for running in a race with an easier style) and <see cref="Leash"/> is how far behind that point it runs before it stops being worth anything.
/// </summary>
public sealed class StyleTuning
{
    /// <summary>Share of full speed at each remaining distance fraction: the start, mid-race, and the last 150m.</summary>
    public int[] Speed { get; init; } = [1000, 1000, 1000];

    /// <summary>Share of the drain at the same three.</summary>
    public int[] Drain { get; init; } = [1000, 1000, 1000];
    /// <summary>
    /// Defaults to 0 when a style sets no value. The StyleSet defaults give each style its own
    /// figure, including a negative one for EndCloser.
    /// </summary>
    public int Allowance { get; init; }
    /// <summary>
    /// No style in StyleSet sets this, so it is 0 unless a course overrides it.
    /// </summary>
    public int Leash { get; init; }
}

/// <summary>
/// Each style's Speed and Drain are per mille at the start, mid-race and the last 150m. 1000 is
/// neutral.
/// </summary>
public sealed class StyleSet
{
    /// <summary>Front Runner and Pace Chaser ahead of Late Surger, End Closer last: how ground can be taken, measured from the closing graphs (a pair of sections at the one gap, way on the leader's back or inside their lane, against the Late Surger taking an unconstrained 20m out of one section). Front Runners lead from straight off the gate and decide when the race is run, so the race as whole is won from the front or the middle, and is either won going away or from next to the leader at the end - there is nothing in between.</summary>
    public StyleTuning FrontRunner { get; init; } = new() { Speed = [1040, 1000, 990], Drain = [1180, 1000, 950], Allowance = 1000 };
    /// <summary>
    /// Speed and drain lean a little early: 1015 and 1040 at the start, easing to 1000 by the end.
    /// </summary>
    public StyleTuning PaceChaser { get; init; } = new() { Speed = [1015, 1005, 1000], Drain = [1040, 1010, 1000], Allowance = 12 };
    /// <summary>
    /// The mirror of the early styles: 985 speed at the start rising to 1035 at the end, with drain
    /// following.
    /// </summary>
    public StyleTuning LateSurger { get; init; } = new() { Speed = [985, 1000, 1035], Drain = [950, 1000, 1070], Allowance = 5 };
    /// <summary>
    /// The most backloaded style, with 1055 speed and 1120 drain in the last section.
    /// </summary>
    public StyleTuning EndCloser { get; init; } = new() { Speed = [970, 995, 1055], Drain = [900, 980, 1120], Allowance = -3 };

    /// <summary>
    /// Any RunningStyle beyond the first three falls through to EndCloser, including values added
    /// to the enum later.
    /// </summary>
    public StyleTuning For(RunningStyle s) => s switch
    {
        RunningStyle.FrontRunner => FrontRunner,
        RunningStyle.PaceChaser => PaceChaser,
        RunningStyle.LateSurger => LateSurger,
        _ => EndCloser,
    };
}

/// <summary>
/// How many metres a pack has to open up before <see cref="PositionKeepTuning"/> names it a gap to close, by how long the window is: a quarter of it, so a regional's 5000m window names nothing until nearly 1250m.
/// </summary>
public sealed class PositionKeepTuning
{
    /// <summary>
    /// Defaults to false when a course leaves it out.
    /// </summary>
    public bool UntilFinal { get; init; }

    /// <summary>
    /// The even-spread test's values: 1 metre behind is still up with the leader while full, by the 5 metre grid; significance is 25 metres, five metres of it of the grid. A closing prologue fanned them 505 to 605, which leaves a back-row opening on a grid so fast their 125 metres is most of the spread: a gap a runner still behind could not reasonably be meeting ground to close.
    /// </summary>
    public int[] Press { get; init; } = [1010, 1150];

    /// <summary>Share of full speed at the end of the distance per whole 100m a runner is behind its allowance (the other size of gap, that it is meaningfully behind its own room). 850 is what never lets a runner be headed inside the last 100m, and a Pace Chaser one metre ahead at full speed sitting close on a leader the thirty metres from the line the sections already carry to its back puts a Late Surger on: a demand that never lets go.</summary>
    public int[] Ease { get; init; } = [970, 850];

    /// <summary>Any other runner still behind counts once it is this much behind: the point behind that makes the band's more-than-four-metres stop naming a late salvage, which is a pacing answer rather than a leg earned.</summary>
    public int ChaseBehind { get; init; } = 15;

    /// <summary>
    /// The cost paid for the distance they are behind, before adjusting for who they beat and how far up they got. The floor is higher than a persistent pursuer's, because the point of catching Pokémon that have only just fired is that the runner is never left carrying all of that slack back.
    /// </summary>
    public int[] Chase { get; init; } = [1030, 1200];
}

/// <summary>
/// How a runner holds its style against a rival that just spurted. Unlike the place keeping, this acts even while nobody is in a band at all: a Front Runner on an island that has not fired yet has nothing to hold and stays at its speed.
/// </summary>
public sealed class SpurtTuning
{
    /// <summary>
    /// Where the closing stretch is taken as starting when a runner's own measure of running on its reserves is off: a fixed share of the total after which such a run pays its cap of speed and of distance drain. Zero turns the measure on, which takes a tempo it has actually sustained rather than every fast run, and spends speed to keep stamina.
    /// </summary>
    public int From { get; init; }

    /// <summary>
    /// How much gain the reserves buy over the distance drain they cost at their most extreme tempo, in metres.
    /// </summary>
    public int LateDrain { get; init; }

    /// <summary>
    /// Defaults to 0, and Cap's split between speed and stamina reads from it.
    /// </summary>
    public int LateDrainGuts { get; init; }

    /// <summary>
    /// The speed a run pays for reserves it could not save for the distance: the extent of its deficit drains both its speed and stamina more in the half of the run that remains, shared between them by <see cref="LateDrainGuts"/>. This is the stronger of the two: spending the speed lowers what the distance test reads too, so a runner overdrawing hard pays it before it runs out rather than sitting full and falling short all at once.
    /// </summary>
    public int Cap { get; init; } = 30;

    /// <summary>
    /// What a run pays as that over-run reaches <see cref="CapSpeed"/>. The practice that a hazard is enough of a rule to stop a race confirms reserves were reachable, as drain, though a run will spend the highest sustainable speed over them rather than stop.
    /// </summary>
    public int CapSpeed { get; init; } = 30;

    /// <summary>
    /// The stamina a spent run gives up and pays for, fully: a spent run never arrives on its fuel gauge, which is what for example finish would reduce a run to rather than slow it.
    /// </summary>
    public int CapGuts { get; init; } = 60;

    /// <summary>
    /// The tempo a run is taken to use its reserves anyway once the closing stretch is in sight, from <see cref="Margin"/> metres to the line rather than only past the start fraction: a race decided on the final ground by more than <see cref="Margin"/> metres is no contest, and so is the pursuit that is plainly lost defending it.
    /// </summary>
    public int Drain { get; init; } = 5;

    /// <summary>Said the same way as the drain is.</summary>
    public int Margin { get; init; } = 105;
}
