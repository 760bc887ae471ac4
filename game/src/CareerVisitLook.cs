using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// How a visited wild presents itself, and how Pokémon the player didn't catch are
// written back into the book and the WILD note: the heart colour and caption that
// follow the catch button the way the catch's heart does, the line under the NEW
// stripe (the asked-to-join line with the trait line beneath, or the thrown-ball
// line with its level), and the player-facing words for each source. A stray that
// came along the pace is named apart from a visit for that reason: it could only be
// invited, so its tooltip says it was along rather than that it was thrown a ball.
// The facts stay on the ChaseReport; only the presentation lives here.
public static class CareerVisitLook
{
    // The heart is meant to read differently from the catch, and to make visits in a
    // crowd or the spotlight special. Crowd is blue, the spotlight yellow, a picnic
    // green, a tent violet, an event pink, and an egg hatch the hopeful cream, for an
    // egg is nobody's adventure at all; anything else takes the frame's own colour.
    public static Color Color(ChaseReport v)
    {
        // The egg check runs before the source switch, so a hatch takes the egg colour whatever
        // source it carries.
        if (v.How == "egg") return CareerEggLook.Hatched;
        return v.Source switch
        {
            "crowd" => new Color("3f9fe0"),
            "spotlight" => CareerTheme.Gem,
            "picnic" => new Color("4fb06a"),
            "rest" => new Color("6e64d8"),
            "event" => new Color("e5559f"),
            _ => CareerTheme.FrameMid,
        };
    }

    // The overlay stripe, naming its colour's reason for a player who wonders why a
    // Pokémon that was asked to join looks nothing like one that was caught. An egg is
    // the hatch: not a chase at all, so it takes the egg's words.
    public static string Label(ChaseReport v)
    {
        // An egg is checked first, so its stripe never shows a source name.
        if (v.How == "egg") return GameText.Get("visit.label.egg");
        return WildSource.Name(v.Source).ToUpperInvariant();
    }

    // The row's line for where it happened as the card names it, the picnic or tent read
    // back the way the strip stamps it at a night-meal step.
    public static string Where(ChaseReport v)
    {
        return v.Source switch
        {
            "picnic" => GameText.Get("visit.where.picnic"),
            "rest" => GameText.Get("visit.where.tent"),
            _ => (v.Place ?? "").ToUpperInvariant(),
        };
    }

    // The row's full line as the player reads it: a crowd or spotlight visit names its
    // place; a picnic or tent visit keeps its own words; an egg keeps its seen line;
    // everything else is the seen line with any trailing "(level n)" taken out: the
    // level prints at its own size on the catch line, so the repeat was read as the card
    // saying it twice.
    public static string Story(ChaseReport v)
    {
        return v.Source switch
        {
            "crowd" => GameText.Format("visit.story.crowd", CareerTheme.Args(("place", v.Place ?? ""))),
            "spotlight" => GameText.Format("visit.story.spotlight", CareerTheme.Args(("place", v.Place ?? ""))),
            "picnic" => GameText.Get("visit.story.picnic"),
            "rest" => GameText.Get("visit.story.rest"),
            _ when v.How == "egg" => v.Text,
            _ => StripLevel(v.Text),
        };
    }

    /// <summary>
    /// Matches a space, then one parenthesised group holding at least one digit and no nested
    /// brackets, only at the very end. "Pidgey seen (level 7)" becomes "Pidgey seen"; "Pidgey
    /// (wild)" is kept because it has no digit, and a mark anywhere but the end is left alone.
    /// </summary>
    private static readonly Regex LevelMark = new(@" \([^()]*\d[^()]*\)$", RegexOptions.Compiled);

    /// <summary>
    /// Removes at most one trailing group, since the pattern is anchored to the end; text with no
    /// such group comes back unchanged.
    /// </summary>
    private static string StripLevel(string text) => LevelMark.Replace(text, "");

    // The tier banner and words a visit takes, read back off the sighting or visit it
    // was written as; anything not found falls to common.
    public static string Rarity(CareerRun run, WildCatch c)
    {
        // A non-visit catch is matched to its sighting by species and the turn it was chased on. A
        // visit is matched on turn, source and species. In both cases the last match wins when
        // several rows agree.
        if (!WildSource.IsVisit(c.Source))
            return run.State.Sightings.LastOrDefault(s => s.Species == c.Species && s.Chased == c.Turn)?.Rarity ?? "common";
        return run.State.Visits
            .LastOrDefault(v => v.Turn == c.Turn && v.Source == c.Source && v.Species == c.Species)?.Rarity ?? "common";
    }

    // The catch's hover-text, as the player challenges it when a tightened regulation
    // leaves it out of the cart: the challenge reads the log, so every count it tallies
    // (the picnic's guests, the joiners, the strays, the tent's guests) must keep its
    // face in readable words, the way an egg's hatch reads. A visit took no ball: it
    // arrived asking to be let in, joining in fight, scattering with the scamper, or
    // coming along the way, so it reads as joined or came along rather than as a throw
    // it was never part of.
    public static string Tooltip(CareerRun run, WildCatch c)
    {
        var name = GameText.SpeciesName(run.Pack, c.Species);
        // An egg takes its own wording with no level and no "how" part; only the shiny flag picks
        // between its two keys.
        if (c.How == "egg")
            return GameText.Format(c.Shiny ? "visit.tip.egg-shiny" : "visit.tip.egg", CareerTheme.Args(("name", name), ("where", run.Where(c)), ("turn", c.Turn.ToString())));
        var how = c.How switch
        {
            "join" or "event" => GameText.Get("visit.how.joined"),
            "friend" => GameText.Get("visit.how.along"),
            _ => c.Ball != null
                ? CareerWildLook.BallLabel(run.Content.WildRules.BallName(c.Ball), c.Ball)
                : GameText.Get("visit.how.along"),
        };
        // The shiny flag only swaps the format key; the same five arguments go to both.
        return GameText.Format(c.Shiny ? "visit.tip-shiny" : "visit.tip", CareerTheme.Args(("name", name),
            ("level", c.Level.ToString()), ("where", run.Where(c)), ("turn", c.Turn.ToString()), ("how", how)));
    }

    // One roll of a roster visit (a picnic wild, a stay wild, a night's extras, a
    // wanderer joined in fight, or a stray drawn in a crowd) in the shape of a capture
    // row; where it came from stands colour-coded at the leading edge (a crowd visit in
    // its blue, the spotlight in its yellow), the badge names the visit, and the
    // trailing "JOINED" banner marks the omission as such. The Pokémon stands on its
    // gold frame (or, for a shiny, the rainbow ring) inside the banded inset.
    public static Control ResultRow(CareerRun run, ChaseReport v)
    {
        var band = CareerVisitLook.Color(v);
        // Pass lets hover reach the row for its tooltip, while the children below are set to
        // Ignore so they don't take the mouse from it.
        var row = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        row.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, band, radius: 12, padX: 10, padY: 6));
        // The row's hover shows the full seen text, including any level mark that Story would
        // strip.
        row.TooltipText = v.Text;
        var inner = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        inner.AddThemeConstantOverride("separation", 14);
        row.AddChild(inner);
        var sp = run.Pack.FindSpecies(v.Species);
        inner.AddChild(new CareerWildFace
        {
            Portrait = sp != null ? CareerArt.Portrait(sp, v.Shiny) : null,
            Frame = CareerWildLook.Tier(v.Rarity, v.Shiny),
            Shiny = v.Shiny, Face = 58,
            CustomMinimumSize = new Vector2(64, 64), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 2);
        inner.AddChild(col);
        var top = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        top.AddThemeConstantOverride("separation", 10);
        col.AddChild(top);
        // A crowd visit gets its own shorter chip key; every other source uses the stripe label.
        var badge = CareerTheme.Chip(v.Source == "crowd" ? GameText.Get("visit.chip.crowd") : Label(v), band, size: 14, ink: CareerTheme.TextOn(band), padX: 8);
        badge.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        top.AddChild(badge);
        var asks = v.How == "join";
        var line = CareerTheme.Text(
            GameText.Format(asks ? "visit.row.asked" : "visit.row.came-down", CareerTheme.Args(("name", GameText.SpeciesName(run.Pack, v.Species).ToUpperInvariant()))),
            CareerTheme.Label, 20);
        // Clipping keeps a long upper-cased name from widening the row past its column.
        line.ClipText = true;
        line.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        top.AddChild(line);
        // A joiner's line carries on with what it offered, like the chase's catch line in
        // that same leading-edge column: its dominant trait coloured and sized in the
        // species's own markings with the runner-up to its right, the pair that decides
        // what it will bring for a living; a stranger with nothing to offer falls to the
        // plain "threw a ball" note.
        if (asks && v.Traits is { } rt && sp != null)
        {
            var line2 = CareerTraitsLook.Line(run.Content, sp, rt, 18f);
            line2.TooltipText = CareerTraitsLook.Words(run.Content, sp, rt);
            col.AddChild(line2);
        }
        else
        {
            col.AddChild(CareerTheme.Text(
                GameText.Format(v.Shiny ? "visit.row.throw-shiny" : "visit.row.throw", CareerTheme.Args(("level", v.Level.ToString()))),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted));
        }
        // The JOINED banner follows only the "join" flag, so it still shows on a joiner whose
        // trait line fell back to the level line.
        if (asks)
        {
            var done = CareerTheme.Text(GameText.Get("visit.joined"), CareerTheme.Display, 26, CareerTheme.GoodText);
            done.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            inner.AddChild(done);
        }
        return row;
    }
}
