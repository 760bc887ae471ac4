using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Career;
using static TorsaTec.Game.CareerTheme;

namespace TorsaTec.Game;

public static class CareerRainbowLook
{
    /// <summary>The full spectrum at <paramref name="t"/> (any scale; the hue wraps).</summary>
    public static Color At(float t, float alpha = 1f) => Color.FromHsv(Mathf.PosMod(t, 1f), 0.72f, 1f, alpha);

    /// <summary>The dark edge <see cref="CareerRainbowText"/> draws behind its glyphs.</summary>
    public static Color Outline => new("#1a1238");
    /// <summary>A lighter shade of the same dark.</summary>
    public static Color Night => new("#221a52");

    /// <summary>The rainbow owner's standing line: partner and racer.</summary>
    public static string TopLine(string partner, string racer) => GameText.Format("rainbow.top-line", CareerTheme.Args((nameof(partner), partner), (nameof(racer), racer)));

    /// <summary>The bond multiplier given in hundredths, with the whole part and the two
    /// decimals passed apart.</summary>
    public static string Times(int multiplier) => GameText.Format("rainbow.times", CareerTheme.Args(
        ("whole", (multiplier / 100).ToString()),
        ("hundredths", (multiplier % 100).ToString("00"))));

    /// <summary>The rainbow around a rect: hue cycling along the edge, drifting as
    /// <paramref name="phase"/> turns. <paramref name="glow"/> adds a soft halo outside
    /// the stroke, built as outset copies drawn outermost and faintest first.</summary>
    public static void DrawRing(CanvasItem ci, Rect2 r, float radius, float width, float phase, float alpha = 1f, float glow = 0f)
    {
        // Each halo copy sits 3 px further out than the last; with glow 12 that gives four copies
        // at 12, 9, 6 and 3 px, drawn from the outside in so the nearer, stronger ones land on
        // top.
        for (int i = (int)Math.Ceiling(glow / 3f); i >= 1; i--)
        {
            float o = i * 3f;
            // Strength falls as 0.32 / i, so the nearest copy gets about a third of alpha and the
            // fourth about 0.08. The radius grows by the same outset so the halo's corners stay
            // concentric with the stroke.
            Ring(ci, r.Grow(o), radius + o, 3.2f, phase, alpha * 0.32f / i);
        }
        Ring(ci, r, radius, width, phase, alpha);
    }

    private static void Ring(CanvasItem ci, Rect2 r, float radius, float width, float phase, float alpha)
    {
        // Clamped to half the shorter side so opposite corner arcs never cross; on a 20 by 60 rect
        // any radius above 10 becomes 10. A negative radius becomes 0, which turns the corners
        // into square points.
        radius = Math.Max(0f, Math.Min(radius, Math.Min(r.Size.X, r.Size.Y) / 2f));
        var pts = RoundedRect(r, radius, 6);
        int n = pts.Count;
        // One slot larger than the point count: the last entry repeats the first point so the
        // polyline closes the loop.
        var points = new Vector2[n + 1];
        var colors = new Color[n + 1];
        for (int i = 0; i <= n; i++)
        {
            points[i] = pts[i % n];
            // The hue runs from phase to phase + 1 around the loop, so the closing point has the
            // same colour as the first and no seam shows.
            colors[i] = At(phase + (float)i / n, alpha);
        }
        ci.DrawPolylineColors(points, colors, width, true);
    }

    /// <summary>An arc round each corner, straight edges between them, subdivided every
    /// 14 px so the colours blend smoothly.</summary>
    private static List<Vector2> RoundedRect(Rect2 r, float radius, int steps)
    {
        var pts = new List<Vector2>();
        (Vector2 Center, float A0)[] corners =
        [
            (new Vector2(r.End.X - radius, r.Position.Y + radius), -Mathf.Pi / 2f),
            (new Vector2(r.End.X - radius, r.End.Y - radius), 0f),
            (new Vector2(r.Position.X + radius, r.End.Y - radius), Mathf.Pi / 2f),
            (new Vector2(r.Position.X + radius, r.Position.Y + radius), Mathf.Pi),
        ];
        foreach (var (c, a0) in corners)
        {
            for (int i = 0; i <= steps; i++)
            {
                // Each corner sweeps a quarter turn from its start angle, with steps + 1 points
                // including both ends. With 6 steps that is 7 points per corner and 28 in all.
                float a = a0 + Mathf.Pi / 2f * i / steps;
                pts.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius);
            }
        }
        var dense = new List<Vector2>();
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            dense.Add(a);
            // Segments are split so that no piece is longer than 14 px; a 50 px edge gives k = 3
            // and inserts points at 1/4, 2/4 and 3/4. A zero-length step, such as two corners that
            // meet, adds nothing.
            int k = (int)(a.DistanceTo(b) / 14f);
            for (int s = 1; s <= k; s++) dense.Add(a.Lerp(b, (float)s / (k + 1)));
        }
        return dense;
    }

    /// <summary>What the rainbow is: the gauge goal, the multipliers for two and three
    /// partners, how the gauge fills, and how bond levels grow. The numbers come from
    /// the content rather than being printed as literals.</summary>
    public static string About(CareerContent content)
    {
        string Levels(int n) => GameText.Format("rainbow.levels", n, null);
        var partners = content.Partners;
        var bond = partners.Bond;
        // Uses the first and last entries, so Levels must not be empty. Both multipliers are
        // worked out at the lowest level's bond training value.
        int lo = partners.Levels[0].BondTraining;
        int hi = partners.Levels[^1].BondTraining;
        int two = PartnerRules.Multiplier([lo, lo]);
        int three = PartnerRules.Multiplier([lo, lo, lo]);
        int start = partners.Levels[0].StartGauge;
        int bestStart = partners.Levels[^1].StartGauge;
        int caught = partners.Hint.BondBonus;
        int per = bond.PerSession;
        int goal = bond.BondTrainingAt;
        var grows = partners.Grows;
        string span = partners.Levels.Length.ToString();
        string what = GameText.Format("rainbow.about.what", CareerTheme.Args(("gauge", goal.ToString()), ("low", lo.ToString()), (nameof(two), Times(two)), (nameof(three), Times(three))));
        string rates = GameText.Format("rainbow.about.gauge", CareerTheme.Args((nameof(per), per.ToString()), ("hint", caught.ToString()), (nameof(start), start.ToString()), ("startTop", bestStart.ToString()), ("levels", span)));
        // The carry wording is only chosen when a career or per-goal growth is set. Otherwise the
        // text names only the range from low to high.
        string grow = grows.Career > 0 || grows.EveryGoal > 0
            ? GameText.Format("rainbow.about.grow-carry", CareerTheme.Args(("low", lo.ToString()), ("high", hi.ToString()), ("levels", span), ("career", Levels(grows.Career)), ("goals", Levels(grows.EveryGoal))))
            : GameText.Format("rainbow.about.grow", CareerTheme.Args(("low", lo.ToString()), ("high", hi.ToString()), ("levels", span)));
        return $"{what}\n{rates}\n{grow}";
    }

    /// <summary>The rainbow session's card: the multiplier and facility, who joins with
    /// what bonus, what the partners add, then <see cref="About"/>.</summary>
    public static string Session(CareerRun run, OptionPreview o)
    {
        var spots = o.Bonded.ToList();
        var shown = run.Content.Rules.Facilities.FirstOrDefault(f => f.Key == o.Action.Facility);
        // Falls back to the option's own label when the facility key matches no known facility.
        string facility = (shown is null ? null : CareerShown.Shown(shown))
            ?? o.Label;
        string who = GameText.List(spots.Select(s => GameText.Format("rainbow.session.who", CareerTheme.Args(("partner", GameText.Name(run.Partner(s.Index))), ("bonus", CardView.Percent(s.BondBonusH)), ("level", run.Deck[s.Index].BondLevel.ToString())))).ToList(), false);
        var gains = o.BondGains;
        // Only stats with a positive gain are listed, over the first five indices, and gains must
        // hold at least five entries. With no gains the "adds" text is empty, which selects the
        // shorter wording below.
        string adds = gains is null ? "" : GameText.List([.. Enumerable.Range(0, 5).Where(i => gains[i] > 0).Select(i => GameText.Format("rainbow.session.add", CareerTheme.Args(("n", CareerTheme.Signed(gains[i])), ("stat", CareerTheme.StatWord(i)))))], false);
        string times = Times(o.BondMultiplier);
        var args = CareerTheme.Args(
            ("partners", GameText.List(spots.Select(s => GameText.Name(run.Partner(s.Index))).ToList(), false)),
            ("gauge", run.Content.Partners.Bond.BondTrainingAt.ToString()),
            (nameof(who), who),
            (nameof(times), times),
            (nameof(adds), adds));
        // Any count other than one, including zero, uses the plural wording.
        string lead = spots.Count == 1
            ? (adds.Length > 0 ? GameText.Format("rainbow.session.one-adds", args) : GameText.Format("rainbow.session.one", args))
            : (adds.Length > 0 ? GameText.Format("rainbow.session.many-adds", args) : GameText.Format("rainbow.session.many", args));
        return GameText.Format("rainbow.session.head", CareerTheme.Args((nameof(times), times), (nameof(facility), facility))) + "\n" + lead + "\n" + About(run.Content);
    }

    /// <summary>A partner's card: an upper-case header with gauge and level, the bond
    /// session reading, then the card and story tips.</summary>
    public static string Partner(CareerRun run, int index, PartnerSpot spot)
    {
        var partners = run.Content.Partners;
        var partner = run.Partner(index);
        var specialty = run.PartnerSpecialty(index);
        var view = run.PartnerCard(index);
        int gauge = run.State.Bonds[index];
        int level = run.Deck[index].BondLevel;
        string head = GameText.Format("rainbow.partner.head", CareerTheme.Args(
            ("partner", GameText.Name(partner).ToUpperInvariant()),
            ("facility", CareerShown.Shown(specialty)),
            (nameof(gauge), gauge.ToString()),
            (nameof(level), level.ToString()),
            ("max", partners.Bond.Max.ToString())));
        string placed = spot?.Facility is string f
            ? CareerShown.Shown(run.Content.Rules.Facilities.First(x => x.Key == f))
            : null;
        string reading;
        if (spot?.BondTraining == true)
        {
            reading = GameText.Format("rainbow.partner.ready", CareerTheme.Args(("facility", CareerShown.Shown(specialty)), ("bonus", CardView.Percent(view.BondTrainingH))));
        }
        else if (gauge >= partners.Bond.BondTrainingAt)
        {
            // At the goal but not on a bond session this turn: say where the partner is.
            reading = GameText.Format("rainbow.partner.high", CareerTheme.Args(("facility", CareerShown.Shown(specialty)), ("bonus", CardView.Percent(view.BondTrainingH))))
                + (spot is null ? "" : " " + (spot.Facility is null ? GameText.Get("rainbow.partner.away") : GameText.Format("rainbow.partner.at", CareerTheme.Args(("facility", placed)))));
        }
        else
        {
            // This is ceiling division: the number of sessions still needed to reach the goal.
            // With goal 80, gauge 55 and 10 per session, it gives 3. The Max guards against a
            // per-session value of zero, but the numerator still adds PerSession - 1 as it stands.
            int until = (partners.Bond.BondTrainingAt - gauge + partners.Bond.PerSession - 1) / Math.Max(1, partners.Bond.PerSession);
            reading = GameText.Format("rainbow.partner.soon", until, CareerTheme.Args(("from", partners.Bond.BondTrainingAt.ToString()), ("facility", CareerShown.Shown(specialty)), ("bonus", CardView.Percent(view.BondTrainingH))));
        }
        string story = string.Join("\n", CareerCardLook.StoryTip(view, run.Pack, run.StoryGiven(index)));
        // Empty tips are dropped so the card never ends on a blank line.
        var lines = new[] { CareerCardLook.Tip(view, run.Pack, run.Content), story }.Where(w => w.Length > 0);
        string tip = string.Join("\n", lines);
        return tip.Length > 0 ? $"{head}\n{reading}\n{tip}" : $"{head}\n{reading}";
    }
}
