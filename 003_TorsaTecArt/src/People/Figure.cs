using System.Collections.Concurrent;
using TorsaTec.Art.Color;
using TorsaTec.Art.Imaging;

namespace TorsaTec.Art.People;

/// <summary>A person laid out in their posture — what each pixel is, and which part it comes from.
/// This is the one place that knows how a person goes together.</summary>
public sealed class Figure
{
    public int Width { get; }
    public int Height { get; }

    /// <summary>What each pixel is, '\0' for empty.</summary>
    public char[,] Letters { get; }

    /// <summary>Which part owns each pixel, "slot/part" — the thing a look recolours.</summary>
    public string[,] Owners { get; }

    public List<string> Problems { get; } = new();

    private Figure(int w, int h)
    {
        Width = w;
        Height = h;
        Letters = new char[w, h];
        Owners = new string[w, h];
    }

    /// <summary>Lays a person out: the folk's own parts, their look, their pose and frame on top
    /// of their posture — a part in one of those replaces whichever one was there, by what it is
    /// rather than by where it sits — and every part joined to the one it <c>At</c>.</summary>
    public static Figure Lay(PeopleBook book, Folk folk, IEnumerable<string> looks,
        string pose, int frame, string posture = "seated")
    {
        // An unknown posture falls back to "seated" for its size and parts, but p stays null so
        // the miss is still reported below.
        Posture size = book.Postures.TryGetValue(posture, out Posture p) ? p : book.Postures["seated"];
        var layout = new Figure(size.Width, size.Height);
        if (p == null) layout.Problems.Add($"no posture called {posture}");
        var wanted = new List<string>(folk.Parts);
        wanted.AddRange(looks);
        // The frame wraps, so frame 7 of a three-frame pose shows frame 1; a negative frame would
        // give a negative index.
        if (book.Poses.TryGetValue(pose, out Pose po)) wanted.AddRange(po.Frames[frame % po.Frames.Length]);
        else layout.Problems.Add($"no pose called {pose}");

        var names = new List<string>();
        if (book.Bodies.TryGetValue(folk.Body, out Body body)) names.AddRange(body.Parts);
        else layout.Problems.Add($"no body called {folk.Body}");
        names.AddRange(size.Parts);

        // One thing per place, and the one that belongs there is the one the file asked for.
        var replaced = wanted.Select(n => book.PartFor(n, size.Name)?.Slot).Where(s => s != null).ToHashSet()!;
        names.RemoveAll(n => replaced.Contains(book.PartFor(n, size.Name)?.Slot));
        // Wanted parts go after the defaults, so among parts sharing a slot the later one in this
        // list is drawn over the earlier.
        names.AddRange(wanted);

        var parts = new List<Part>();
        foreach (string n in names)
        {
            Part? part = book.PartFor(n, size.Name);
            if (part != null) parts.Add(part);
            else layout.Problems.Add($"no part called {n}");
        }
        foreach (Part q in parts.Where(q => Array.IndexOf(book.Layers, q.Slot) < 0))
            layout.Problems.Add($"{q.Name} is on no layer");
        // OrderBy is stable, so parts on the same layer keep their list order; parts on no layer
        // get -1 and are drawn first, underneath.
        parts = parts.OrderBy(q => Array.IndexOf(book.Layers, q.Slot)).ToList();

        // Where everything goes: joints add, starting from the body's own joints.
        var up = new Dictionary<string, (int X, int Y)>(body?.Joints ?? new Dictionary<string, (int X, int Y)>());
        var at = new Dictionary<Part, (int X, int Y)>();
        // Passes repeat until nothing new is placed, so a part may name a joint made by a part
        // that comes later in the list; parts left out sit on a joint nothing makes or on each
        // other in a loop.
        for (bool changed = true; changed; )
        {
            changed = false;
            foreach (Part q in parts.Where(q => !at.ContainsKey(q)))
            {
                (int X, int Y) o;
                if (q.At == null) o = (0, q.Row);               // sits on nothing: its own row
                else if (up.TryGetValue(q.At, out var j)) o = (j.X - q.Origin.X, j.Y - q.Origin.Y);
                else continue;                                  // its joint isn't here yet
                at[q] = o;
                // A later part that makes a joint of the same name moves it for every part placed
                // after it.
                foreach (var (k, v) in q.Joints) up[k] = (o.X + v.X, o.Y + v.Y);
                changed = true;
            }
        }

        foreach (Part q in parts)
        {
            if (!at.TryGetValue(q, out (int X, int Y) o))
            {
                layout.Problems.Add($"{q.Name} sits on {q.At}, which no part makes");
                continue;
            }
            int off = 0;
            for (int y = 0; y < q.Height; y++)
            for (int x = 0; x < q.Width; x++)
            {
                char ch = q.Letter(x, y);
                if (ch == '.') continue;
                int gx = o.X + x, gy = o.Y + y;
                if (gx < 0 || gy < 0 || gx >= layout.Width || gy >= layout.Height) { off++; continue; }
                // '_' erases what lower layers drew, leaving the pixel empty and unowned; '.'
                // leaves it as it was.
                layout.Letters[gx, gy] = ch == '_' ? '\0' : ch;
                layout.Owners[gx, gy] = ch == '_' ? null : q.Name;
            }
            if (off > 0) layout.Problems.Add($"{q.Name} runs {off} pixels off the picture");
        }
        return layout;
    }

    /// <summary>The slot a pixel is in, or null.</summary>
    public string? Slot(int x, int y)
    {
        string? o = Owners[x, y];
        // A name without '/' gives an empty slot rather than null.
        return o == null ? null : o[..Math.Max(0, o.IndexOf('/'))];
    }

    public bool Solid(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height && Letters[x, y] != '\0';

    /// <summary>The person drawn flat — <see cref="OutlineInk"/> round everything, the colour its
    /// letter names, shaded.</summary>
    public Pixmap Ink(IReadOnlyDictionary<char, Rgba> palette)
    {
        Rgba?[,] col = new Rgba?[Width, Height];
        HashSet<char> missing = new();
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            char ch = Letters[x, y];
            if (ch == '\0') continue;
            // The family colour is tried before the letter's own, so 'l' uses the 'h' colour and
            // capitals use their lower-case one.
            if (!palette.TryGetValue(Family(ch), out Rgba c) && !palette.TryGetValue(ch, out c))
            {
                // Magenta marks pixels whose letter has no colour, and each such letter is
                // reported once.
                col[x, y] = new Rgba(255, 0, 255, 255);
                missing.Add(ch);
                continue;
            }
            // Step 3 for the light letter, 1 for capitals and where the figure shades itself,
            // 2 for everything else.
            int step = ch == 'l' ? 3 : char.IsUpper(ch) || Shaded(x, y) ? 1 : 2;
            col[x, y] = Tones(c)[step];
        }
        foreach (char ch in missing) Problems.Add($"no colour for '{ch}'");
        var pm = new Pixmap(Width, Height);
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
            pm[x, y] = col[x, y] ?? (Around(x, y).Any(n => col[n.X, n.Y] != null) ? OutlineInk : Rgba.Clear);
        return pm;
    }

    /// <summary>The line drawn round the figure.</summary>
    private static readonly Rgba OutlineInk = Rgba.Hex("000000");
    /// <summary>The small parts of the face.</summary>
    private static readonly HashSet<string> FlatSlots = new() { "eyes", "brows", "mouth", "cheeks" };

    private static char Family(char ch) => ch == 'l' ? 'h' : char.ToLowerInvariant(ch);
    private bool Same(int x, int y, int ox, int oy) =>
        Solid(x, y) && Owners[x, y] == Owners[ox, oy] && Family(Letters[x, y]) == Family(Letters[ox, oy]);
    private bool InSlot(int x, int y, params string[] slots) => Solid(x, y) && slots.Contains(Slot(x, y));

    /// <summary>Whether this pixel takes the shaded tone rather than its base one, decided by the
    /// slot it is in and what stands around it.</summary>
    private bool Shaded(int x, int y)
    {
        // For a width of 9, mid is 4, so columns 0 to 3 are the left side and 4 to 8 the right.
        float mid = (Width - 1) / 2f;
        int side = x < mid ? -1 : 1;
        switch (Slot(x, y))
        {
            case "head":
                return InSlot(x, y - 1, "hair", "hat");
            case "hair":
            {
                int top = HairTop(x, y);
                // Hair shades where it is joined on one side only, an edge of its run, and only
                // from three rows below the top of its own part.
                return (Same(x - 1, y, x, y) || Same(x + 1, y, x, y))
                    && (!Same(x - 1, y, x, y) || !Same(x + 1, y, x, y))
                    && y >= top + 3;
            }
            case "back": return true;                          // the whole of it, behind
            case "torso": case "outfit":
                if (InSlot(x, y - 1, "head")) return true;     // under the chin
                // At the side edge, against an arm or where the body ends two rows below.
                foreach (int dy in new[] { -1, 1 })
                    if (!InSlot(x + dy, y, "torso", "outfit")
                        && (InSlot(x + dy, y, "arm") || !InSlot(x, y + 2, "torso", "outfit"))) return true;
                return false;
            // An arm shades on the pixel facing the middle of the figure when it has same-coloured
            // neighbour outward; 'n' letters never shade.
            case "arm": return Family(Letters[x, y]) != 'n'
                    && !Same(x + side, y, x, y) && Same(x - side, y, x, y);
            // Legs shade below another legs pixel where the outer neighbour is empty.
            case "legs": return InSlot(x, y - 1, "legs") && !Solid(x - side, y);
            default: return false;
        }
    }

    /// <summary>The top row of the part this pixel belongs to.</summary>
    private int HairTop(int x, int y)
    {
        // This scans the whole picture on every call, once per hair pixel.
        int top = Height;
        for (int yy = 0; yy < Height; yy++)
            for (int xx = 0; xx < Width; xx++)
                if (Owners[xx, yy] == Owners[x, y]) top = Math.Min(top, yy);
        return top;
    }

    /// <summary>The five tones of one colour, computed once per colour rather than per pixel,
    /// since a sprite revisits the same handful everywhere.</summary>
    private static readonly ConcurrentDictionary<Rgba, Rgba[]> ToneCache = new();
    /// <summary>
    /// Index 3 is the light tone, 1 the shaded one and 2 the base, as chosen in Ink.
    /// </summary>
    public static Rgba[] Tones(Rgba c) =>
        ToneCache.GetOrAdd(c, k => Ramp.Build(k, 5, spread: 0.36, shift: 0.2, shadowHue: 285, lightHue: 95, chromaDip: 0.45).Steps.ToArray());

    private IEnumerable<(int X, int Y)> Around(int x, int y)
    {
        if (x > 0) yield return (x - 1, y);
        if (x + 1 < Width) yield return (x + 1, y);
        if (y > 0) yield return (x, y - 1);
        if (y + 1 < Height) yield return (x, y + 1);
    }

    /// <summary>Near in RGB — plain distance over the three channels.</summary>
    public static bool Near(Rgba a, Rgba b) =>
        Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 60;

    /// <summary>
    /// The cast truncates, so darkening 255 by 0.5 gives 127.
    /// </summary>
    public static Rgba Darkened(Rgba c, float by) => new((byte)(c.R * (1 - by)), (byte)(c.G * (1 - by)), (byte)(c.B * (1 - by)), c.A);
    public static Rgba Lightened(Rgba c, float by) => new((byte)(c.R + (255 - c.R) * by), (byte)(c.G + (255 - c.G) * by), (byte)(c.B + (255 - c.B) * by), c.A);
}
