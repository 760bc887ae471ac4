namespace TorsaTec.Design.Skins;

/// <summary>
/// Repaints a picture by a recipe. Every shown pixel is known by its normal and shiny colours
/// together (<see cref="Pair"/>), which name its part; the recipe then gives each part its new
/// colours, worked in Oklch so a part keeps its own shading from dark to light.
/// </summary>
public static class SkinPainter
{
    /// <summary>A normal colour and its shiny counterpart as one key: the normal in the high 24 bits.</summary>
    public static ulong Pair(uint normal, uint shiny) => (ulong)(normal & 0xFFFFFF) << 24 | (shiny & 0xFFFFFF);

    /// <summary>How many shown pixels (half opaque or more, off the backdrop) carry each pair.</summary>
    public static Dictionary<ulong, int> Count(SkinPicture p)
    {
        var counts = new Dictionary<ulong, int>();
        for (int y = 0; y < p.Height; y++)
            for (int x = 0; x < p.Width; x++)
            {
                int o = (y * p.Width + x) * 4;
                if (p.Normal[o + 3] < 128 || p.Backdrop?[x, y] == true) continue;
                var key = Pair(Rgb(p.Normal, o), Rgb(p.Shiny, o));
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        return counts;
    }

    /// <summary>
    /// The role two colours play where no part says: a line where both are dark, neutral where the
    /// normal colour has next to no chroma, else a colour.
    /// </summary>
    public static string Role(uint normal, uint shiny, SkinSurface surface)
    {
        var (l, c, _) = SkinColour.Lch(normal);
        if (l < 0.3 && SkinColour.Lch(shiny).L < 0.3) return "line";
        return c < 0.03 ? "neutral" : "colour";
    }

    /// <summary>
    /// Each part's tone over the pixels counted for it: its mean lightness, chroma and hue, and the
    /// lightness at its 5th and 95th percentile.
    /// </summary>
    public static (double L, double C, double H, double Lo, double Hi)[] Shades(SkinParts parts, SkinSurface surface,
        IReadOnlyDictionary<ulong, int> counts)
    {
        var tones = new (double L, double C, double H, double Lo, double Hi)[parts.Parts.Count];
        for (int k = 0; k < tones.Length; k++)
        {
            var own = counts.Where(c => parts.PartOf.TryGetValue(c.Key, out int i) && i == k)
                .Select(c => (Lch: SkinColour.Lch((uint)(c.Key >> 24)), N: c.Value))
                .OrderBy(c => c.Lch.L).ToList();
            double n = own.Sum(c => c.N);
            if (n == 0) continue;
            double x = own.Sum(c => c.N * Math.Cos(c.Lch.H * Math.PI / 180)), y = own.Sum(c => c.N * Math.Sin(c.Lch.H * Math.PI / 180));
            tones[k] = (own.Sum(c => c.N * c.Lch.L) / n, own.Sum(c => c.N * c.Lch.C) / n,
                SkinColour.Mod(Math.Atan2(y, x) * 180 / Math.PI, 360), Percentile(own, n * 0.05), Percentile(own, n * 0.95));
        }
        return tones;
    }

    static double Percentile(List<((double L, double C, double H) Lch, int N)> sorted, double at)
    {
        double seen = 0;
        foreach (var c in sorted)
            if ((seen += c.N) >= at) return c.Lch.L;
        return sorted[^1].Lch.L;
    }

    /// <summary>The picture repainted by the recipe, as RGBA8 of its size.</summary>
    public static byte[] Paint(SkinRecipe r, SkinParts parts, SkinPicture p)
    {
        var tones = Shades(parts, p.Surface, Count(p));
        var keep = r.Keep.Length == 0 ? [] : SkinPick.Parts(parts, r.Keep);
        var painted = (byte[])p.Normal.Clone();
        double strength = r.StrengthFor(p.Surface);
        for (int y = 0; y < p.Height; y++)
            for (int x = 0; x < p.Width; x++)
            {
                int o = (y * p.Width + x) * 4;
                if (p.Normal[o + 3] == 0 || (!r.PaintBackdrop && p.Backdrop?[x, y] == true)) continue;
                uint a = Rgb(p.Normal, o), b = Rgb(p.Shiny, o);
                if (!parts.PartOf.TryGetValue(Pair(a, b), out int k) || keep.Contains(k)) continue;
                uint c = Colour(r, parts, tones, k, r.FromShiny ? b : a, b, p, x, y);
                c = Drawn(r, p, o / 4, c);
                Put(painted, o, strength >= 1 ? c : Mix(a, c, strength));
            }
        foreach (var mark in r.Marks) Mark(mark, parts, p, painted);
        return painted;
    }

    /// <summary>
    /// Lays one mark on the parts it picks, in every cell: its artwork centred at its place across and
    /// down the parts' extent there, each pixel drawn bigger on the big faces, over their pixels only.
    /// </summary>
    static void Mark(SkinMark mark, SkinParts parts, SkinPicture p, byte[] painted)
    {
        var on = SkinPick.Parts(parts, [mark.On]);
        int scale = SkinPick.Scale(p.Surface);
        bool On(int x, int y)
        {
            int o = (y * p.Width + x) * 4;
            return p.Normal[o + 3] >= 128 && p.Backdrop?[x, y] != true
                && parts.PartOf.TryGetValue(Pair(Rgb(p.Normal, o), Rgb(p.Shiny, o)), out int k) && on.Contains(k);
        }
        foreach (var cell in p.Cells ?? [(0, 0, p.Width, p.Height)])
        {
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            for (int y = cell.Y; y < Math.Min(p.Height, cell.Y + cell.H); y++)
                for (int x = cell.X; x < Math.Min(p.Width, cell.X + cell.W); x++)
                    if (On(x, y)) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }
            if (x1 < 0) continue;
            int left = (int)Math.Floor(x0 + mark.X * (x1 - x0) + 0.5 - mark.Width * scale / 2.0),
                top = (int)Math.Floor(y0 + mark.Y * (y1 - y0) + 0.5 - mark.Height * scale / 2.0);
            for (int y = 0; y < mark.Height * scale; y++)
                for (int x = 0; x < mark.Width * scale; x++)
                    if (mark.At(x / scale, y / scale) is { } colour && left + x >= x0 && left + x <= x1
                        && top + y >= y0 && top + y <= y1 && On(left + x, top + y))
                        Put(painted, ((top + y) * p.Width + left + x) * 4, colour);
        }
    }

    /// <summary>
    /// The picture repainted, and its effect map beside it: each shown pixel opaque, its part's index
    /// plus one in red (0 for none), its place in its part's shading in green, and in blue bit 1 for a
    /// line and bit 2 for an accent.
    /// </summary>
    public static (byte[] Body, byte[] Fx) PaintWithFx(SkinRecipe r, SkinParts parts, SkinPicture p)
    {
        var tones = Shades(parts, p.Surface, Count(p));
        var fx = new byte[p.Width * p.Height * 4];
        for (int y = 0; y < p.Height; y++)
            for (int x = 0; x < p.Width; x++)
            {
                int o = (y * p.Width + x) * 4;
                if (p.Normal[o + 3] < 128 || p.Backdrop?[x, y] == true) continue;
                uint a = Rgb(p.Normal, o), b = Rgb(p.Shiny, o);
                fx[o + 3] = 255;
                bool on = parts.PartOf.TryGetValue(Pair(a, b), out int k);
                if (on)
                {
                    fx[o] = (byte)Math.Min(255, k + 1);
                    fx[o + 1] = (byte)Math.Round(Along(tones[k], SkinColour.Lch(a).L, 1) * 255);
                }
                var role = on ? parts.Parts[k].Role : Role(a, b, p.Surface);
                fx[o + 2] = (byte)((role == "line" ? 1 : 0) | (on && parts.Parts[k].Accent ? 2 : 0));
            }
        return (Paint(r, parts, p), fx);
    }

    /// <summary>
    /// Where the counted colours land on each palette the recipe walks, by the editor's key for it
    /// (<c>ramp</c>, <c>ramps/0</c>, <c>parts/body</c>, <c>levels</c>, a nested recipe's under <c>top/</c>
    /// or <c>bottom/</c>): each place along it with how many pixels land there.
    /// </summary>
    public static IReadOnlyDictionary<string, List<(double, int)>> RampUse(SkinRecipe r, SkinParts parts, SkinSurface surface,
        IReadOnlyDictionary<ulong, int> counts)
    {
        var use = new Dictionary<string, List<(double, int)>>();
        Use(r, parts, Shades(parts, surface, counts), counts, "", use);
        return use;
    }

    static void Use(SkinRecipe r, SkinParts parts, (double L, double C, double H, double Lo, double Hi)[] tones,
        IReadOnlyDictionary<ulong, int> counts, string prefix, Dictionary<string, List<(double, int)>> use)
    {
        if (r.Kind == "gradient")
        {
            if (r.Top is { } top) Use(top, parts, tones, counts, prefix + "top/", use);
            if (r.Bottom is { } bottom) Use(bottom, parts, tones, counts, prefix + "bottom/", use);
            return;
        }
        var ranked = parts.Parts.Where(q => q.Role == "colour").OrderByDescending(q => q.Share).ToList();
        foreach (var (pair, n) in counts)
        {
            if (!parts.PartOf.TryGetValue(pair, out int k)) continue;
            var part = parts.Parts[k];
            if (part.Role == "line" && (r.Line is not null || Outlined(r))) continue;
            double l = SkinColour.Lch((uint)(pair >> 24)).L, t = Along(tones[k], l, r.Gamma);
            int band = Band(r, tones[k]);
            (string Key, double At)? on = r.Kind switch
            {
                "ramps" when part.Role == "neutral" => r.Neutral is null ? null : ("neutral", t),
                "ramps" when part.Accent && r.AccentRamp is { Length: > 0 } => ("accent", t),
                "ramps" when part.Accent && r.Accent is not null => null,
                "ramps" when band >= 0 => ($"byHue/{band}", r.Span.Lo + (r.Span.Hi - r.Span.Lo) * t),
                "ramps" when r.Ramps.Length > 0 => ($"ramps/{Math.Max(0, ranked.IndexOf(part)) % r.Ramps.Length}", r.Span.Lo + (r.Span.Hi - r.Span.Lo) * t),
                "parts" when r.Parts.TryGetValue(part.Name, out var paint) && paint.Ramp is { Length: > 0 } =>
                    ($"parts/{part.Name}", Math.Clamp(0.5 + (t - 0.5) * paint.Contrast, 0, 1)),
                "levels" => ("levels", l),
                "metal" => ("ramp", Math.Clamp(l * r.LightScale + r.LightLift, 0, 1)),
                _ => null,
            };
            if (on is not { } at) continue;
            if (!use.TryGetValue(prefix + at.Key, out var list)) use[prefix + at.Key] = list = [];
            list.Add((at.At, n));
        }
    }

    /// <summary>Whether the kind has an outline of its own to set, so that with none set its line parts keep their drawn colour.</summary>
    static bool Outlined(SkinRecipe r) => r.Kind is "ramps" or "theme" or "metal";

    /// <summary>The first of the recipe's hue bands a part's tone falls in (a band whose first hue is above its last wraps past 360), or -1.</summary>
    static int Band(SkinRecipe r, (double L, double C, double H, double Lo, double Hi) tone)
    {
        for (int i = 0; i < (r.ByHue?.Length ?? 0); i++)
        {
            var b = r.ByHue![i];
            if (tone.C >= b.MinChroma && (b.Lo <= b.Hi ? tone.H >= b.Lo && tone.H <= b.Hi : tone.H >= b.Lo || tone.H <= b.Hi)) return i;
        }
        return -1;
    }

    /// <summary>An accent part's colour: the accent palette walked by its shading, or the accent colour its shading is moved onto; null with neither.</summary>
    static uint? Accent(SkinRecipe r, (double L, double C, double H, double Lo, double Hi) tone, double l, double t)
    {
        if (r.AccentRamp is { Length: > 0 } ramp) return ramp.Colour(t);
        if (r.Accent is not { } accent) return null;
        var (al, ac, ah) = SkinColour.Lch(accent);
        return SkinColour.FromLch(al + (l - tone.L), ac, ah);
    }

    /// <summary>Where a lightness sits in its part's shading, 0 at its darkest and 1 at its lightest, through the gamma.</summary>
    static double Along((double L, double C, double H, double Lo, double Hi) tone, double l, double gamma) =>
        Math.Pow(tone.Hi - tone.Lo > 1e-6 ? Math.Clamp((l - tone.Lo) / (tone.Hi - tone.Lo), 0, 1) : 0.5, gamma);

    /// <summary>A part's new colour for one pixel of <paramref name="source"/>.</summary>
    static uint Colour(SkinRecipe r, SkinParts parts, (double L, double C, double H, double Lo, double Hi)[] tones,
        int k, uint source, uint shiny, SkinPicture p, int x, int y)
    {
        var part = parts.Parts[k];
        var tone = tones[k];
        var (l, ch, h) = SkinColour.Lch(source);
        double t = Along(tone, l, r.Gamma);
        uint c;
        if (part.Role == "line" && r.Line is { } line)
        {
            var (ll, lc, lh) = SkinColour.Lch(line);
            c = SkinColour.FromLch(ll + (l - tone.L) * r.LineLift, lc, lh);
        }
        // With no outline colour set, the outline keeps its drawn colour.
        else if (part.Role == "line" && Outlined(r)) c = source;
        else
            c = r.Kind switch
            {
                "shiny" => shiny,
                "parts" => r.Parts.TryGetValue(part.Name, out var paint) ? Paint(paint, l, ch, h, tone, t) : source,
                "ramps" => Ramps(r, parts, part, tone, l, t, source),
                "levels" => r.Levels.Length == 0 ? source : r.Levels[Level(r.Cuts, r.Levels.Length, l)],
                "metal" => r.Ramp.Length == 0 ? source : r.Ramp.Colour(Math.Clamp(l * r.LightScale + r.LightLift, 0, 1)),
                "theme" => Theme(r, part, tone, l, ch, h, t),
                "gradient" => (Top(p, x, y) ? r.Top : r.Bottom) is { } half ? Colour(half, parts, tones, k, source, shiny, p, x, y) : source,
                _ => source,
            };
        foreach (var pattern in r.Patterns)
            if (pattern.Ramp.Length > 0 && SkinPick.Parts(parts, pattern.On).Contains(k) && pattern.Covers(x, y))
                c = pattern.Ramp.Colour(t);
        foreach (var (name, tune) in r.Tune)
            if (name == part.Name)
            {
                var (tl, tc, th) = SkinColour.Lch(c);
                c = SkinColour.FromLch(tone.L + (tl - tone.L) * tune.Contrast + tune.Light, tc * tune.Chroma, th);
            }
        if (r.HueShift != 0)
        {
            var (sl, sc, sh) = SkinColour.Lch(c);
            c = SkinColour.FromLch(sl, sc, sh + r.HueShift);
        }
        return c;
    }

    /// <summary>A hand-made part: a ramp walked by lightness, or a colour its shading is moved onto.</summary>
    static uint Paint(PartPaint paint, double l, double ch, double h, (double L, double C, double H, double Lo, double Hi) tone, double t)
    {
        if (paint.Ramp is { Length: > 0 } ramp) return ramp.Colour(Math.Clamp(0.5 + (t - 0.5) * paint.Contrast, 0, 1));
        if (paint.To is not { } to) return SkinColour.FromLch(l, ch, h);
        var (tl, tc, th) = SkinColour.Lch(to);
        return SkinColour.FromLch(tl + (l - tone.L) * paint.Contrast, tc + (ch - tone.C) * paint.ChromaFollow, th);
    }

    /// <summary>Palettes by size: the biggest colour part walks the first, the next the second, and so on.</summary>
    static uint Ramps(SkinRecipe r, SkinParts parts, SkinPart part, (double L, double C, double H, double Lo, double Hi) tone,
        double l, double t, uint source)
    {
        if (part.Role == "neutral") return r.Neutral is { Length: > 0 } n ? n.Colour(t) : source;
        if (part.Accent && Accent(r, tone, l, t) is { } accent) return accent;
        // A part inside a hue band walks that band's palette instead.
        if (Band(r, tone) is >= 0 and var band) return r.ByHue![band].Ramp.Colour(r.Span.Lo + (r.Span.Hi - r.Span.Lo) * t);
        if (r.Ramps.Length == 0) return source;
        var rank = parts.Parts.Where(q => q.Role == "colour").OrderByDescending(q => q.Share).ToList().IndexOf(part);
        var ramp = r.Ramps[Math.Max(0, rank) % r.Ramps.Length];
        return ramp.Colour(r.Span.Lo + (r.Span.Hi - r.Span.Lo) * t);
    }

    /// <summary>
    /// Every hue leans toward the recipe's, by less the further it has to go; with a pivot, the pivot's
    /// hue lands on the recipe's and the others spread round it. Accent parts take the accent.
    /// </summary>
    static uint Theme(SkinRecipe r, SkinPart part, (double L, double C, double H, double Lo, double Hi) tone,
        double l, double ch, double h, double t)
    {
        if (part.Role == "neutral")
            return SkinColour.FromLch(l * r.NeutralScale + r.NeutralLift, r.NeutralChroma, r.Hue);
        if (part.Accent && Accent(r, tone, l, t) is { } accent) return accent;
        double pull = 1 - r.Spread;
        return SkinColour.FromLch(l * r.LightScale + r.LightLift, ch * r.ChromaScale + r.ChromaAdd,
            r.Pivot is { } pivot ? r.Hue + SkinColour.HueDiff(h, pivot) * r.Spread : h + SkinColour.HueDiff(r.Hue, h) * pull);
    }

    /// <summary>Which of <paramref name="count"/> levels a lightness falls in: by the cuts, else evenly.</summary>
    static int Level(double[] cuts, int count, double l)
    {
        int i = cuts.Length > 0 ? cuts.Count(c => l >= c) : (int)(l * count);
        return Math.Clamp(i, 0, count - 1);
    }

    /// <summary>Whether a pixel is in the top half of its cell (the whole picture where it has no cells).</summary>
    static bool Top(SkinPicture p, int x, int y)
    {
        var cell = p.Cells?.FirstOrDefault(c => x >= c.X && x < c.X + c.W && y >= c.Y && y < c.Y + c.H)
            ?? (0, 0, p.Width, p.Height);
        var middle = cell.Y + cell.H / 2.0;
        // The row on the middle is dithered between the two.
        return Math.Abs(y + 0.5 - middle) < 0.5 ? (x + y) % 2 == 0 : y < middle;
    }

    /// <summary>The recipe's markings over the picture's own drawings of them: each layer in its colour.</summary>
    static uint Drawn(SkinRecipe r, SkinPicture p, int i, uint c)
    {
        if (p.Drawn is null) return c;
        foreach (var marking in r.Markings)
            if (p.Drawn.TryGetValue(marking.Kind, out var layers) && layers[i] > 0)
            {
                var colour = marking.Colours[Math.Min(layers[i] - 1, marking.Colours.Length - 1)];
                var (l, _, _) = SkinColour.Lch(c);
                var (ml, mc, mh) = SkinColour.Lch(colour);
                c = SkinColour.FromLch(ml + (l - ml) * marking.Shade, mc, mh);
            }
        return c;
    }

    static uint Mix(uint a, uint b, double f)
    {
        var (l1, a1, b1) = SkinColour.Lab(a);
        var (l2, a2, b2) = SkinColour.Lab(b);
        return SkinColour.FromLab(l1 + (l2 - l1) * f, a1 + (a2 - a1) * f, b1 + (b2 - b1) * f);
    }

    static uint Rgb(byte[] px, int o) => (uint)(px[o] << 16 | px[o + 1] << 8 | px[o + 2]);

    static void Put(byte[] px, int o, uint c)
    {
        px[o] = (byte)(c >> 16); px[o + 1] = (byte)(c >> 8); px[o + 2] = (byte)c;
    }
}
