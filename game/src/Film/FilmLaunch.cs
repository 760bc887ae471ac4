namespace TorsaTec.Game.Film;

using Godot;

/// <summary>
/// How the game gets to the Origins film, and where it returns; thrice the same film, three entries
/// (DESIGN (58), (62), (63)). A launch from the title plays it to the end, then onward. A fresh
/// Game seen on the web begins here (the HTML banner offers it). The Trainer tab's Watch plays it
/// back among the titles. The cut is the one in (DESIGN (56)): each scene charges its own player,
/// calls Done, and the film closes into the title or the Trainer tab.
/// </summary>
public static class FilmLaunch
{
	public const string Scene = "res://scenes/IntroFilm.tscn";
	public const string VideoScene = "res://scenes/IntroVideo.tscn";
	/// <summary>
	/// The seen mark the film must reach; a stored FilmSeen below it makes the film due at launch
	/// again.
	/// </summary>
	public const int Cut = 1;

	public enum From { None, Launch, Trainer }

	static From _next;

	/// <summary>
	/// The browser build plays the recording scene, while a native build plays the film scene
	/// itself.
	/// </summary>
	static string PlayScene => GameSettings.InBrowser ? VideoScene : Scene;

	/// <summary>Can the film be here: natively, or on a web that offered the recording.</summary>
	public static bool Here => !GameSettings.InBrowser || FilmVideo.Offered;

	/// <summary>The launch reading: here, and not yet seen in this browser's settings.</summary>
	public static bool DueAtLaunch => Here && GameSettings.FilmSeen < Cut;

	/// <summary>The game's first moment (native launch, or the web banner's Yes): end to end, then the title.</summary>
	public static void AtLaunch(SceneTree tree)
	{
		_next = From.Launch;
		// Deferred so the scene changes after the current frame's callbacks finish, not in the
		// middle of them.
		tree.CallDeferred(SceneTree.MethodName.ChangeSceneToFile, PlayScene);
	}

	/// <summary>The Trainer tab's Watch: the film once more among the titles (DESIGN (63)).</summary>
	public static void Replay(Node from)
	{
		_next = From.Trainer;
		// Unpaused first, because a tree left paused from the Trainer tab would hold the film
		// still.
		from.GetTree().Paused = false;
		from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, PlayScene);
	}

	/// <summary>A film scene claims where it returns; whoever else loads scenes sees None.</summary>
	internal static From Take()
	{
		// Reading clears the field, so only the first film scene to ask gets Launch or Trainer,
		// and a later load sees None.
		var f = _next;
		_next = From.None;
		return f;
	}

	/// <summary>
	/// The film's end, wherever it played: seen, if it was shown and not yet marked; then the Menu
	/// fade with the given picture, and the title as a launch left it, or the Trainer beyond home.
	/// <paramref name="shown"/> is false when the film never played at all (the HTML page asks the
	/// recording away before the scene loads, DESIGN (56)): then the film is not charged seen, and
	/// comes again.
	/// </summary>
	internal static void Done(Node film, From from, Texture2D picture = null, bool shown = true)
	{
		// Only raises the mark to Cut, so a higher stored value is never lowered and a repeat end
		// writes nothing.
		if (shown && GameSettings.FilmSeen < Cut)
			GameSettings.SetFilmSeen(Cut);
		MenuLaunch.FadeInNext(picture);
		// Any value but Trainer, None included, ends at the title.
		if (from == From.Trainer)
			MenuLaunch.ToHome(film, "home");
		else
			MenuLaunch.OpenTitle(film.GetTree());
	}
}
