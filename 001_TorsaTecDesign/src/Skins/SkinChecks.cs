using System.Text.Json;

namespace TorsaTec.Design.Skins;

/// <summary>
/// The findings a skin is checked for: template colours it leaves stranded,
/// parts it turns into one colour, parts that look the same to colour-blind
/// players, an outline that fades into its fill, flat shading, and a skin
/// that hardly changes the picture.
///
/// These are advice, never errors.
/// </summary>
public static class SkinChecks
{
    // In Oklab units, 0.035 is about the just-noticeable difference. The
    // second is the share of shown pixels a skin must change.
    private const double SameColour = 3.5 / 100.0, ApartColour = 10.0 / 100.0;

    /// <summary>Check a skin against the picture as it was drawn.</summary>
    public static IReadOnlyList<SkinFlag> Check(Skin skin, SkinParts parts, string name, SkinPicture p)
        => Check(skin.Recipe, parts, name, p, SkinPainter.Paint(skin.Recipe, parts, p));

    /// <summary>
    /// <paramref name="r"/> is the recipe to apply; <paramref name="name"/>
    /// labels whatever the flags are about (a skin, or a variant).
    /// </summary>
    public static IReadOnlyList<SkinFlag> Check(SkinRecipe r, SkinParts parts, string name, SkinPicture p, byte[] painted)
    {
        var flags = new List<SkinFlag>();
        int w = p.Width, h = p.Height;

        // The part of every pixel, one-based (0 where nothing is shown, -1
        // where no part knows the colour), and whether the pixel is a line.
        var part = new int[w * h]; var line = new bool[w * h];

        int shown = 0, colourless = 0, recoloured = 0;
        var satL = new List<double>(); var cfL = new List<double>();
        var count = new Dictionary<int, int>();
        // Per part, how many of its pixels the template draws in each colour.
        var hue = new Dictionary<int, Dictionary<uint, int>>();

        // The colour the template mostly draws a part in.
        uint HueOf(int index) => hue.TryGetValue(index, out var drawn) ? drawn.MaxBy(e => e.Value).Key : 0;

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                {
                    int i = y * w + x, o = i * 4;
                    // Pixels under half opacity in the normal picture, or marked as backdrop, are
                    // not counted as shown; their part stays 0, so every later pass skips them.
                    if (p.Normal[o + 3] < 128 || p.Backdrop?[x, y] == true) continue;
                    shown++;
                    uint a = Rgb(p.Normal, o), b = Rgb(p.Shiny, o), c = Rgb(painted, o);
                    if (c != a) recoloured++;
                    // A part is looked up by the normal and shiny colours together, so one normal
                    // colour can belong to different parts depending on its shiny counterpart.
                    bool on = parts.PartOf.TryGetValue(SkinPainter.Pair(a, b), out int k);
                    // Stored one-based so that 0 can mean not shown and -1 unknown; readers
                    // subtract one to get the part index back.
                    part[i] = on ? k + 1 : -1;
                    // On the Topos surface a known part's own role decides whether it is a line;
                    // elsewhere the role is worked out from the two colours.
                    line[i] = (on && p.Surface == SkinSurface.Topos ? parts.Parts[k].Role : SkinPainter.Role(a, b, p.Surface)) == "line";
                    if (!on) colourless++;
                    // Line pixels are left out of the part counts, the hue tallies and both
                    // lightness lists, so outlines never weigh on merge sizes or on the shading
                    // span.
                    if (line[i]) continue;
                    if (on) { count[k] = count.GetValueOrDefault(k) + 1; var c2 = hue.TryGetValue(k, out var d) ? d : hue[k] = new(); c2[a] = c2.GetValueOrDefault(a) + 1; }
                    cfL.Add(SkinColour.Lab(a).L);
                    satL.Add(SkinColour.Lab(c).L);
                }
        // With nothing shown every ratio below would divide by zero or flag a blank picture, so an
        // empty list is returned.
        if (shown == 0) return flags;

        // Template colours no part knows keep their own colour in the skin.
        if (colourless > 0)
        {
            // More than 2% of shown pixels makes the flag serious: 50 stranded pixels out of 2000
            // shown is 2.5%, so high.
            bool high = colourless > shown * 0.02;
            flags.Add(new(SkinFlagKind.Stranded, high, name,
                $"{colourless} {(colourless == 1 ? "pixel keeps its" : "pixels keep their")} own colour: no part knows {(colourless == 1 ? "it" : "them")}", null));
        }
        // The boundary checks are skipped for the levels and metal recipes.
        bool targeted;
        switch (r.Kind) { case "levels": case "metal": targeted = true; break; default: targeted = false; break; }
        if (!targeted)
        {
        // Each part against the part at its right and below it, lines left
        // out: how many pixel pairs meet, and the summed differences across
        // them in the template and in the skin.
        var border = new Dictionary<(int, int), (int N, double Model, double Painted)>();
        void Edge(int i, int j)
        {
            int a = part[i], bb = part[j];
            // Only the neighbour is checked here; the caller has already skipped a current pixel
            // that is hidden, unknown or a line, so both sides are real, different parts.
            if (bb <= 0 || bb == a || line[j]) return;
            // The key is the zero-based pair, smaller index first, so a boundary found from either
            // side adds to the same entry.
            var pair = a < bb ? (a - 1, bb - 1) : (bb - 1, a - 1);
            var t = border.GetValueOrDefault(pair);
            border[pair] = (t.N + 1, t.Model + Dist(SkinColour.Lab(Rgb(p.Normal, i * 4)), SkinColour.Lab(Rgb(p.Normal, j * 4))),
                t.Painted + Dist(SkinColour.Lab(Rgb(painted, i * 4)), SkinColour.Lab(Rgb(painted, j * 4))));
        }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (part[i] <= 0 || line[i]) continue;
                if (x + 1 < w) Edge(i, i + 1);
                if (y + 1 < h) Edge(i, i + w);
            }
        // Pairs the template keeps apart that the skin turns into one colour,
        // longest boundaries first. Small parts or short boundaries are not
        // flagged; large ones with long boundaries are flagged as serious.
        foreach (var ((joined, others), t) in border.OrderByDescending(t => t.Value.N))
        {
            // Mean differences per meeting pixel pair, in Oklab units.
            double near = t.Model / t.N, far = t.Painted / t.N;
            int m = Math.Min(count.GetValueOrDefault(joined), count.GetValueOrDefault(others));
            // A merge needs the template to keep the parts clearly apart (at least 0.06), the skin
            // to bring them under 0.0245, and that to be under 35% of the template's gap: 0.08
            // becoming 0.02 qualifies, 0.08 becoming 0.03 does not.
            if (!(near >= 0.06 && far < 0.0245 && far < near * 0.35)) continue;
            var join = parts.Parts[joined]; var other = parts.Parts[others];
            // Size is taken from the smaller of the two parts. Serious needs it at 3% of shown
            // pixels and a boundary of 20 pairs; a plain flag needs 1% and 8 pairs.
            bool gross = m >= shown * 0.03 && !(t.N < 20);
            bool flagged = gross || (m >= shown * 0.01 && !(t.N < 8));
            if (flagged) flags.Add(new(SkinFlagKind.PartsMerge, gross, name,
                $"{join.Name} and {other.Name} turn the same colour",
                [HueOf(joined), HueOf(others)]));
        }
        // The colour-blind pass over the same pairs: two parts the skin keeps
        // apart, and the template keeps apart under the simulated vision, but
        // that the skin shows the same under it. One flag per vision at most.
        foreach (var vision in SkinVision.ColourBlind)
        {
            var seen = new Dictionary<uint, (double L, double A, double B)>();
            // Lab of the simulated colour, cached per colour.
            (double L, double A, double B) Sim(uint c) => seen.TryGetValue(c, out var v) ? v : seen[c] = SkinColour.Lab(SkinVision.See(c, vision));
            var lost = new Dictionary<(int, int), (int N, double Model, double Painted)>();
            void Blind(int i, int j)
            {
                int a = part[i], bb = part[j];
                if (bb <= 0 || bb == a || line[j]) return;
                var pair = a < bb ? (a - 1, bb - 1) : (bb - 1, a - 1);
                var t = lost.GetValueOrDefault(pair);
                lost[pair] = (t.N + 1, t.Model + Dist(Sim(Rgb(p.Normal, i * 4)), Sim(Rgb(p.Normal, j * 4))),
                    t.Painted + Dist(Sim(Rgb(painted, i * 4)), Sim(Rgb(painted, j * 4))));
            }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (part[i] <= 0 || line[i]) continue;
                    if (x + 1 < w) Blind(i, i + 1);
                    if (y + 1 < h) Blind(i, i + w);
                }
            foreach (var ((joined, others), t) in lost.OrderByDescending(t => t.Value.N))
            {
                // This lookup relies on both passes collecting the same pixel pairs under the same
                // rules, so every key in lost is also in border.
                var b = border[(joined, others)]; double far = b.Painted / b.N, near = t.Model / t.N, seeBlind = t.Painted / t.N;
                int m = Math.Min(count.GetValueOrDefault(joined), count.GetValueOrDefault(others));
                // Flagged only when the skin keeps the parts apart in normal vision and the
                // template keeps them apart in this vision, yet the skin falls under the
                // just-noticeable difference in it, for parts of at least 3% and boundaries of 20
                // pairs.
                if (!(far >= 0.06 && near >= 0.06 && seeBlind < SameColour && m >= shown * 0.03) || t.N < 20) continue;
                flags.Add(new(SkinFlagKind.ColourBlind, false, name,
                    $"{parts.Parts[joined].Name} and {parts.Parts[others].Name} look the same to {SkinVision.Label(vision).ToLowerInvariant()} players", [HueOf(joined), HueOf(others)]));
                // Pairs are in order of longest boundary, so the one flag kept per vision is the
                // longest such boundary.
                break;
            }
        }
        }

        // The outline against the fill beside it: flagged when the skin
        // leaves it close to the fill and much closer than the template did.
        {
        double fillAround = 0, fillPainted = 0;
        int fillN = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                // Unknown-part line pixels are included here; only hidden ones are skipped.
                if (part[i] == 0 || !line[i]) continue;
                foreach (int j in new[] { x + 1 < w ? i + 1 : -1, x > 0 ? i - 1 : -1, y + 1 < h ? i + w : -1, y > 0 ? i - w : -1 })
                {
                    if (j < 0 || part[j] == 0 || line[j]) continue;
                    fillAround += Dist(SkinColour.Lab(Rgb(p.Normal, i * 4)), SkinColour.Lab(Rgb(p.Normal, j * 4)));
                    fillPainted += Dist(SkinColour.Lab(Rgb(painted, i * 4)), SkinColour.Lab(Rgb(painted, j * 4)));
                    fillN++;
                }
            }
        // Fewer than 12 line-to-fill contacts are too few to judge the outline on.
        if (fillN >= 12)
        {
            double around = fillAround / fillN, stays = fillPainted / fillN;
            // Flagged when the skin leaves the outline under 0.12 from its fill and under 60% of
            // the template's gap: 0.20 becoming 0.10 qualifies.
            if (stays < 0.12 && stays < around * 0.6)
                flags.Add(new(SkinFlagKind.OutlineFades, true, name, "the outline fades into the colours inside it", null));
        }
        }

        double span = Span(satL), psych = Span(cfL);
        // Flat means the skin's lightness span is under 0.25 while the template's was at least
        // 0.35; a template that was already flat is never flagged.
        if (span < 0.25 && psych >= 0.35)
            flags.Add(new(SkinFlagKind.Flat, false, name, "the shading looks flat", null));
        // Under 10% of shown pixels changed counts as hardly changing the picture.
        if (recoloured < shown * ApartColour)
            flags.Add(new(SkinFlagKind.Unchanged, false, name, "the skin hardly changes it", null));
        return flags;
    }

    /// <summary>The lightness range between the 5th and 95th percentile.</summary>
    private static double Span(List<double> ls)
    {
        if (ls.Count == 0) return 0;
        ls.Sort();
        // Indices are truncated: with 21 values lo is 1 and hi is 19.
        int lo = (int)((ls.Count - 1) * 0.05), hi = (int)((ls.Count - 1) * 0.95);
        return ls[hi] - ls[lo];
    }

    /// <summary>
    /// Reads R, G and B at byte offset i, ignoring alpha, into 0xRRGGBB.
    /// </summary>
    private static uint Rgb(byte[] px, int i) => ((uint)px[i] << 16) | ((uint)px[i + 1] << 8) | px[i + 2];

    private static double Dist((double L, double A, double B) a, (double L, double A, double B) b) => Dist(a.L, a.A, a.B, b.L, b.A, b.B);
    private static double Dist(double l1, double a1, double b1, double l2, double a2, double b2)
        => Math.Sqrt((l1 - l2) * (l1 - l2) + (a1 - a2) * (a1 - a2) + (b1 - b2) * (b1 - b2));
}
