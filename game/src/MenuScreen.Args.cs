using Godot;

namespace TorsaTec.Game;

public partial class MenuScreen : Node
{
    /// <summary>The flags the menu reads itself (ParseArgs), and the ones every screen of the game
    /// reads (language, sound, checks, the server), so none of them hands the run to the race scene.</summary>
    public static readonly HashSet<string> OwnArgs =
    [
        "--menu-tab", "--menu-welcome", "--menu-settings", "--menu-account", "--menu-password",
        "--menu-trainer", "--menu-homepick", "--menu-picker", "--menu-dex", "--menu-skins", "--menu-skins-tab",
        "--menu-racer", "--menu-album", "--menu-album-flip", "--menu-album-code", "--menu-hall",
        "--menu-hall-code", "--menu-bag", "--menu-reveal", "--menu-guide", "--menu-settings-row",
        "--guide-tour", "--guide-tour-whole", "--guide-tour-race", "--guide-tour-book", "--menu-dex-pick",
        "--menu-dex-show", "--menu-freerace", "--menu-freerace-go", "--menu-freerace-swap",
        "--menu-teamtrials", "--menu-teamtrials-tab", "--menu-teamtrials-slot", "--menu-friends",
        "--menu-friends-fake", "--menu-live-fake", "--menu-live-join", "--menu-home-fake", "--menu-focus",
        "--menu-keys", "--menu-keyword", "--menu-shot", "--menu-shot-at", "--menu-quit-at", "--menu-course",
        "--menu-seed", "--skin",
        // read by the whole game, the menu included
        "--lang", "--mute", "--dev", "--menu-demo", "--smoke", "--touch-check", "--touch-device",
        "--touch-screen", "--safe-area", "--server", "--crash-watch", "--no-pixel-fx", "--guide-tour-clock",
        "--guide-tour-moves", "--guide-tour-read", "--opening-film", "--collection", "--new-collection",
        "--rules-add",
    ];

    /// <summary>The race viewer's flags (RaceView and its children): with --menu-freerace-go they ride along to the
    /// free race the menu starts.</summary>
    public static readonly HashSet<string> ViewerArgs =
    [
        "--2d", "--abilities", "--ability-splits", "--angle", "--aptitude-grid", "--at", "--bake-courses",
        "--bake-quantise", "--bake-scenery", "--baked-scenery", "--banked-bends", "--bends", "--box-escape",
        "--bump-effects", "--camera", "--camera-check", "--corner-skills", "--corners", "--course", "--crowd",
        "--defending", "--depth", "--downhill-bends", "--dress-courses", "--dress-plan", "--even-stats",
        "--facing-check", "--feed", "--field", "--field-moves", "--field-relative", "--follow",
        "--follow-zoom", "--frame-stats", "--from", "--ground", "--hairpins", "--hd2d", "--hide", "--hour",
        "--item-abilities", "--item-clause", "--items", "--late-pacing", "--lean", "--look-moments",
        "--moment", "--moments", "--moves", "--nature", "--no-ability-splits", "--no-aptitude-grid",
        "--no-bank", "--no-banked-bends", "--no-box-escape", "--no-bump-effects", "--no-curve",
        "--no-defending", "--no-downhill-bends", "--no-even-stats", "--no-finish-stands", "--no-hairpins",
        "--no-hud", "--no-off-style-cost", "--no-plan-switching", "--no-race-reading", "--no-race-start",
        "--no-racecraft", "--no-sbend-line", "--no-sets", "--no-signatures", "--no-style-hold",
        "--no-temperament", "--no-type-duels", "--no-vista", "--obstacles", "--off-style-cost", "--open",
        "--orbit", "--pitch-add", "--plan-switching", "--plans", "--player", "--playtest", "--pressure",
        "--quit-at", "--race-reading", "--race-start", "--racecraft", "--recap-tap", "--regrowth",
        "--results-stats", "--rival-savvy", "--savvy", "--sbend-line", "--scenery-inputs", "--screenshot",
        "--seed", "--shiny", "--shot-list", "--show-cutaways", "--signature-kinds", "--signatures",
        "--skill-triggers", "--skills", "--skin", "--speed", "--speed-at", "--steer", "--struggles",
        "--style-hold", "--tap-at", "--temperament", "--terrains", "--tilt", "--track-style", "--vision",
        "--watch", "--wear", "--weather-look", "--write-movie", "--no-speed-fx", "--effects", "--cutaways",
        "--announcer", "--announcer-plan", "--occasion", "--scenery-check", "--live-scenery",
    ];
}
