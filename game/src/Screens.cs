using System;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using I18n = TorsaTec.Game.GameText;

namespace TorsaTec.Game;

/// <summary>The community invite, offered on the home screen where the
/// service is likely to be reachable.</summary>
public static class Community
{
    public const string Invite = "https://discord.gg/EXAMPLE";

    /// <summary>For how many launches the home block keeps showing until the
    /// player's opened the invite.</summary>
    public const int HomeLaunches = 5;
    static bool _countedThisRun;

    /// <summary>
    /// Hidden where the service is likely unreachable (mainland China), judged
    /// from this machine's locale and the language in use.
    /// </summary>
    public static bool Shown => !Languages.LikelyMainlandChina(OS.GetLocale(),
        I18n.Language);

    public static void Open(bool real = true)
    {
        // Only a real open switches the home block off.
        if (real) HomeSeen.DiscordOpened = true;
        OS.ShellOpen(Invite);
    }

    /// <summary>The home block is due once a career has finished, while the
    /// invite hasn't been opened and it hasn't yet been shown on
    /// <see cref="HomeLaunches"/> launches (this launch still counts once
    /// it's been shown).</summary>
    public static bool HomeCardDue(CareerCollection collection) =>
        Shown && CareerGuide.Finished(collection) > 0 && !HomeSeen.DiscordOpened
        && (_countedThisRun || HomeSeen.DiscordShown < HomeLaunches);

    /// <summary>Counts this run as shown (once enough runs, the block stops;
    /// a block shown for the whole of a launch counts once).</summary>
    public static void HomeCardShown()
    {
        // Counts at most once per run, however often the home screen is rebuilt.
        if (_countedThisRun) return;
        _countedThisRun = true;
        // This is the launch count compared with HomeLaunches; after 5 counted launches, later
        // launches no longer show the block.
        HomeSeen.DiscordShown++;
    }

    /// <summary>A 44-point line with a chat icon and the given text that
    /// opens the invite when chosen.</summary>
    public static MenuCard Line(SheetScale s, string text)
    {
        var card = new MenuCard
        {
            Stripe = false, Cursor = false, PadX = 12, PadY = 6,
            CustomMinimumSize = new Vector2(0, s.H(44)),
            TooltipText = I18n.Get("menu.discord.tip"),
        };
        var row = MenuStyle.HBox(10);
        card.AddChild(row);
        var glyph = MenuStyle.IconRect("chat", MenuStyle.Accent, Math.Max(22, s.T(18)));
        glyph.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(glyph);
        var label = MenuStyle.Para(text, s.T(15), MenuStyle.Ink);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(label);
        // Always a real open, so choosing this line switches the home block off.
        card.Chosen += () => Open();
        return card;
    }
}

/// <summary>
/// Runs the free race the menu launch handed over; back to the menu when
/// none is waiting.
/// </summary>
public partial class FreeRaceScreen : Node
{
    public override void _Ready()
    {
        var launch = MenuLaunch.TakeFreeRace();
        // Nothing was handed over, for example on a direct load. The scene change is deferred
        // because it cannot happen during _Ready.
        if (launch is null) { GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/Menu.tscn"); return; }
        var view = new RaceView { CourseKey = launch.Course, Seed = launch.Seed };
        view.UsePlaytest();
        if (launch.Hall is { } hall)
        {
            // The hall entry's own field, with its racer as the player's.
            view.Field = hall.Species.ToArray();
            view.Player = hall.Racer.Species;
            view.Tailor = (pack, setup) => HallRacers.Apply(pack, setup, hall);
        }
        else if (launch.Racer is { } species)
        {
            // A single racer on the course, only watched.
            view.Field = new[] { species };
            view.Player = species;
            view.OnlyWatched = true;
        }
        // Added to the tree once RunAhead has the race ready.
        view.RunAhead(this, () => AddChild(view));
    }
}
