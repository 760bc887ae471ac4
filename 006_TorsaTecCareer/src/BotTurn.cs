using System.Runtime.CompilerServices;
using TorsaTec.Sim;

namespace TorsaTec.Career
{
    /// <summary>One bot turn, every step a policy took on it: what the
    /// preview showed, what was bought, what choice was made, how the race
    /// went, the answers to events, and what came of the evolution offer.</summary>
    public sealed record BotTurn(
        TurnPreview Preview,
        IReadOnlyList<SkillPurchase> Bought,
        CareerAction Action,
        TurnReport Report)
    {
        /// <summary>The pending evolution offer, when the policy let it go.</summary>
        public EvolutionOffer? Cancelled { get; init; }

        /// <summary>Whether the bot's choice this turn was the everstone the offer named.</summary>
        public bool Everstone { get; init; }

        /// <summary>An evolution stone the bot spent to resolve a pending offer, when it did.</summary>
        public EvolutionReport? Used { get; init; }

        /// <summary>The moves the run taught from move stones this turn.</summary>
        public IReadOnlyList<LearnedMove> Taught { get; init; } = ValueList<LearnedMove>.Empty;

        /// <summary>The answers given to events this turn, in the order they came.</summary>
        public IReadOnlyList<EventResult> Answers { get; init; } = ValueList<EventResult>.Empty;

        /// <summary>The report of the race as first played when a retry was taken;
        /// <c>Report</c> is then the retried one. Null when no retry was taken.</summary>
        public TurnReport? Retried { get; init; }
    }
}
