using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Art.Color;
using TorsaTec.Art.Imaging;

namespace TorsaTec.Art.People;

public static class PeoplePainter
{
    /// <summary>Build one person: pick a Folk, colour their roles, pick each mood's pose.</summary>
    public static Person Pick(PeopleBook book, Rng rng, params string[] moods) =>
        Pick(book, rng, null, moods);

    /// <summary>Build one person, optionally in a team colour.</summary>
    /// <param name="team">the team colour, or null; when set, only Folks that support a team are picked</param>
    public static Person Pick(PeopleBook book, Rng rng, Rgba? team, params string[] moods)
    {
        var picked = Weighted(rng, book.Folks.Where(f => team is null || f.Supports)
                                             .Select(f => (f, f.Weight)));
        return Dress(book, picked, rng, team, moods);
    }

    /// <summary>Dress a chosen Folk — pick every role's colour, and each mood's pose/expression.</summary>
    public static Person Dress(PeopleBook book, Folk folk, Rng rng, params string[] moods) =>
        Dress(book, folk, rng, null, moods);

    /// <summary>As <see cref="Dress(PeopleBook,Folk,Rng,string[])"/>, on a specific team colour —
    /// see <see cref="Pick(PeopleBook,Rng,Rgba?,string[])"/>.</summary>
    public static Person Dress(PeopleBook book, Folk folk, Rng rng, Rgba? team, params string[] moods)
    {
        // A Folk that can't wear a team kit drops the team, so no team colour, team roles or
        // supporter look is applied.
        if (!folk.Supports) team = null;
        var teamRoles = folk.Team ?? book.TeamRoles;

        var skin = rng.Pick(book.Skins);
        var pal = new Dictionary<char, Rgba>(book.Colours) { ['s'] = skin, ['S'] = Figure.Darkened(skin, .14f) };
        void SetIfMissing(char role, Rgba col, Rgba shade)
        {
            // Roles already in the palette are kept, so these defaults never overwrite a book
            // colour or a picked role.
            if (pal.ContainsKey(role)) return;
            pal[role] = col;
            pal[char.ToUpperInvariant(role)] = shade;
        }

        foreach (var (roleChar, choices) in folk.Roles)
        {
            var role = roleChar;
            var chosen = rng.Pick(choices);
            // Hair too close to the skin becomes black, or white when black is also too close, so
            // the hair stays visible.
            if (role == 'h' && book.Hair.TryGetValue(chosen, out var hairCol) && Figure.Near(hairCol, skin))
                chosen = Figure.Near(book.Hair["black"], skin) ? "white" : "black";
            // A one-letter choice names another palette role: copy its colour, and its shade if
            // there is one, else a 28% darker shade.
            if (chosen.Length == 1 && pal.TryGetValue(chosen[0], out var named))
            {
                pal[role] = named;
                pal[char.ToUpperInvariant(role)] = pal.GetValueOrDefault(char.ToUpperInvariant(chosen[0]), Figure.Darkened(named, .28f));
            }
            else
            {
                var col = chosen == "skin" ? skin
                        : book.Hair.TryGetValue(chosen, out var hair) ? hair
                        : Rgba.Hex(chosen);   // a hex colour from a folk choice
                pal[role] = col;
                pal[char.ToUpperInvariant(role)] = chosen == "skin" ? pal['S'] : Figure.Darkened(col, .28f);
                // The team colour only replaces roles given a named or hex colour; a role copied
                // from another letter keeps that copy.
                if (team is { } t && teamRoles.Contains(role))    // the team colour and its shadow,
                {                                                  //  applied on every role the team takes
                    pal[role] = t;
                    pal[char.ToUpperInvariant(role)] = Figure.Darkened(t, .28f);
                }
            }
        }

        // a brown suit unless a role already set one
        SetIfMissing('c', book.Hair["brown"], Figure.Darkened(book.Hair["brown"], .28f));
        // ...and black hair unless one was chosen
        SetIfMissing('h', book.Hair["black"], Figure.Darkened(book.Hair["black"], .28f));

        // This must run after the suit default above, because it reads 'c' and 'C'.
        SetIfMissing('a', pal['c'], pal['C']);                          // arms match the suit
        SetIfMissing('d', Figure.Darkened(pal['c'], .30f), Figure.Darkened(pal['c'], .50f));   // a darker suit tone
        SetIfMissing('p', pal['c'], pal['C']);
        SetIfMissing('v', pal['c'], pal['C']);
        SetIfMissing('n', skin, pal['S']);                              // neck in skin colour
        pal['f'] = team ?? pal['a'];                           // the team colour, else the arms'
        pal['F'] = team is { } tt ? Figure.Darkened(tt, .28f) : pal['A'];
        pal['l'] = Figure.Lightened(pal['h'], .35f);
        pal['z'] = Mix(skin, Rgba.Hex("e86060"), .35f);        // a blush mixed into the skin
        // Weighted brightness of the skin; for example (100, 80, 60) gives 30 + 47.2 + 6.6 = 83.8,
        // below 150, so it counts as dark.
        if (0.30f * skin.R + 0.59f * skin.G + 0.11f * skin.B < 150)   // dark skin: deepen the eye colours
        {
            pal['e'] = Rgba.Hex("0c0a10");
            // 'o' must already be in the palette, from the book or a role, or this lookup throws.
            pal['o'] = Figure.Darkened(pal['o'], .30f);
        }

        var looks = book.LooksOf(folk).ToDictionary(l => l.Key,
            l => Weighted(rng, l.Value.Select(c => (c.Key, c.Value))));
        var poses = moods.Select(m =>
        {
            var wanted = m;
            // Whether a team is set changes which poses the mood offers.
            var pose = Weighted(rng, book.MoodOf(folk, m, team is not null).Select(p => (p.Key, p.Value)));
            IReadOnlyDictionary<string, string> swaps;          // the face: a weighted pick of the mood's
            swaps = book.Expressions.TryGetValue(m, out var faces) && faces.Count > 0   //  expressions, else none
                ? Weighted(rng, faces.Select(f => (f.Swaps, f.Weight)))
                : new Dictionary<string, string>();
            return new PersonMood(wanted, pose, swaps);
        }).ToArray();
        // A team member also gets a supporter look.
        if (team is not null && book.SupportLooks.Count > 0)
            looks["support"] = Weighted(rng, book.SupportLooks.Select(c => (c.Key, c.Value)));
        return new Person(folk, pal, looks, poses) { Team = team };
    }

    /// <summary>The frame of a mood's pose, laid with its face swaps and inked in the person's palette.</summary>
    public static Pixmap Frame(PeopleBook book, Person person, int mood, int frame) =>
        Frame(book, person, person.Moods[mood].Pose, person.Moods[mood].Face, frame);

    public static Pixmap Frame(PeopleBook book, Person person, string pose,
        IReadOnlyDictionary<string, string> face, int frame) =>
        Figure.Lay(book, person.Folk, person.Wearing(face), pose, frame, person.Posture).Ink(person.Palette);

    /// <summary>
    /// Linear blend per channel with alpha forced opaque; for example 100 toward 200 at t = .35
    /// gives 135.
    /// </summary>
    private static Rgba Mix(Rgba a, Rgba b, float t) =>
        new((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t), 255);

    // --- a strip --------------------------------------------------------------------------------

    /// <summary>The person's own Poses stitched into one strip — a row per pose, shorter poses
    /// looping to fill the row.</summary>
    public static PersonStrip Strip(PeopleBook book, Person person)
    {
        // Every mood's pose must be in book.Poses, and a person with no moods makes Max throw.
        var poses = person.Moods.Select(m => book.Poses[m.Pose]).ToArray();
        var frames = poses.Max(p => p.Frames.Length);
        var (w, h) = Size(book, person);    // one cell per Posture — every pose shares it
        var strip = new Pixmap(frames * w, poses.Length * h);
        for (var r = 0; r < poses.Length; r++)
            for (var c = 0; c < frames; c++)
                Paste(strip, Frame(book, person, r, c % poses[r].Frames.Length), c * w, r * h);
        return new PersonStrip(strip, frames, poses.Length,
            poses.Select(p => p.Frames.Length > 1 ? p.Fps : 0f).ToArray());
    }

    /// <summary>A person's frame size — from their Posture, else the book's.</summary>
    public static (int Width, int Height) Size(PeopleBook book, Person person) =>
        book.Postures.TryGetValue(person.Posture, out var pst)
            ? (pst.Width, pst.Height) : (book.Width, book.Height);

    public static void Paste(Pixmap onto, Pixmap p, int x0, int y0)
    {
        for (var y = 0; y < p.Height; y++)
            for (var x = 0; x < p.Width; x++)
                if (p[x, y].A > 0 && x0 + x < onto.Width && y0 + y < onto.Height)
                    onto[x0 + x, y0 + y] = p[x, y];
    }

    private static T Weighted<T>(Rng rng, IEnumerable<(T Item, float Weight)> items)
    {
        // Items with zero or negative weight can never be picked; if none remain, list[^1] throws.
        var list = items.Where(i => i.Weight > 0).ToList();
        var roll = rng.Next() * list.Sum(i => i.Weight);
        // With weights 1 and 3 and a roll of 2, subtracting 1 leaves 1 and subtracting 3 goes
        // below zero, so the second item wins.
        foreach (var (item, w) in list) if ((roll -= w) < 0) return item;
        // Reached only if float rounding leaves the roll at or above the sum, so the last item is
        // taken.
        return list[^1].Item;
    }
}
