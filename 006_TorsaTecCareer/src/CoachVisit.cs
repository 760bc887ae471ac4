/*
 * Records a coach visit's landed boosts per turn and reports it, summing its lines into one stat
 * block and joining them into localized text.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record CoachVisitRecord(int Turn, CoachLanded[] Landed);

public sealed record CoachVisitLine(CoachMember Member, string Name, CoachLanded Landed, string Text);

public sealed record CoachVisitReport(int Turn, string Date, IReadOnlyList<CoachVisitLine> Lines)
{
    /// <summary>The summed stat boosts of all lines in this visit.</summary>
    public StatBlock Stats
    {
        get
        {
            // Slots 0–4 feed the constructor, so boosts of 3 and 2 on stat 0 give 5.
            int[] f = new int[5];
            foreach (var l in Lines)
                for (int i = 0; i < 5; i++)
                    f[i] += l.Landed.StatBlock[i];
            return new StatBlock(f[0], f[1], f[2], f[3], f[4]);
        }
    }

    public string Text => Lines.Count == 0 ? CareerText.Get("coaches.visit.nothing")
        : string.Join(" ", Lines.Select(l => CareerText.Format("coaches.visit.line", ("name", l.Name), ("text", l.Text))));
}
