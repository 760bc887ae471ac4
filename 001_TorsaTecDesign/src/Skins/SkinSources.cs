using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace TorsaTec.Design.Skins;

/// <summary>Every sprite and portrait a skin may recolour, read one way, cached, and grouped.</summary>
public sealed class SkinSources
{
    /// <summary>The <c>content/pokemon</c> directory: where sprites, portraits, battle art and markings live.</summary>
    public string Content { get; }
    /// <summary>
    /// Only the colour-parts files go through this reader. The pngs, AnimData.xml, battle JSON and
    /// markings are always read from the Content directory on disk.
    /// </summary>
    private readonly Func<string, string?> _read;
    /// <summary>
    /// Png results are keyed by their path under Content, and a missing file is cached as null. A
    /// png added after its first lookup is not seen until a new SkinSources is made.
    /// </summary>
    private readonly ConcurrentDictionary<string, (byte[] px, int w, int h)?> _pngs;

    /// <param name="root">The game checkout's root.</param>
    /// <param name="read">The file reader; null reads the checkout root's file at the repository-relative path. A mod passes its own.</param>
    public SkinSources(string root, Func<string, string?>? read = null)
    {
        // Every other path in this class is relative to this directory. PartsFile, by contrast, is
        // relative to the checkout root, because that is what the reader is given.
        Content = System.IO.Path.Combine(root, "game/content/pokemon");
        // A missing file yields null rather than an exception, and Parts then caches that null for
        // the sprite.
        _read = read ?? (rel => File.Exists(System.IO.Path.Combine(root, rel)) ? File.ReadAllText(System.IO.Path.Combine(root, rel)) : null);
        _pngs = new();
    }

    /// <summary>Another view of the same art, read another way (a mod's sources over the game's).</summary>
    private SkinSources(SkinSources from, Func<string, string?> read)
    {
        Content = from.Content;
        _read = read;
        // The png cache is shared with the source view, so the art is decoded once across every
        // view. The colour parts are not shared, because each view may read different files.
        _pngs = from._pngs;
    }

    /// <summary>These same sources, reading its files another way (a mod's sources over the game's).</summary>
    public SkinSources With(Func<string, string?> read) => new(this, read);
    /// <summary>
    /// A sprite with no parts file is cached as null too. Forget is the only way to make it read
    /// the file again.
    /// </summary>
    private readonly ConcurrentDictionary<string, SkinParts?> _parts = new();

    private string At(string path) => System.IO.Path.Combine(Content, path);

    /// <summary>The pokemon's colour parts, from <c>skins/&lt;sprite&gt;.json</c>, or null when this game has none yet.</summary>
    public SkinParts? Parts(string sprite) => _parts.GetOrAdd(sprite, s => _read(PartsFile(s)) is { } text ? SkinParts.FromJson(text) : null);

    /// <summary>The file a pokemon's colour parts live in, from the checkout root.</summary>
    public static string PartsFile(string sprite) => $"game/content/pokemon/skins/{sprite}.json";

    /// <summary>How many pixels of a skin's race sheets carry each colour, totalled over the race sheets.</summary>
    public Dictionary<ulong, int> RaceCounts(string sprite)
    {
        var counts = new Dictionary<ulong, int>();
        // Each sheet is opened through Race, which reads AnimData.xml again for every anim.
        foreach (var (anim, _, _) in RaceSheets(sprite))
        {
            if (Race(sprite, anim) is not { } picture)
            {
                continue;
            }
            foreach (var (key, n) in SkinPainter.Count(picture))
            {
                // GetValueOrDefault starts a colour that has not been seen yet at zero.
                counts[key] = counts.GetValueOrDefault(key) + n;
            }
        }
        return counts;
    }

    /// <summary>Drop the cached colour parts, so they are read again: one sprite's, or every sprite's.</summary>
    public void Forget(string? sprite = null)
    {
        if (sprite is null)
        {
            _parts.Clear();
        }
        else
        {
            _parts.TryRemove(sprite, out _);
        }
    }

    /// <summary>A skin's race sheets, from the sprite's <c>AnimData.xml</c>: anims with their own pngs (a copy points at another's), in file order.</summary>
    public IReadOnlyList<(string Label, int frameWidth, int frameHeight)> RaceSheets(string sprite)
    {
        // There is no caching here: every call reloads and parses the XML.
        var xml = At($"sprites/{sprite}/AnimData.xml");
        if (!File.Exists(xml))
        {
            return Array.Empty<(string, int, int)>();
        }
        var sheets = new List<(string, int, int)>();
        foreach (var anim in XDocument.Load(xml).Descendants("Anim"))
        {
            // An anim with no Name becomes "", so its png would be looked up as "-Anim.png".
            var name = (string?)anim.Element("Name") ?? "";
            // Copies are skipped so that the same pixels are not counted or recoloured twice. An
            // anim whose png is missing is skipped as well.
            if (anim.Element("CopyOf") != null || !File.Exists(At($"sprites/{sprite}/{name}-Anim.png")))
            {
                continue;
            }
            // A missing frame size becomes 0, which is passed on to SkinPicture.Grid as it stands.
            sheets.Add((name, (int?)anim.Element("FrameWidth") ?? 0, (int?)anim.Element("FrameHeight") ?? 0));
        }
        return sheets;
    }

    /// <summary>One race sheet, its cells those the sprite's <c>AnimData.xml</c> lays out; null when the game doesn't have it.</summary>
    public SkinPicture? Race(string sprite, string anim)
    {
        var sheet = RaceSheets(sprite).FirstOrDefault(s => s.Label == anim);
        // The default tuple has a null anim, so this test tells "not found" apart from a real
        // sheet.
        if (sheet.Label is null)
        {
            return null;
        }
        // The cells and drawn markings are set after Picture returns. Picture is called without a
        // sprite, so it neither looks up a backdrop nor nudges the colours for race sheets.
        return Picture($"sprites/{sprite}/{anim}-Anim.png", $"sprites/{sprite}/0000/0001/{anim}-Anim.png", SkinSurface.Race)
            is { } picture
            ? picture with { Cells = SkinPicture.Grid(picture.Width, picture.Height, sheet.frameWidth, sheet.frameHeight), Drawn = Drawn(sprite, $"race:{anim}", picture.Width, picture.Height) }
            : null;
    }

    /// <summary>A pokemon's portrait.</summary>
    public SkinPicture? Portrait(string sprite) => Picture($"portraits/{sprite}.png", $"portraits/{sprite}/0000/0001.png", SkinSurface.Portrait, sprite, "portrait", "portrait");

    /// <summary>The portrait's face variants, in order (the art's file names without the extension); empty where it has none.</summary>
    public IReadOnlyList<string> Emotions(string sprite)
    {
        var dir = At($"battle/portraits/{sprite}");
        // Names are sorted by ordinal comparison so the order does not depend on what the file
        // system returns.
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.png").Select(f => Path.GetFileNameWithoutExtension(f)).Order(StringComparer.Ordinal).ToList()
            : Array.Empty<string>();
    }

    /// <summary>One of the portrait's faces, taken from the art's own pixels.</summary>
    public SkinPicture? Emotion(string sprite, string emotion) =>
        Picture($"battle/portraits/{sprite}/{emotion}.png", $"battle/portraits/{sprite}/0000/0001/{emotion}.png", SkinSurface.Emotion, sprite, $"emotion/{emotion}", $"emotion:{emotion}");

    /// <summary>A pokemon's battle art: its cell layout from the battle .json, its bitmap from the normal and shiny pngs.</summary>
    public SkinPicture? Battle(int dex, string? sprite = null)
    {
        // Battle art has no backdrop key, and its drawn markings are looked up under "battle".
        if (Picture($"battle/{dex}.png", $"battle/shiny/{dex}.png", SkinSurface.Battle, sprite, null, "battle") is not { } picture)
        {
            return null;
        }
        var json = At($"battle/{dex}.json");
        if (!File.Exists(json))
        {
            return picture;
        }
        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        var root = doc.RootElement;
        // The atlas's frames come in file order: sort them by name so each cell keeps its index.
        var frames = root.TryGetProperty("textures", out var pages) ? pages[0].GetProperty("frames") : root.GetProperty("frames");
        var cells = new List<(string name, (int x, int y, int w, int h) frame)>();
        foreach (var f in frames.EnumerateArray())
        {
            var o = f.GetProperty("frame");
            cells.Add((f.GetProperty("filename").GetString() ?? "",
                (o.GetProperty("x").GetInt32(), o.GetProperty("y").GetInt32(), o.GetProperty("w").GetInt32(), o.GetProperty("h").GetInt32())));
        }
        // Ordinal sorting of names, so "10" sorts before "9". The cell index follows the string
        // order, not the numeric order.
        cells.Sort((a, b) => StringComparer.Ordinal.Compare(a.name, b.name));
        return picture with { Cells = cells.ConvertAll(f => f.frame) };
    }

    /// <summary>Every piece of art this skin may recolour: the race sheets, the portrait and its faces, and the battle art.</summary>
    public IEnumerable<(string name, SkinPicture picture)> All(int dex, string sprite)
    {
        // Names here match the "drawn" keys passed to Picture and Race, such as "race:idle",
        // "portrait" and "emotion:x".
        foreach (var (anim, _, _) in RaceSheets(sprite))
        {
            if (Race(sprite, anim) is { } race)
            {
                yield return ($"race:{anim}", race);
            }
        }
        if (Portrait(sprite) is { } portrait)
        {
            yield return ("portrait", portrait);
        }
        foreach (var emotion in Emotions(sprite))
        {
            if (Emotion(sprite, emotion) is { } picture)
            {
                yield return ($"emotion:{emotion}", picture);
            }
        }
        if (Battle(dex, sprite) is { } battle)
        {
            yield return ("battle", battle);
        }
    }

    /// <summary>A png from the checkout's canonical tree, cached, or null where this game doesn't have it.</summary>
    private SkinPicture? Picture(string normalPath, string shinyPath, SkinSurface surface, string? sprite = null, string? backdrop = null, string? drawn = null)
    {
        if (Png(normalPath) is not { } normal)
        {
            return null;
        }
        // A shiny png whose size differs from the normal one is treated as missing. In that case
        // the normal pixels serve for both.
        var shinyOk = Png(shinyPath) is { } shiny && shiny.w == normal.w && shiny.h == normal.h ? shiny : ((byte[] px, int w, int h)?)null;
        var shinyPixels = shinyOk?.px ?? normal.px;
        Backdrop? withBackground = null;
        var parts = sprite is null ? null : Parts(sprite);
        // A backdrop is used only when its size matches the art exactly. Otherwise the picture has
        // no backdrop.
        if (backdrop is not null && parts?.Backdrops.TryGetValue(backdrop, out var background) == true && background.Width == normal.w && background.Height == normal.h)
        {
            withBackground = background;
        }
        // Battle art nudges under "battle" even though it has no backdrop key. With no parts, or a
        // null nudge result, the shiny pixels are used unchanged.
        var language = parts?.Nudged(backdrop ?? (surface == SkinSurface.Battle ? "battle" : null), shinyPixels, normal.w, normal.h) ?? shinyPixels;
        return new SkinPicture(normal.px, language, normal.w, normal.h, surface, withBackground, null,
            sprite is not null && drawn is not null ? Drawn(sprite, drawn, normal.w, normal.h) : null);
    }

    /// <summary>A picture's own drawn colours, by kind, or null where there are none.</summary>
    /// <remarks>
    /// They sit beside the picture in the checkout's canonical tree (<c>markings/&lt;sprite&gt;/</c>), each the art's own size,
    /// its file name carrying the picture it draws on and its kind: <c>race-&lt;anim&gt;-&lt;kind&gt;.png</c>, <c>portrait-&lt;kind&gt;.png</c>,
    /// <c>emotion-&lt;emotion&gt;-&lt;kind&gt;.png</c>, <c>battle-&lt;kind&gt;.png</c>.
    /// </remarks>
    public IReadOnlyDictionary<string, byte[]>? Drawn(string sprite, string picture, int width, int height)
    {
        // A null result, not an empty dictionary, means there are no markings. The dictionary is
        // created only on the first file that is accepted.
        var dir = At($"markings/{sprite}");
        if (!Directory.Exists(dir))
        {
            return null;
        }
        var start = SkinMarkings.PictureName(picture) + "-";
        Dictionary<string, byte[]>? drawn = null;
        foreach (var file in Directory.GetFiles(dir, start + "*.png"))
        {
            // For example, start "portrait-" and file "portrait-spots.png" give the kind "spots".
            var kind = Path.GetFileNameWithoutExtension(file)[start.Length..];
            // An unknown kind, or one whose size isn't the art's, is skipped.
            if (!SkinMarkings.KindOk(kind) || Png(Path.GetRelativePath(Content, file)) is not { } png || png.w != width || png.h != height)
            {
                continue;
            }
            (drawn ??= new())[kind] = SkinMarkings.FromRgba(png.px);
        }
        return drawn;
    }

    /// <summary>Whether every marking of the skin has drawn art on disk for the race sheets.</summary>
    public bool HasDrawn(string sprite, Skin skin) =>
        skin.Recipe.Markings.All(m => HasDrawn(sprite, m.Kind));

    /// <summary>Whether one kind of marking has drawn art on disk for at least one race sheet.</summary>
    public bool HasDrawn(string sprite, string kind)
    {
        var dir = At($"markings/{sprite}");
        // Only race files are checked, so markings drawn for the portrait or battle art alone do
        // not count.
        return Directory.Exists(dir) && Directory.GetFiles(dir, $"race-*-{kind}.png").Length > 0;
    }

    /// <summary>A png at a path under the content tree, cached, or null where this game doesn't have it.</summary>
    private (byte[] px, int w, int h)? Png(string path) => _pngs.GetOrAdd(path, p => File.Exists(At(p)) ? Skins.Png.Read(At(p)) : null);
}
