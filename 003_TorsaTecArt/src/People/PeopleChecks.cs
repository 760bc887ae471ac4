using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Art.Imaging;

namespace TorsaTec.Art.People;

/// <summary>
/// Checks on the people book: what should be true of its poses, parts, moods, looks and the
/// figures it lays, and a line for each thing that isn't.
/// </summary>
public static class PeopleChecks
{
    /// <summary>The largest an arm part may be.</summary>
    public const int ArmRows = 6;
    public const int ArmColumns = 6;

    public static List<string> Run(PeopleBook book)
    {
        var all = new List<string>();
        foreach (var pose in book.Poses.Values)
            for (int f = 0; f < pose.Frames.Length; f++)
            {
                // Arm sides come from the ".L" and ".R" name endings; a frame with two lefts and
                // no right fails even though it has two arms.
                int left = pose.Frames[f].Count(n => n.StartsWith("arm/") && n.EndsWith(".L"));
                // Same rule as the left count, matching the ".R" ending.
                int right = pose.Frames[f].Count(n => n.StartsWith("arm/") && n.EndsWith(".R"));
                // Frames are reported from one, not zero.
                if (left != 1 || right != 1) all.Add($"pose {pose.Name} frame {f + 1}: {left} left and {right} right arms (one each)");
            }
        // Every arm fits ArmColumns x ArmRows and has its hand in one piece; no other part has a hand.
        foreach (var part in book.Parts.Values)
        {
            // Either case of 'n' marks a hand pixel.
            bool hand = part.Rows.Any(r => r.Contains('n') || r.Contains('N'));
            if (part.Slot != "arm")
            {
                if (hand) all.Add($"{part.Name}: only arms have hands (the letter n)");
                continue;
            }
            if (part.Height > ArmRows || part.Width > ArmColumns)
                all.Add($"{part.Name}: {part.Width} x {part.Height}, longer than an arm can be ({ArmColumns} x {ArmRows})");
            // Hands join four-way only: two hand cells meeting at a corner are two hands.
            int pieces = Blobs(part.Width, part.Height, (x, y) => part.Letter(x, y) is 'N' or 'n', eight: false);
            if (pieces != 1) all.Add($"{part.Name}: {pieces} hands (one)");
        }
        // A part named with @posture is a version for that posture, so the posture has to be in the book.
        foreach (var name in book.Parts.Keys)
            if (name.Contains('@') && !book.Postures.ContainsKey(name[(name.IndexOf('@') + 1)..]))
                all.Add($"{name}: a version for a posture the book doesn't have");
        // Every pose a mood takes is in the book, and every part a look or an expression takes
        // is drawn — the book's own, each folk's and the supporting ones.
        foreach (var map in book.Moods.Values
                                 .Concat(book.Folks.SelectMany(f => f.Moods.Values))
                                 .Concat(book.SupportMoods.Values))
            foreach (var name in map.Keys.Where(p => !book.Poses.ContainsKey(p)))
                all.Add($"a mood takes pose {name}, which isn't in the book");
        foreach (var part in book.Looks.Values
                                 .Concat(book.Folks.SelectMany(f => f.Looks.Values))
                                 .Append(book.SupportLooks)
                                 .SelectMany(l => l.Keys)
                                 .Concat(book.Expressions.Values.SelectMany(e => e).SelectMany(e => e.Swaps.Values))
                                 .Distinct()
                                 .SelectMany(PeopleBook.PartsOf)
                                 .Where(p => !book.Parts.ContainsKey(p)))
            all.Add("a look takes part " + part + ", which isn't drawn");

        // Eyes, brows and mouths that aren't placed on their own keep a clear pixel between
        // parts of different slots.
        var faceParts = book.Parts.Values.Where(p => p.Slot is "eyes" or "brows" or "mouth" && p.At == null).ToList();
        foreach (var a in faceParts)
            foreach (var b in faceParts.Where(b => string.CompareOrdinal(a.Slot, b.Slot) < 0))
                if (Touching(a, b)) all.Add(a.Name + " and " + b.Name + " touch: keep a clear pixel between them");

        // Each folk is laid with every face it can show, in every posture and every frame of
        // its poses: the figure's own problems, each arm's hand, the figure being in one piece
        // and nothing on the picture's edge are checked.
        foreach (var folk in book.Folks)
        {
            // A fixed seed makes the dressed palette the same on every run, so reports repeat.
            var dressed = PeoplePainter.Dress(book, folk, new Rng(1), Array.Empty<string>());
            // The first way listed for each slot is the folk's default face; the loop below adds
            // each other way one slot at a time, leaving the rest at the default.
            var moods = book.LooksOf(folk).ToDictionary(l => l.Key, l => l.Value.Keys.First());
            var faces = new List<(string, Dictionary<string, string>)>() { ("", moods) };
            foreach (var (slot, ways) in book.LooksOf(folk))
                foreach (var look in ways.Keys.Skip(1))
                    faces.Add((", " + slot + " \"" + look + "\"", new(moods) { [slot] = look }));
            // A folk who supports is also laid in each supporting look.
            if (folk.Supports)
                foreach (var call in book.SupportLooks.Keys.Where(c => c != ""))
                    faces.Add((", supporting in \"" + call + "\"", new(moods) { ["support"] = call }));

            foreach (var (name, ways) in book.Expressions)
                for (int face = 0; face < ways.Count; face++)
                {
                    // A copy, so an expression's swaps never leak into the shared defaults or the
                    // next face.
                    var named = new Dictionary<string, string>(moods);
                    foreach (var (slot, paint) in ways[face].Swaps) named[slot] = paint;
                    faces.Add((", " + name + " face " + (face + 1), named));
                }

            foreach (var posture in book.Postures.Keys)
            foreach (var (label, named) in faces)
            {
                // Every pose of the folk that the book has.
                foreach (var pose in book.PosesOf(folk).Where(book.Poses.ContainsKey))
                for (int f = 0; f < book.Poses[pose].Frames.Length; f++)
                {
                    var where = $"{folk.Name}{label}, {posture}, {pose} frame {f + 1}";
                    var fig = Figure.Lay(book, folk,
                        named.Values.SelectMany(PeopleBook.PartsOf), pose, f, posture);
                    fig.Ink(dressed.Palette);
                    all.AddRange(fig.Problems.Select(p => where + ": " + p));
                    // Each arm the frame names, counted as the part it is drawn as in this
                    // posture, shows its hand in one piece.
                    foreach (var arm in book.Poses[pose].Frames[f].Where(n => n.StartsWith("arm/")))
                    {
                        // A posture may swap in its own version of an arm, so the hand is counted
                        // under the name that actually owns the pixels, falling back to the
                        // frame's name.
                        var drawn = book.PartFor(arm, posture)?.Name ?? arm;
                        int holding = Blobs(fig.Width, fig.Height,
                            (x, y) => fig.Owners[x, y] == drawn && fig.Letters[x, y] is 'N' or 'n', eight: false);
                        if (holding != 1) all.Add($"{where}: {arm}'s hand shows in {holding} pieces (one)");
                    }

                    // Eight-way joining here means figure pixels touching only at a corner still
                    // count as one piece; "air" pixels are left out so they cannot bridge two
                    // parts.
                    int pieces = Blobs(fig.Width, fig.Height, (x, y) => fig.Solid(x, y) && fig.Slot(x, y) != "air", eight: true);
                    if (pieces != 1) all.Add($"{where}: in {pieces} pieces (one)");
                    int onEdge = 0;
                    for (int x = 0; x < fig.Width; x++) if (fig.Solid(x, 0)) onEdge++;
                    // Bottom row is not checked; only the top, left and right edges need room for
                    // the outline.
                    for (int y = 0; y < fig.Height; y++) if (fig.Solid(0, y) || fig.Solid(fig.Width - 1, y)) onEdge++;
                    // A corner pixel is counted twice, once by each loop.
                    if (onEdge > 0) all.Add($"{where}: {onEdge} pixels on the picture's edge, with no room for the outline");
                }
            }
        }
        return all;
    }

    // Two parts touch when any of their own pixels lie within one pixel of each other, diagonals included.
    static bool Touching(Part a, Part b)
    {
        var owned = Owned(b).ToHashSet();
        // Compares every pixel with every pixel, so the cost grows with the product of both parts'
        // sizes.
        return Owned(a).Any(p => owned.Any(q => Math.Abs(p.X - q.X) <= 1 && Math.Abs(p.Y - q.Y) <= 1));
    }

    /// <summary>A part's own pixels, placed at its row: every cell but '.' and '_'.</summary>
    internal static IEnumerable<(int X, int Y)> Owned(Part p)
        => Enumerable.Range(0, p.Height).SelectMany(
            y => Enumerable.Range(0, p.Width).Where(x => p.Letter(x, y) is not ('.' or '_'))
                                             .Select(x => (x, p.Row + y)));

    /// <summary>How many pieces the filled cells make of a w x h cell set; `on(x, y)` says
    /// which cells count, and `eight` joins diagonal neighbours too.</summary>
    public static int Blobs(int w, int h, Func<int, int, bool> on, bool eight)
    {
        var seen = new bool[w, h];
        int found = 0;
        var stack = new Stack<(int X, int Y)>();
        for (int y0 = 0; y0 < h; y0++)
        for (int x0 = 0; x0 < w; x0++)
        {
            // Each unseen on-cell starts a new piece; the stack fill then marks all of its piece
            // as seen, so the count is the number of pieces. An empty set gives zero.
            if (seen[x0, y0] || !on(x0, y0)) continue;
            found++;
            seen[x0, y0] = true; stack.Push((x0, y0));
            while (stack.Count > 0)
            {
                var (x, y) = stack.Pop();
                for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                {
                    // Four-way joining skips the diagonals; the centre cell is always skipped.
                    if ((dx == 0 && dy == 0) || (!eight && dx != 0 && dy != 0)) continue;
                    int x2 = x + dx, y2 = y + dy;
                    if (x2 < 0 || y2 < 0 || x2 >= w || y2 >= h || seen[x2, y2] || !on(x2, y2)) continue;
                    seen[x2, y2] = true; stack.Push((x2, y2));
                }
            }
        }
        return found;
    }
}
