/*
 * Builds the result banner for a required, non-goal race with a rival. IsFirst checks the race,
 * RivalPlacing finds where the rival finished, and comparing that with the player's placing picks
 * the heading and sub-line text. The banner is a panel holding an optional portrait and the two
 * labels, or null when the race or result does not qualify.
 */
using System.Linq;
using Godot;
using PD = TorsaTec.Career;

namespace TorsaTec.Game;

/// Look of the first required, non-goal race that has a rival.
public static class CareerFirstRaceLook
{
    /// <summary>
    /// True only when the race is compulsory, is not a goal, and the preview names a rival.
    /// </summary>
    public static bool IsFirst(PD.RacePreview race) => race.Race.Compulsory && !race.Race.Goal && race.Rival != null;

    /// The rival's placing (1-based), 0 when there is no rival or the rival did not place.
    public static int RivalPlacing(PD.RaceDay day)
    {
        var rival = day.Preview.Rival;
        if (rival is null) return 0;
        // Position in Placings is the finish and each value is an entrant index plus one, so a
        // rival missing from Placings gives -1 + 1 = 0. Example: Placings {3, 1, 2} and rival
        // index 0 finds 1 at position 1, which is placing 2.
        return System.Array.IndexOf(day.Result.Placings, rival.Index + 1) + 1;
    }

    /// Banner for the first rival race; null when this is not that race or the rival did not place.
    public static Control Banner(PD.CareerRun run, PD.RaceDay day)
    {
        if (!IsFirst(day.Preview) || day.Preview.Rival is not { } rival) return null;
        var rivalPlacing = RivalPlacing(day);
        if (rivalPlacing <= 0) return null;
        // A lower placing is a better finish, so beaten means the rival finished ahead of the
        // player.
        var beaten = rivalPlacing < day.Placing;

        // Debut is the shown name of the goal with the lowest turn, or of the current race when
        // there are no goals.
        var debut = run.Content.Scenario.Goals.OrderBy(g => g.Turn).Select(g => PD.CareerShown.Shown(g)).FirstOrDefault() ?? PD.CareerShown.Shown(day.Race);
        var heading = GameText.Format(rivalPlacing == 1 ? "first.race.won" : beaten ? "first.race.ahead" : "first.race.beat",
            new KeywordArgs().Set("rival", rival.Name).Set("race", PD.CareerShown.Shown(day.Race)).Set("debut", debut));
        var praise = GameText.Format(beaten ? "first.race.see-you" : "first.race.rematch",
            new KeywordArgs().Set("rival", rival.Name).Set("race", PD.CareerShown.Shown(day.Race)).Set("debut", debut));

        var band = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        band.AddThemeStyleboxOverride("panel", CareerRaceResults.CalmBand(CareerRival.Yellow));
        var hero = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        hero.AddThemeConstantOverride("separation", 16);
        band.AddChild(hero);
        var sprite = run.Pack.FindSpecies(rival.Species);
        if (sprite is not null)
        {
            var portrait = new TextureRect
            {
                Texture = CareerArt.Portrait(sprite, rival.Shiny), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(52, 52),
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            hero.AddChild(portrait);
        }
        var ink = CareerTheme.Ink;
        var lbl = CareerTheme.Text(heading, CareerTheme.Display, 26, ink);
        lbl.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        CareerTheme.Fit(lbl, 470, 26, 18);
        hero.AddChild(lbl);
        var sub = CareerTheme.Text(praise, CareerTheme.Label, 18, ink);
        sub.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        hero.AddChild(sub);
        return band;
    }
}
