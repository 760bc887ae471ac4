using System.Runtime.CompilerServices;
using TorsaTec.Sim;

namespace TorsaTec.Career
{
    /// <summary>The policies that ship with the library, by name, and a bot
    /// that plays a whole run through one of them.</summary>
    public static class CareerPolicies
    {
        /// <summary>The names <see cref="Get"/> accepts.</summary>
        public static readonly string[] Names = ["steady", "random"];

        /// <summary>The named policy, its seed taken where it rolls.</summary>
        public static ICareerPolicy Get(string name, ulong seed) => name.ToLowerInvariant() switch
        {
            "steady" => new SteadyPolicy(),
            "random" => new RandomPolicy(seed),
            _ => throw new ArgumentException($"Unknown policy '{name}' (try {string.Join(", ", Names)})"),
        };

        /// <summary>Buys while the bot wants to, at most once per skill in the
        /// pack; the preview is there for policies that tell races apart by kind.</summary>
        public static IReadOnlyList<SkillPurchase> Shop(CareerRun run, ICareerPolicy policy, TurnPreview preview)
        {
            List<SkillPurchase> bought = [];
            // The loop is capped at one try per skill in the pack, so a policy that keeps naming a
            // move cannot spin forever. A pack of 4 skills allows at most 4 buys in a turn, even
            // if a buy does not change what the policy wants next.
            for (int attempts = 0; attempts < run.Pack.Skills.Count; attempts++)
            {
                // A null from the policy ends shopping at once, even when tries remain.
                if (policy.NextBuy(run, preview) is not { } moveId)
                    break;

                bought.Add(run.Buy(moveId));
            }

            return bought;
        }

        /// <summary>Decides the pending offer when the policy cancels it: the everstone
        /// is held when the offer names one and the policy holds it, otherwise the
        /// evolution is cancelled. Returns the offer decided, or null when there is none
        /// or the policy lets it stand.</summary>
        public static EvolutionOffer? Evolve(CareerRun run, ICareerPolicy policy)
        {
            // The run is touched only when an offer is pending and the policy cancels it. A kept
            // offer leaves the run as it is.
            if (run.PendingEvolution is not { } offer || !policy.CancelsEvolution(run, offer))
                return null;

            // The policy is asked about the everstone only when the offer names one.
            if (offer.Everstone is not null && policy.HoldsEverstone(run, offer))
                run.HoldEverstone();
            else
                run.CancelEvolution();

            return offer;
        }

        /// <summary>Spends a stone by the policy's word, when it holds one.
        /// Null when it spent nothing.</summary>
        public static EvolutionReport? Use(CareerRun run, ICareerPolicy policy)
        {
            // The policy is asked only when the run holds at least one stone.
            string? stone = run.Stones.Count > 0 ? policy.UsesStone(run) : null;
            return stone is null ? null : run.UseStone(stone);
        }

        /// <summary>Teaches move stones while the run goes on, one can be used and
        /// the bot chooses one that can.</summary>
        public static IReadOnlyList<LearnedMove> Teach(CareerRun run, ICareerPolicy policy)
        {
            List<LearnedMove> taught = [];
            // The checks run in this order: the run must not be over, some move stone must be
            // usable, and only then is the policy asked. Its pick is looked up again and must be
            // usable too. If the policy names a stone that cannot be used, teaching stops rather
            // than failing.
            while (!run.IsOver && run.Tms.Any(t => t.CanUse)
                && policy.UsesTm(run) is { } stone && run.TmFor(stone) is { CanUse: true })
                taught.Add(run.UseTm(stone));
            // When nothing was taught, the shared empty list is returned instead of a new array.
            return taught.Count == 0 ? ValueList<LearnedMove>.Empty : new ValueList<LearnedMove>(taught.ToArray());
        }

        /// <summary>Gives a race an item when the run holds any — an item the policy
        /// asks for but the run cannot back sets nothing rather than failing the turn.</summary>
        public static CareerAction Hold(CareerRun run, ICareerPolicy policy, TurnPreview preview, CareerAction action)
        {
            // Only race actions get an item, and only when the run holds items.
            if (action.Kind != ActionKind.Race || run.HeldItems.Count == 0)
                return action;

            string? item = policy.HoldsItem(run, preview.For(action).Race);
            // An item the run cannot hold is dropped and the action is returned unchanged.
            return item is not null && run.CanHold(item) ? action.Holding(item) : action;
        }

        /// <summary>Slots a race the loadout the policy asks for, when there are moves to
        /// slot and a legal loadout arrives; otherwise the action stays as it is.</summary>
        public static CareerAction Equip(CareerRun run, ICareerPolicy policy, TurnPreview preview, CareerAction action)
        {
            // Moves are slotted only for a race, when the run learns moves and has a loadout size
            // other than zero.
            bool slots = action.Kind == ActionKind.Race && run.LearnsMoves && run.LoadoutSize != 0;
            IReadOnlyList<string>? equips = slots ? policy.EquipsMoves(run, preview.For(action).Race) : null;
            // A null problem means the loadout is legal. The race keeps its key, style and item
            // and gets the new moves.
            return equips is not null && run.LoadoutProblem(equips) is null
                ? CareerAction.Race(action.RaceKey, action.Style, action.Item, equips) : action;
        }

        /// <summary>Gives the race its item and then slots its moves, both asks of the
        /// policy made off the same preview as the choice they are attached to.</summary>
        public static CareerAction Ready(CareerRun run, ICareerPolicy policy, TurnPreview preview, CareerAction action)
            => Equip(run, policy, preview, Hold(run, policy, preview, action));

        /// <summary>Retries the race when a retry is offered and the policy says go,
        /// returning the retried race's report — null when there is nothing to retry or
        /// the policy declines.</summary>
        public static TurnReport? Retry(CareerRun run, ICareerPolicy policy)
            => run.RetryOffer is { } offer && policy.Retries(run, offer) ? run.Retry() : null;

        /// <summary>Answers the next event with the policy's answer,
        /// through <see cref="CareerRun.ChooseEvent"/>.
        /// Returns null when nothing is pending.</summary>
        public static EventResult? AnswerNext(CareerRun run, ICareerPolicy policy)
            => run.PendingEvent is { } offer ? run.ChooseEvent(policy.AnswerEvent(run, offer)) : null;

        /// <summary>Answers every event pending, in the order they come, returning what
        /// each gave. Empty when nothing is pending.</summary>
        public static IReadOnlyList<EventResult> Answer(CareerRun run, ICareerPolicy policy)
        {
            List<EventResult> answered = [];
            // Answering goes on until AnswerNext finds nothing pending.
            while (AnswerNext(run, policy) is { } result)
                answered.Add(result);
            return new ValueList<EventResult>(answered.ToArray());
        }

        /// <summary>Plays one whole turn through <see cref="CareerRun.Play"/>:
        /// events left pending are answered, the evolution is decided, a stone and
        /// move stones are spent, skills are bought off the preview (refetched when
        /// anything was bought), the choice comes from <see cref="ICareerPolicy.Choose"/>
        /// and is readied with an item and moves, the turn is played, and a retry is
        /// taken when the policy says so.</summary>
        public static BotTurn PlayTurn(CareerRun run, ICareerPolicy policy)
        {
            // An event pending before the turn gets the bot's answer first.
            IReadOnlyList<EventResult> before = Answer(run, policy);
            // The steps before the preview run in a fixed order. First events are answered, then
            // the evolution is decided, then a stone is spent, then move stones are taught. This
            // way the preview reflects all of them.
            EvolutionOffer? cancelled = Evolve(run, policy);
            EvolutionReport? used = Use(run, policy);
            IReadOnlyList<LearnedMove> taught = Teach(run, policy);
            TurnPreview preview = run.Preview();
            IReadOnlyList<SkillPurchase> bought = Shop(run, policy, preview);
            // The preview is fetched again only after a purchase, so the choice and readying work
            // from what the run shows after buying.
            if (bought.Count > 0)
                preview = run.Preview();
            CareerAction action = Ready(run, policy, preview, policy.Choose(run, preview));
            // This is worked out before Play, against the choices as they stand when the action is
            // made. It is true only when the cancelled offer named an everstone and that everstone
            // was one of the choices.
            bool everstone = cancelled?.Everstone is { } stone && run.Choices.Contains(stone);
            TurnReport original = run.Play(action);

            TurnReport? replayed = Retry(run, policy);
            // When a retry was taken, Report holds the retried race and the first race moves to
            // Retried. Otherwise Retried stays null.
            return new BotTurn(preview, bought, action, replayed ?? original)
            {
                Cancelled = cancelled,
                Everstone = everstone,
                Used = used,
                Taught = taught,
                Answers = before,
                Retried = replayed is not null ? original : null,
            };
        }

        /// <summary>Plays turns until the run ends, then answers whatever events are
        /// pending, decides the evolution, spends a stone and shops once more, so the
        /// last race's consequences reach the ledger.</summary>
        public static CareerRun PlayOut(CareerRun run, ICareerPolicy policy)
        {
            // Each turn is played whole. The steps after the loop only settle what the last turn
            // left behind.
            while (!run.IsOver)
                PlayTurn(run, policy);

            Answer(run, policy);
            Evolve(run, policy);
            Use(run, policy);

            // After the final race there is no preview to shop against.
            Shop(run, policy, null);
            return run;
        }
    }
}
