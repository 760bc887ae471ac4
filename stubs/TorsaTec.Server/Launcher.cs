// Stand-in for the game's launcher site at the addresses project.godot's torsatec/launcher settings
// name: the site's page, the news feed (news.json kept beside this file, in the game's LauncherFeed
// form) and the updater's release feed under /download/win, which holds no release here.
using System.Reflection;

namespace TorsaTec.Server;

public static class Launcher
{
    public const string News = "/launcher/news.json";
    public const string Releases = "/download/win";

    /// <summary>The newest release this stand-in knows: the commit it was built from, cut to eight
    /// characters as the game's GameBuild.Commit is; null when the build carries none.</summary>
    public static readonly string? Latest =
        typeof(Launcher).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is { } info
        && info.IndexOf('+') is var plus and >= 0 && info.Length > plus + 1 ? info[(plus + 1)..Math.Min(info.Length, plus + 9)] : null;

    /// <summary>Where that release is to be had: the site's page this stand-in serves.</summary>
    public static string Download(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}/";

    public static void Map(WebApplication app)
    {
        app.MapGet("/", () => Results.Text($"TorsaTec server stand-in: news at {News}; the release feed under {Releases} holds no release.\n"));
        app.MapGet(News, () => Results.File(Path.Combine(AppContext.BaseDirectory, "news.json"), "application/json"));
        // The updater (Velopack's web source) reads releases.{channel}.json under the feed.
        app.MapGet(Releases + "/releases.{channel}.json", () => Results.Text("{\"Assets\":[]}", "application/json"));
    }
}
