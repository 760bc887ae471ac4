using System;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

partial class CareerCamp
{
    /// <summary>What follows a played turn, in order: the turn's catches and reports, any pending
    /// events, the evolution, the bag, the coach's visit and the signature check; then settle.</summary>
    void AfterTurn(TurnReport report, Action settle)
    {
        var turn = new TurnFollowUp { owner = this, report = report, settle = settle };
        turn.then = turn.PlayVisit;
        turn.next = turn.OfferEvent;
        Catches(report, turn.next);
    }

    /// <summary>The bonus inside stat i's gain, none when there is no bonus.</summary>
    static int UpAt(StatBlock bonus, int i) => bonus?[i] ?? 0;

    /// <summary>The bond bonus the option held under the pointer shows for stat i.</summary>
    int HeldBonus(int i) => UpAt(_preview?.Options.FirstOrDefault(o => o.Action == _hover)?.BondGains, i);
}
