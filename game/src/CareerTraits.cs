using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game
{
/// <summary>
/// The stars / nature / ability look the career screens share, so the table, the schooling
/// pick and the scout card can never drift apart. Where a screen has its own wonder (a glow
/// under the best table row, a backing card on the art) it still draws stars and names through
/// these and only adds what is its own.
/// </summary>
public static class CareerTraitsLook
    {
        // Colours from the skin, not frozen hex: the old gold #f5e49a drew a white star on a
        // White paper table. The faint star colour follows the skin too.
        public static Color Gold => CareerTheme.Gem;
        /// <summary>
        /// The light skin's faint star matches the OnPaper empty colour in CareerStarRow, so paper
        /// screens look the same either way.
        /// </summary>
        public static Color Faint => CareerTheme.Skin.Light ? new Color(0.12f, 0.16f, 0.28f, 0.16f) : new Color(1, 1, 1, 0.16f);

        // Partial stars, laid to the widest row the caller shows: a screen that knows its table
        // is wider passes Max, so a one-star row still leaves room for the three-star one.
        public static CareerStarRow Stars(int stars, int max = 0, float size = 16) => new() { Stars = stars, Max = Math.Max(stars, max), StarSize = size, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };

        // Up +n / Down -n / Neutral, written from the model's own vocabulary (IndividualRules.Nature)
        public static Control Nature(IndividualRules rules, string key, int size = 14)
        {
            var n = rules.Nature(key);
            // Unknown nature keys draw no chip; callers must handle null, as Line does.
            if (n == null) return null;
            var line = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            line.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 7, 1, true));
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 5);
            line.AddChild(row);
            row.AddChild(CareerTheme.Text(GameText.NatureName(key).ToUpperInvariant(), CareerTheme.Label, size));
            if (n.Neutral)
                row.AddChild(CareerTheme.Text(GameText.Get("traits.neutral-chip"), CareerTheme.LabelSemi, size - 1, CareerTheme.Muted));
            else
            {
                // Up and Down are read only on the non-neutral branch, where both are expected to
                // hold values; .Value throws if either is null.
                row.AddChild(CareerTheme.Text("+" + CareerScreenWords.StatShort((int)n.Up.Value), CareerTheme.Label, size, CareerTheme.Readable(CareerTheme.Good)));
                // The minus is an en dash, not a hyphen, matching the other career text.
                row.AddChild(CareerTheme.Text("–" + CareerScreenWords.StatShort((int)n.Down.Value), CareerTheme.Label, size, CareerTheme.Readable(CareerTheme.Bad)));
            }
            // the tooltip carries the whole description, and says that the effect levels and what it levels
            line.TooltipText = n.Neutral
                ? rules.Describe(key)
                : GameText.Format("traits.chip.growth", CareerTheme.Args(("describe", rules.Describe(key)), ("n", rules.NatureStep.ToString()),
                    ("up", CareerCoachLook.StatName(n.Up.Value)), ("down", CareerCoachLook.StatName(n.Down.Value))));
            return line;
        }

        private static AbilityInfo FindAbility(Species s, string key)
        {
            // An explicit key wins; only a null key falls back to the species' field ability, and
            // a key the species does not list yields null rather than the fallback.
            if (key != null) return s.Abilities.FirstOrDefault(x => x.Key == key);
            return s.Abilities.FirstOrDefault(x => x.Key == CareerField.Ability(s));
        }

        // The underlying answer, for tooltips and build-a-horse placeholders: untranslated, hidden flag intact, key itself while the pack is not loaded
        public static (string Text, bool Hidden) Ability(Species s, string key)
        {
            var a = FindAbility(s, key);
            // Unknown keys come back as the key itself, never flagged hidden; a null key with no
            // match gives an empty string.
            return a == null ? ((key ?? ""), false) : (a.Name, a.Hidden);
        }

        // The same answer as the screen SHOWS it, translated.
        // Everything drawn goes through this, so a translated table can never face a card naming
        // the ability differently
        public static (string Text, bool Hidden) AbilityShown(Species s, string key)
        {
            var a = FindAbility(s, key);
            // Same lookup and fallback as Ability, so the two differ only in translating a found
            // name.
            return a == null ? ((key ?? ""), false) : (GameText.Name(a), a.Hidden);
        }

        // An ability chip for a labelled column or row (caps plus a HIDDEN chip); the scout card
        // and the schooling pick draw their own chip to fit their lines, and share Ability() for
        // that so the answer never drifts
        public static Control AbilityLabel(Species s, string key, int size = 15)
        {
            var (a, hidden) = AbilityShown(s, key);
            var line = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            line.AddThemeConstantOverride("separation", 5);
            // Uppercased here for the labelled column, while Words keeps the translated casing.
            line.AddChild(CareerTheme.Text(a.ToUpperInvariant(), CareerTheme.LabelSemi, size, CareerTheme.Muted));
            // The hidden chip text sits three points under the ability name so it reads as a tag,
            // not a second name.
            if (hidden) line.AddChild(CareerTheme.Chip(GameText.Get("traits.hidden"), new Color("8b5cf6"), size - 3, Godot.Colors.White));
            return line;
        }

        // A temperament explains what it levels in race words, because that is what moves the
        // race-day roll; nothing where the scenario has no temperament
        public static string RaceTip(TorsaTec.Career.CareerContent content, ContentPack pack, string nature)
            => content.Scenario.Rules.Temperament ? RaceTemperament.Explain(nature, content.Scenario.Rules, pack.Tuning.Temperament) : "";

        // The tooltip every nature chip shows: what the nature levels in the career, plus its
        // race words when it has any, described once for every screen that chips one
        public static string NatureTip(TorsaTec.Career.CareerContent content, ContentPack pack, string nature)
        {
            var rules = content.Individual;
            var n = rules.Nature(nature);
            // An unknown nature gives an empty tip rather than throwing on Up and Down below.
            if (n == null) return "";
            var text = n.Neutral ? GameText.Format("traits.tip.neutral", CareerTheme.Args(("describe", rules.Describe(nature))))
                : GameText.Format("traits.tip.growth", CareerTheme.Args(("describe", rules.Describe(nature)), ("n", rules.NatureStep.ToString()),
                    ("up", CareerCoachLook.StatName(n.Up.Value)), ("down", CareerCoachLook.StatName(n.Down.Value))));
            var race = RaceTip(content, pack, nature);
            // The race words are appended under a blank line only when the scenario yields any, so
            // a career without temperament gets the growth text alone.
            return race.Length == 0 ? text : text + "\n\n" + race;
        }

        // What the horse is in the race, named right beside the name. Nothing for a horse whose
        // nature does nothing in the race
        public static HBoxContainer RaceLine(TorsaTec.Career.CareerContent content, string nature, int size = 14, string caption = null)
        {
            caption ??= GameText.Get("traits.in-race");
            // Both a scenario without temperament and a nature with no short race word end up
            // null, and no line is built.
            var word = content.Scenario.Rules.Temperament ? RaceTemperament.Short(nature) : null;
            // Returns null rather than an empty row, so callers must check before adding it.
            if (word == null) return null;
            var line = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            line.AddThemeConstantOverride("separation", 6);
            var label = CareerTheme.Text(caption, CareerTheme.Label, size - 1, CareerTheme.Readable(CareerTheme.Accent));
            label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            line.AddChild(label);
            var value = CareerTheme.Text(word, CareerTheme.LabelSemi, size, CareerTheme.Ink);
            value.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            line.AddChild(value);
            return line;
        }

        // Stars, nature, ability on one row in the weight the table uses
        public static HBoxContainer Line(TorsaTec.Career.CareerContent content, Species s, TorsaTec.Career.Traits t, float starSize = 16, int textSize = 14, bool ability = true)
        {
            var line = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            line.AddThemeConstantOverride("separation", 8);
            // Passing the career's MaxStars keeps every row in a table the same width whatever its
            // own count.
            line.AddChild(Stars(t.Stars, content.Individual.MaxStars, starSize));
            var nature = Nature(content.Individual, t.Nature, textSize);
            // Nature returns null for an unknown key; adding that would throw, so the row just
            // skips it.
            if (nature != null) line.AddChild(nature);
            // The ability text runs a point larger than the nature to match AbilityLabel's default
            // weight next to a 14-point nature.
            if (ability) line.AddChild(AbilityLabel(s, t.Ability, textSize + 1));
            return line;
        }

        // One cell's words (a row's tooltip, a card's line), in the career's own vocabulary
        public static string Words(TorsaTec.Career.CareerContent content, Species s, TorsaTec.Career.Traits t)
        {
            // Without a species there is nothing to look up, so the raw key is shown and never
            // marked hidden.
            var (ab, hidden) = s == null ? (t.Ability ?? "", false) : AbilityShown(s, t.Ability);
            var parts = new List<string> { GameText.Format("traits.words.stars", t.Stars), content.Individual.Describe(t.Nature) };
            // An empty ability adds nothing, so the words end at the nature rather than with a
            // stray separator.
            if (ab.Length > 0) parts.Add(hidden ? GameText.Format("traits.words.ability-hidden", new KeywordArgs().Set("ability", ab)) : ab);
            return string.Join(" · ", parts);
        }
    }

/// <summary>
/// A row of stars drawn, never typed (★★☆): the symbols are not in the display font, so a
/// typed star renders as a box on one machine, drawn fine on the next and is not there on
/// the rest. Built as star polygons laid on each other, so text rendering can never
/// substitute a glyph back in. The glint is a small star, offset, rather than a text \u2726.
/// </summary>
public partial class CareerStarRow : Control
    {
        public int Stars = 1;
        public int Max;
        public float StarSize = 16;
        public float Gap = 2;
        // A backing under the stars, for when they sit ON THE ART rather than on a panel
        public bool Backing;
        // Empty stars ring on a light SURFACE (the paper career screens): the art skin's faint
        // ring all but vanishes there, so a row reads as one long star. The hero row stays on
        // panels and keeps the faint ring. Independent of the skin, so each screen decides its
        // own.
        public bool OnPaper;

        // The backing's width, counted into the row's requested size: below the star count it
        // clips the left star. Zero where there is no backing, so every other row is unchanged.
        private float Pad => Backing ? Math.Max(2, StarSize * 0.2f) : 0;

        public Vector2 Needed
        {
            get
            {
                // Max only ever widens the row: a Max below Stars is ignored, so e.g. Stars 3 with
                // Max 5 lays out five slots and Stars 4 with Max 2 lays out four.
                var width = Math.Max(Stars, Max);
                // Width is slots times size plus one gap fewer than slots plus the backing on both
                // sides; five 16px stars with Gap 2 and no backing need 5*16 + 4*2 = 88 by 16.
                return new Vector2(width * StarSize + Math.Max(0, width - 1) * Gap + Pad * 2, StarSize + Pad * 2);
            }
        }

        public override void _Ready()
        {
            // Stars never take the mouse, so tooltips and clicks fall through to the row beneath.
            MouseFilter = MouseFilterEnum.Ignore;
            // hugged at its ideal width: SHRINK_CENTER widened it, and the digits slid right as
            // the three-star rows beside it grew longer
            CustomMinimumSize = Needed;
        }

        public override void _Draw()
        {
            var width = Math.Max(Stars, Max);
            // Stars are centred on the control's actual height rather than StarSize, so a taller
            // parent row keeps them vertically centred.
            var r = StarSize / 2; var cy = Size.Y / 2;
            if (Backing)
            {
                // always a dark capsule behind ON-ART stars, whatever the skin: they sit on the
                // dark art card, so a paper backing would fill the art and read as a wall behind them
                var capsule = new StyleBoxFlat { BgColor = new Color(0.02f, 0.04f, 0.1f, 0.6f), AntiAliasing = true };
                // Radius at half the height turns the backing into a full capsule with round ends.
                capsule.SetCornerRadiusAll((int)(Size.Y / 2));
                DrawStyleBox(capsule, new Rect2(Vector2.Zero, Size));
            }
            // On the paper skin the star RING is drawn dark amber: the gold fill is too pale to
            // hold a line on its own, wherever the stars face paper. OnPaper reaches the
            // arena and the chart, which face paper cards but not the paper skin itself.
            var papery = (CareerTheme.Skin.Light || OnPaper) && !Backing;
            // Off paper the ring is near-black at 0.9 alpha, which shadows gold on dark panels
            // without an outline.
            var ring = papery ? new Color("7a5200") : new Color(0.08f, 0.05f, 0f, 0.9f);
            for (var i = 0; i < width; i++)
            {
                // Centres step by one star plus one gap from the left backing edge, so slot i
                // never overlaps slot i + 1.
                var c = new Vector2(Pad + r + i * (StarSize + Gap), cy);
                if (i < Stars)
                {
                    // Drawn first and one pixel lower, so the ring shows as a shadow under the
                    // fill rather than covering it.
                    DrawColoredPolygon(Points(c + new Vector2(0, 1), r), ring, null, null);
                    // on paper the ring also runs round the full star, with the gold drawn a
                    // little smaller inside it
                    if (papery) DrawColoredPolygon(Points(c, r), ring, null, null);
                    // The gold is shrunk by a pixel on paper (0.6 elsewhere) so the ring drawn
                    // beneath stays visible as an outline round every tip.
                    DrawColoredPolygon(Points(c, r - (papery ? 1f : 0.6f)), CareerTraitsLook.Gold, null, null);
                    // The glint is a third-size star nudged up and left of centre, drawn last so
                    // it sits over the gold.
                    DrawColoredPolygon(Points(c - new Vector2(r * 0.12f, r * 0.15f), r * 0.32f), new Color(1, 1, 1, 0.45f), null, null);
                }
                else DrawColoredPolygon(Points(c, r - 1), Backing ? new Color(1, 1, 1, 0.3f) : OnPaper ? new Color(0.12f, 0.16f, 0.28f, 0.16f) : CareerTraitsLook.Faint, null, null);
            }
        }

        // Ten points around the centre, in polygon order, alternating outer and inner radius
        public static Vector2[] Points(Vector2 c, float r)
            => Enumerable.Range(0, 10).Select(i =>
            {
                // Ten points a fifth of a half turn apart, so the five outer tips sit 72 degrees
                // apart; starting a quarter turn back puts point 0 straight up, since Godot's y
                // axis runs down.
                var a = i * Mathf.Pi / 5 - Mathf.Pi / 2;
                // Even points are the tips, odd points the notches at 0.45 of the radius; with r =
                // 8 the notches sit 3.6 from the centre.
                var rr = i % 2 == 0 ? r : r * 0.45f;
                return c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
            }).ToArray();

    }

/// <summary>
/// Which way a course runs, drawn: the curve for the handed turn. A character in the font
/// (↶) is a letter run through the skin's monospace on a web build, so the arrow is drawn,
/// crisp at any size.
/// </summary>
public static class CareerTurns
    {
        public static Color Ink => CareerTheme.Readable(CareerTheme.Accent);

        // An arrow of its own, in a fixed space at the start of the line, followed by the
        // course words
        public static Godot.HBoxContainer Line(Course course, int size, string text = null)
        {
            var line = new Godot.HBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            line.AddThemeConstantOverride("separation", 4);
            // The arrow is one size larger than the text so its curve reads at the same visual
            // weight as the letters.
            line.AddChild(Arrow(course, size + 1));
            var label = CareerTheme.Text(text ?? CourseWords.Line(course), CareerTheme.LabelSemi, size, Ink);
            // the label takes the width left over, so a long stretch can still run out
            label.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
            // Overlong course words trim with an ellipsis instead of pushing the row wider than
            // its column.
            label.TextOverrunBehavior = Godot.TextServer.OverrunBehavior.TrimEllipsis;
            // Both the label and the line expand, so the trimming takes effect against the
            // parent's width.
            label.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            line.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            line.AddChild(label);
            return line;
        }

        /// <summary>
        /// A square box at the theme's scaled size keeps the arrow's space fixed whatever the
        /// course text.
        /// </summary>
        public static TurnArrow Arrow(Course course, int size) => new() { Handed = course.Handed, Ink = Ink, CustomMinimumSize = new Vector2(CareerTheme.Size(size), CareerTheme.Size(size)) };
    }
}
