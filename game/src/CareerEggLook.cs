/*
 * Builds the Godot controls and text that show career eggs and a run's haul. An egg look pairs an
 * art cell with a spot colour taken from the species' first type. Row, EggCard and Haul read
 * species, skills and natures from the run's pack and content, and they get localized strings
 * through GameText. Haul lays out two parts: on the left, a column of tiles capped at perRow ×
 * rows with a +N overflow label; on the right, the opened egg's card, the ball counts, the found
 * items and the lure earnings. The marks flag is passed down to Tile and the lure section, so NEW
 * chips appear only when the caller asks for them. Every method is static and builds fresh nodes
 * on each call; the readonly colours are the only state the class holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game
{
    /// <summary>The eggs read the same on every screen: the egg icon with its spots, an egg's row
    /// while it waits or once hatched, the opened egg's card, and the haul card with every
    /// Pokemon, the balls, the items and the lures.</summary>
    public static class CareerEggLook
    {
        /// <summary>An egg of a species: its art cell and the species' spot colour.</summary>
        public static EggLook Of(ContentPack pack, string species)
        {
            // The cell and the colour are looked up separately, and Spots falls back to green on
            // its own when the species is unknown.
            return new EggLook(CareerEggArt.CellFor(pack, species), Spots(pack, species));
        }

        /// <summary>The spots an egg of a kind shows: its first type's colour, or plain green
        /// for a species the pack does not know.</summary>
        public static Color Spots(ContentPack pack, string species)
        {
            Species sp = pack.FindSpecies(species);
            // Only the first type sets the colour, so a dual-type species shows its primary type.
            // The green fallback is the same hex that Plain uses.
            return sp == null ? new Color("6fbf4a") : CareerTheme.TypeColor(sp.Types[0]);
        }

        /// <summary>The stock egg: plain green spots, shown when the pack has nothing
        /// better to say.</summary>
        public static EggLook Plain => new EggLook(CareerEggArt.Cell("plain"), new Color("6fbf4a"));

        public static readonly Color Shell = new Color("f6eed8");
        /// <summary>
        /// Hatched is the gold shared by the Gold egg's spots, hatched frames and chips, the step
        /// bar, the egg card's border and the hatchling tile rims.
        /// </summary>
        public static readonly Color Hatched = new Color("e8b64a");

        /// <summary>The gold egg, spotted in the hatched colour.</summary>
        public static EggLook Gold => new EggLook(CareerEggArt.Cell("gold"), Hatched);

        /// <summary>The red a NEW catch is marked with - a shade deeper on a light skin.</summary>
        public static Color New => CareerTheme.Skin.Light ? new Color("e0414f") : new Color("ff5a6a");

        /// <summary>What an egg carries, named and joined into one line.</summary>
        public static string Inherits(CareerContent content, CareerEgg egg)
        {
            var words = new List<string>();
            // A nature counts only when the content's individual rules resolve egg.Nature. The
            // Everstone flag only switches which string key phrases it.
            if (content.Individual.Nature(egg.Nature) != null)
            {
                words.Add(GameText.Format(egg.Everstone ? "egg.inherits.nature-everstone" : "egg.inherits.nature",
                    CareerTheme.Args(("nature", GameText.NatureName(egg.Nature).ToUpperInvariant()))));
            }
            // A minimum of 1 star or less adds nothing. Above that, the count is clamped to
            // MaxStars: MinStars 5 with MaxStars 3 shows 3.
            if (egg.MinStars > 1)
            {
                words.Add(GameText.Format("egg.inherits.stars",
                    CareerTheme.Args(("n", Math.Min(egg.MinStars, content.Individual.MaxStars).ToString()))));
            }
            if (egg.Hidden) words.Add(GameText.Get("egg.inherits.hidden"));
            // The words are joined with a middle dot, and an egg that carries nothing gives an
            // empty string.
            return string.Join(" · ", words);
        }

        /// <summary>The carried line alone, comma-separated, for a tooltip.</summary>
        public static string InheritsWords(CareerRun run, CareerEgg egg)
        {
            // The tooltip text comes from EggInheritance.Words, not from Inherits, so these words
            // are built separately from the ones a screen reads.
            return string.Join(", ", EggInheritance.Words(egg, run.Content, run.Pack));
        }

        /// <summary>Each egg's inherited chips as their own shapes - the nature chip, with the
        /// stone's icon when an everstone carries it, the stars in gold, the hidden ability in
        /// violet (<see cref="Inherits"/> stays the words a screen reads aloud). Null for an egg
        /// that carries nothing; compact drops the framing for the small trays.</summary>
        public static HFlowContainer InheritChips(CareerContent content, CareerEgg egg, int size = 14,
            bool compact = false)
        {
            // Null comes back only when the Inherits flag is false. If the flag is set but none of
            // the three checks below pass, an empty row is returned instead.
            if (!egg.Inherits) return null;
            var row = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("h_separation", compact ? 4 : 6);
            row.AddThemeConstantOverride("v_separation", 4);
            if (content.Individual.Nature(egg.Nature) != null)
            {
                string nature = GameText.NatureName(egg.Nature).ToUpperInvariant();
                // The compact chip shows only the nature name, while the full chip wraps it in the
                // nature sentence. Padding is 5 in compact mode and 7 otherwise.
                PanelContainer chip = CareerTheme.Chip(compact ? nature
                        : GameText.Format("egg.inherits.nature", CareerTheme.Args(("nature", nature))),
                    Hatched, size, CareerTheme.TextOn(Hatched), compact ? 5 : 7);
                // The stone icon is the first find-rule item whose kind is "everstone". If no such
                // item exists, the chip stays text-only even when Everstone is set.
                FindItem stone = content.WildRules.FindRule.ItemList.FirstOrDefault(i => i.Kind == "everstone");
                if (egg.Everstone && stone != null)
                {
                    // This treats the chip's first child as its Label. The label is reparented
                    // into an HBox so the icon sits before the text inside the same chip.
                    Label inner = chip.GetChild<Label>(0, false);
                    chip.RemoveChild(inner);
                    var line = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                    line.AddThemeConstantOverride("separation", 4);
                    // The icon is 2 px larger than the font size, so size 14 gives 16×16.
                    line.AddChild(new CareerItemIcon { Item = stone.Key, Kind = stone.Kind,
                        CustomMinimumSize = new Vector2(size + 2, size + 2), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
                    line.AddChild(inner);
                    chip.AddChild(line);
                }
                row.AddChild(chip);
            }
            if (egg.MinStars > 1)
            {
                // The star count is clamped to MaxStars in the same way as in Inherits.
                row.AddChild(CareerTheme.Chip(GameText.Format("egg.inherits.stars",
                        CareerTheme.Args(("n", Math.Min(egg.MinStars, content.Individual.MaxStars).ToString()))),
                    CareerTraitsLook.Gold, size, CareerTheme.TextOn(CareerTraitsLook.Gold), compact ? 5 : 7));
            }
            if (egg.Hidden)
            {
                // The hidden-ability chip uses a fixed violet with white text, not TextOn.
                row.AddChild(CareerTheme.Chip(GameText.Get(compact ? "egg.inherits.hidden-short" : "egg.inherits.hidden"),
                    new Color("8b5cf6"), size, Colors.White, compact ? 5 : 7));
            }
            return row;
        }

        /// <summary>The English skill name for the skill's own line.</summary>
        public static string SkillName(string name) => name ?? "";

        /// <summary>The skill's name in the reader's language, falling back to the English name,
        /// then the key.</summary>
        public static string SkillOf(CareerRun run, string key, string english)
        {
            // The order is: the pack's localized name when the key is found in Skills, then the
            // English name, then the key, then "". A null key skips the lookup entirely.
            return key != null && run.Pack.Skills.TryGetValue(key, out SkillInfo s) ? GameText.Name(s) : (english ?? key ?? "");
        }

        /// <summary>One egg as a row: the egg icon while it waits, the name, and its steps.
        /// Hatched, it is the Pokemon with its face and its shiny mark.</summary>
        public static Control Row(CareerRun run, EggStatus egg)
        {
            // Pass lets the row show its tooltip while mouse events still reach its parents.
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
            row.AddThemeConstantOverride("separation", 6);
            string name = GameText.SpeciesName(run.Pack, egg.Egg.Species);
            // The tooltip is built from parts and joined with spaces at the end. The first part
            // names the parent species when there is one.
            var tip = new List<string>
            {
                egg.Egg.Parent != null
                    ? GameText.Format("egg.tip.egg-from", CareerTheme.Args(("name", name), ("parent", GameText.SpeciesName(run.Pack, egg.Egg.Parent))))
                    : GameText.Format("egg.tip.egg", CareerTheme.Args(("name", name))),
            };
            // The hint line appears only when the status carries a SkillName, and SkillOf prefers
            // the pack's localized name over that name.
            if (egg.SkillName != null) tip.Add(GameText.Format("egg.tip.hint", CareerTheme.Args(("skill", SkillOf(run, egg.Egg.Skill, egg.SkillName)), ("hint", egg.Hint.ToString()))));
            if (egg.Egg.Inherits) tip.Add(GameText.Format("egg.tip.inherits", CareerTheme.Args(("what", InheritsWords(run, egg.Egg)))));
            // Needed is passed straight into the format as its argument.
            if (!egg.IsHatched) tip.Add(GameText.Format("egg.tip.hatches", egg.Needed));
            row.TooltipText = string.Join(" ", tip);
            Label tag = CareerTheme.Text(GameText.Get("egg.cap"), CareerTheme.Label, 15, CareerTheme.Muted); tag.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; row.AddChild(tag);
            // A hatched row needs its species in the pack. An unknown hatched species falls
            // through to the egg layout, with its icon and step bar.
            if (egg.IsHatched)
            {
                Species hatchedSpecies = run.Pack.FindSpecies(egg.Egg.Species);
                if (hatchedSpecies != null)
                {
                    row.AddChild(new CareerWildFace { Portrait = CareerArt.Portrait(hatchedSpecies, egg.Hatched.Shiny), Frame = Hatched, Shiny = egg.Hatched.Shiny, Face = 22, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
                    Label name2 = CareerTheme.Text(name.ToUpperInvariant(), CareerTheme.LabelSemi, 16); name2.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; name2.ClipText = true; name2.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; row.AddChild(name2);
                    row.AddChild(CareerTheme.Chip(GameText.Get("egg.hatched"), Hatched, 13, CareerTheme.TextOn(Hatched), 6));
                    return row;
                }
            }
            // The icon is half cracked when Needed is above 0 and ToGo is 2 or less: Needed 10
            // with ToGo 2 gives 0.5. Needed 0 never cracks.
            row.AddChild(new CareerEggIcon { Look = Of(run.Pack, egg.Egg.Species), CustomMinimumSize = new Vector2(20, 24), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, Crack = egg.Needed > 0 && egg.ToGo <= 2 ? 0.5f : 0f });
            Label nameLabel = CareerTheme.Text(name.ToUpperInvariant(), CareerTheme.LabelSemi, 16);
            nameLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; nameLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            nameLabel.ClipText = true; row.AddChild(nameLabel);
            var bar = new CareerBar { CustomMinimumSize = new Vector2(54, 10), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            // Max(1, Needed) keeps the bar's maximum positive when Needed is 0.
            bar.Set(egg.Steps, Math.Max(1, egg.Needed), Hatched);
            row.AddChild(bar);
            // The raw counts are shown, so an egg with no requirement reads 0/0.
            Label steps = CareerTheme.Text($"{egg.Steps}/{egg.Needed}", CareerTheme.Data, 16); steps.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; row.AddChild(steps);
            return row;
        }

        /// <summary>The haul card: the catches and hatchlings as tiles, then on the right the
        /// opened egg, the balls, the items and the lures earned.</summary>
        public static Control Haul(CareerRun run, CareerHaul haul, bool marks,
            int perRow = 9, int rows = 2, bool lures = true, int right = 250)
        {
            // With marks off, no NEW chip in the title and no NEW marks on the tiles.
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 18);
            var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            col.AddThemeConstantOverride("separation", 6);
            row.AddChild(col);
            var headLine = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            headLine.AddThemeConstantOverride("separation", 10);
            col.AddChild(headLine);
            Label title = CareerTheme.Text(GameText.Get("egg.haul.title"), CareerTheme.Label, 15, CareerTheme.Muted); title.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; headLine.AddChild(title);
            // The headline counts only entries that have a Catch, so hatchlings without one are
            // left out of it. met comes from the run, not from the haul.
            int got = haul.Pokemon.Count(p => p.Catch != null); int met = run.Met;
            headLine.AddChild(CareerTheme.Text(got == 0 ? GameText.Get("egg.haul.none") : got.ToString(), CareerTheme.Data, 20));
            Label headMet = CareerTheme.Text(met == 0 ? GameText.Get("egg.haul.none-met")
                : GameText.Format("egg.haul.of-met", CareerTheme.Args(("n", met.ToString()))),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            headMet.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; headLine.AddChild(headMet);
            // The title's NEW chip needs both marks and a positive NewCount.
            if (marks && haul.NewCount > 0)
            {
                PanelContainer newWins = CareerTheme.Chip(GameText.Format("egg.haul.new-count",
                    CareerTheme.Args(("n", haul.NewCount.ToString()))), New, 14, Colors.White, 8);
                newWins.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                headLine.AddChild(newWins);
            }
            var grid = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            grid.AddThemeConstantOverride("h_separation", 8);
            grid.AddThemeConstantOverride("v_separation", 6);
            col.AddChild(grid);
            // The sheet never grows past its rows: past that, the last slot becomes a +N tile.
            int shown = perRow * rows; int draw = haul.Pokemon.Count > shown ? shown - 1 : haul.Pokemon.Count;
            foreach (HaulPokemon p in haul.Pokemon.Take(draw)) grid.AddChild(Tile(run, p, marks));
            if (draw < haul.Pokemon.Count)
            {
                Label more = CareerTheme.Text($"+{haul.Pokemon.Count - draw}", CareerTheme.Data, 22, CareerTheme.Muted);
                more.CustomMinimumSize = new Vector2(52, 58);
                more.HorizontalAlignment = HorizontalAlignment.Center;
                more.VerticalAlignment = VerticalAlignment.Center;
                grid.AddChild(more);
            }
            // An empty haul leaves the grid empty and adds the nothing line under it.
            if (haul.Pokemon.Count == 0) col.AddChild(CareerTheme.Text(GameText.Get("egg.haul.nothing"), CareerTheme.LabelSemi, 15, CareerTheme.Muted));
            // The lost line needs both the CarriedLost flag and a carried entry.
            if (haul.CarriedLost && haul.Carried != null) col.AddChild(CareerTheme.Text(GameText.Get("egg.haul.lost"), CareerTheme.LabelSemi, 14, CareerTheme.Muted));
            if (haul.LeftBox.Count > 0)
            {
                // The species names are merged into one phrase by GameText.List. Word wrap plus a
                // 300 px minimum width keep a long list inside the column.
                Label box = CareerTheme.Text(GameText.Format("egg.haul.left-box", CareerTheme.Args(("names", GameText.List(haul.LeftBox.Select(e => GameText.SpeciesName(run.Pack, e.Species)).ToList())))),
                    CareerTheme.LabelSemi, 14, CareerTheme.Muted);
                box.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                box.CustomMinimumSize = new Vector2(300, 0);
                col.AddChild(box);
            }
            // The right column's minimum width comes from the right parameter, which defaults to
            // 250.
            var right2 = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(right, 0) };
            right2.AddThemeConstantOverride("separation", 8);
            row.AddChild(right2);
            CareerEgg opened = haul.Egg;
            // The egg card is shown only when the haul has an opened egg.
            if (opened != null) right2.AddChild(EggCard(run, opened));
            var bag = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            bag.AddThemeConstantOverride("separation", 10);
            right2.AddChild(bag);
            Label bal = CareerTheme.Text(GameText.Get("egg.haul.balls"), CareerTheme.Label, 15, CareerTheme.Muted);
            bal.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; bag.AddChild(bal);
            // Unlimited balls are left out. Each remaining ball, in rule order, shows the haul
            // bag's count for its key, or 0 when the bag has no entry for it.
            Control balls = CareerWildLook.Balls(run.Content.WildRules.BallList
                .Where(b => !b.Unlimited)
                .Select(b => new BallCount(b.Key, CareerShown.Shown(b), haul.Bag.FirstOrDefault(x => x.Key == b.Key)?.Count ?? 0))
                .ToList(), 22, 18, 10);
            balls.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; bag.AddChild(balls);
            // The items row is added only when something was found.
            if (haul.Items.Count > 0)
            {
                var items = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                items.AddThemeConstantOverride("separation", 10); right2.AddChild(items);
                Label stone = CareerTheme.Text(GameText.Get("egg.haul.stones"), CareerTheme.Label, 15, CareerTheme.Muted);
                stone.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; items.AddChild(stone);
                Control findWin = CareerFindLook.Bag(haul.Items, 22, 18, 8);
                findWin.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; items.AddChild(findWin);
            }
            // The lure section needs both the lures flag and at least one featured lure.
            if (lures && run.Content.Lures.FeaturedList.Length > 0)
                right2.AddChild(CareerLureLook.Earned(run, haul, marks));
            return row;
        }

        /// <summary>The opened egg as a small card - the egg icon, the species' name, the skill
        /// it carries, and its inherited chips.</summary>
        public static Control EggCard(CareerRun run, CareerEgg egg)
        {
            var card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Pass };
            card.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, Hatched, 12, 8, false, 10));
            Species species = run.Pack.FindSpecies(egg.Species);
            // Unlike SkillOf, there is no English fallback here. A missing or unknown skill leaves
            // skillName null, which selects the no-skill texts.
            string skillName = egg.Skill != null && run.Pack.Skills.TryGetValue(egg.Skill, out SkillInfo sk) ? GameText.Name(sk) : null;
            string Named = GameText.SpeciesName(run.Pack, egg.Species);
            // Both formats pass the egg rules' Sessions value before the named arguments.
            card.TooltipText = skillName != null
                ? GameText.Format("egg.card.tip-hint", run.Content.HaulRules.Eggs.Sessions, CareerTheme.Args(("name", Named), ("skill", skillName)))
                : GameText.Format("egg.card.tip", run.Content.HaulRules.Eggs.Sessions, CareerTheme.Args(("name", Named)));
            // The inherited words are appended to whichever tooltip was chosen above.
            if (egg.Inherits) card.TooltipText += " " + GameText.Format("egg.tip.inherits", CareerTheme.Args(("what", CareerEggLook.InheritsWords(run, egg))));
            var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            col.AddThemeConstantOverride("separation", 6);
            card.AddChild(col);
            var line = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            line.AddThemeConstantOverride("separation", 12); col.AddChild(line);
            line.AddChild(new CareerEggIcon { Look = Of(run.Pack, egg.Species), CustomMinimumSize = new Vector2(48, 58), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
            var col2 = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            col2.AddThemeConstantOverride("separation", 0); line.AddChild(col2);
            col2.AddChild(CareerTheme.Text(GameText.Get("egg.card.leaves"), CareerTheme.Label, 14, CareerTheme.Readable(Hatched)));
            // The Pokemon's name is the card's headline, fitted to the column.
            Label name = CareerTheme.Text(Named.ToUpperInvariant(), CareerTheme.Display, 24); name.ClipText = true; col2.AddChild(name);
            // Fit runs again on every resize, keeping the name between 24 and 15 points so it fits
            // the column width minus 2.
            col2.Resized += () => CareerTheme.Fit(name, col2.Size.X - 2, 24, 15);
            Label skill = CareerTheme.Text(skillName != null ? GameText.Format("egg.card.carries", CareerTheme.Args(("skill", skillName))) : GameText.Get("egg.card.no-skill"), CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            skill.AutowrapMode = TextServer.AutowrapMode.WordSmart; skill.CustomMinimumSize = new Vector2(120, 0); col2.AddChild(skill);
            // Compact chips at size 14 sit below the icon line, across the card's full width.
            var chips = InheritChips(run.Content, egg, 14, true); if (chips != null) col.AddChild(chips);
            return card;
        }

        /// <summary>
        /// Builds one haul tile in three layers: a 58×58 icon cell holding the portrait, an
        /// optional NEW chip and a star strip overlay; then the nature label; then a closing word,
        /// either the level or hatched.
        /// </summary>
        private static Control Tile(CareerRun run, HaulPokemon p, bool marks)
        {
            Species sp = run.Pack.FindSpecies(p.Species);
            var tile = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass }; tile.AddThemeConstantOverride("separation", 3);
            string nm = GameText.SpeciesName(run.Pack, p.Species);
            // The NEW suffix goes on the tooltip only when marks is on.
            string mark = p.New && marks ? " · " + GameText.Get("egg.tile.new") : "";
            Color rim; string word; bool infoWord;
            if (p.Catch != null)
            {
                // A catch made from an egg (How "egg") gets a Gem rim when the entry is shiny and
                // Hatched otherwise. Wild catches get a tier rim from their rarity and the catch's
                // own shiny flag.
                bool egg = p.Catch.How == "egg"; rim = egg ? (p.Shiny ? CareerTheme.Gem : Hatched) : CareerWildLook.Tier(CareerVisitLook.Rarity(run, p.Catch), p.Catch.Shiny);
                // A hatched catch shows the hatched word in the info style, while a wild catch
                // shows its level.
                infoWord = egg; word = egg ? GameText.Get("egg.hatched") : $"LV {p.Catch.Level}";
                tile.TooltipText = CareerVisitLook.Tooltip(run, p.Catch) + mark;
            }
            else
            {
                // An entry with no Catch is treated as a hatchling.
                rim = p.Shiny ? CareerTheme.Gem : Hatched; infoWord = true; word = GameText.Get("egg.hatched");
                // A hatch that is not AtEnd names its turn. A null Hatch or an AtEnd hatch uses
                // the end-of-run text, and each case has a shiny variant.
                tile.TooltipText = (p.Hatch != null && !p.Hatch.AtEnd ? GameText.Format(p.Shiny ? "egg.tile.hatched-shiny" : "egg.tile.hatched",
                    CareerTheme.Args(("name", nm), ("turn", p.Hatch!.Turn.ToString())))
                    : GameText.Format(p.Shiny ? "egg.tile.hatched-end-shiny" : "egg.tile.hatched-end",
                        CareerTheme.Args(("name", nm)))) + mark;
            }
            var iconCell = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(58, 58), SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
            // A species missing from the pack gives a null portrait, and the frame is still drawn.
            iconCell.AddChild(new CareerWildFace { Portrait = sp != null ? CareerArt.Portrait(sp, p.Shiny) : null, Frame = rim, Shiny = p.Shiny, Face = 52 });
            if (p.New && marks)
            {
                PanelContainer newChip = CareerTheme.Chip(GameText.Get("egg.new"), New, 12, Colors.White, 4);
                // The negative offset pushes the NEW chip past the cell's top-left corner.
                newChip.Position = new Vector2(-4, -6);
                iconCell.AddChild(newChip);
            }
            Traits traits = p.Traits;
            CareerStarRow strip = CareerTraitsLook.Stars(traits.Stars, 0, 14);
            strip.Backing = true;
            strip.Gap = 1;
            // The strip is sized to what its stars need, centred across the 58 px cell, and hangs
            // 3 px below its bottom edge. A strip 40 px wide sits at X = 9.
            strip.Size = strip.Needed;
            strip.Position = new Vector2((58 - strip.Size.X) / 2f, 58 - strip.Size.Y + 3);
            iconCell.AddChild(strip);
            // The trait words go on a new tooltip line, after the catch or hatch text.
            tile.AddChild(iconCell); tile.TooltipText += "\n" + CareerTraitsLook.Words(run.Content, sp, traits);
            NatureInfo nat = run.Content.Individual.Nature(traits.Nature);
            if (nat != null)
            {
                // A neutral nature is muted, and any other nature passes null and keeps the
                // label's default colour.
                Label natureLabel = CareerTheme.Text(GameText.NatureName(traits.Nature).ToUpperInvariant(), CareerTheme.Label, 12, nat.Neutral ? CareerTheme.Muted : (Color?)null);
                natureLabel.HorizontalAlignment = HorizontalAlignment.Center;
                natureLabel.CustomMinimumSize = new Vector2(58, 0);
                tile.AddChild(natureLabel);
            }
            // Info words use the small label font in readable gold. Levels use the 15 pt data
            // font, muted.
            Label wordLabel = CareerTheme.Text(word, infoWord ? CareerTheme.Label : CareerTheme.Data, infoWord ? 12 : 15, infoWord ? CareerTheme.Readable(Hatched) : CareerTheme.Muted);
            wordLabel.HorizontalAlignment = HorizontalAlignment.Center;
            tile.AddChild(wordLabel);
            return tile;
        }
    }
}
