using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Skins turned into pixels. The book is read from the game's skins file together with its folder of per-line
/// skin files; the Skin Studio can hand in an edited book and edited parts instead.
/// Pictures are loaded from the game's art folder, repainted by the skin, and cached per (picture, skin).
/// </summary>
public static class SkinArt
{
    /// <summary>Where a FOLDER of per-line skin files lives.</summary>
    public const string LineDir = "res://content/pokemon/line-skins";
    /// <summary>The book file; the line files are read alongside it.</summary>
    public const string BookFile = "res://content/pokemon/skins.json";

    /// <summary>
    /// Bumps on every reload, so something that draws from a skin — the lobby's trainer sprite — can tell its
    /// own texture is stale and rebuild it instead of pasting a skin that's no longer the trainer's.
    /// </summary>
    public static int Version { get; private set; }

    /// <summary>The skins as the book file and the folder of line files say, checked for changes at most once a second.</summary>
    public static SkinBook? Book
    {
        get
        {
            // Cached book is returned without touching the disk for up to 1000 ms after the last
            // check; with no book yet, this always falls through and reads.
            if (_book != null && Time.GetTicksMsec() - _bookCheckedAt < 1000) return _book;
            _bookCheckedAt = Time.GetTicksMsec();
            var files = DirAccess.DirExistsAbsolute(LineDir)
                ? SkinBook.LineFiles(DirAccess.GetFilesAt(LineDir)).ToList() : [];
            var when = FileAccess.FileExists(BookFile) ? FileAccess.GetModifiedTime(BookFile) : 0UL;
            // Folds every line file's modified time and name into one stamp. Adding, removing or
            // renaming a line file changes it even when no time moves; for example, a book time of
            // 10 and one file at time 5 gives 10*31 + 5 + hash(name).
            foreach (var name in files) when = when * 31 + FileAccess.GetModifiedTime(LineDir + "/" + name) + (ulong)name.GetHashCode();
            // Same stamp as the last read: nothing changed, so no reparse, no Version bump and no
            // cache reset.
            if (_book != null && when == _bookTime) return _book;
            try
            {
                _book = FileAccess.FileExists(BookFile)
                    ? SkinBook.FromJson(GameContent.ReadText(BookFile), files.Select(f => (f, GameContent.ReadText(LineDir + "/" + f))).ToList())
                    : new([], null, null, null);
            }
            catch (Exception e)
            {
                GD.PushWarning($"skins.json: {e.Message}");
                // A failed read keeps whatever book was there before; only the very first failure
                // falls back to an empty book.
                _book ??= new([], null, null, null);                 // keep the last book that read cleanly
            }
            // The stamp is stored even after a failure, so a broken file warns once rather than on
            // every check, until it changes again.
            _bookTime = when;
            // Any reread, good or bad, drops every painting, since they may have been made from a
            // skin that has since changed.
            Changed();
            return _book;
        }
    }

    /// <summary>What the game wears right now — the Skin Studio's edit if one is out, else the folder's.</summary>
    public static SkinBook Current => _edited ?? Book!;

    /// <summary>What one racer's stored skin key <i>is</i> — in THIS book, never someone else's.</summary>
    public static Skin? Find(string key) => key == null ? null : Current.Find(key);

    /// <summary>Hand the Studio a book to paint. Everything on screen repaints on the next draw.</summary>
    public static void Edit(SkinBook book) { _edited = book; Changed(); }

    /// <summary>Hand the Studio the parts it's editing. Empty hands everything back to the sprites.</summary>
    public static void EditParts(IReadOnlyDictionary<string, SkinParts> parts)
    {
        // Clearing already-empty edits is a no-op, so repeated empty calls don't bump Version or
        // throw away paintings.
        if (parts.Count == 0 && _editedParts.Count == 0) return;
        _editedParts = parts;
        // Cached file parts are dropped too, since a sprite absent from the new edit must be read
        // from disk again.
        PartsBySprite.Clear();
        Changed();
    }

    /// <summary>
    /// Paintings and ByTexture are cleared together, so a texture handed out before the change can
    /// no longer be traced to its painting.
    /// </summary>
    private static void Changed()
    {
        Version++;
        Paintings.Clear();
        ByTexture.Clear();
    }

    /// <summary>A line's picture folder, without its very first form — that's under its own name.</summary>
    public static string BaseSprite(string sprite) =>
        sprite.EndsWith("/0000/0001", StringComparison.Ordinal) ? sprite[..^10] : sprite;

    /// <summary>
    /// Where a line's parts come FROM — the Studio's edit for THIS load first, then the game's own art folder.
    /// The pixels live beside the sprite (<c>res://content/pokemon/skins/{sprite}.json</c>), so a line's whole
    /// walk follows its one file.
    /// </summary>
    public static SkinParts? Parts(string sprite)
    {
        // Both edits and the cache are keyed by the base sprite, so the first form and the base
        // share one entry.
        sprite = BaseSprite(sprite);
        if (_editedParts.TryGetValue(sprite, out var edited)) return edited;
        if (PartsBySprite.TryGetValue(sprite, out var parts)) return parts;
        var path = "res://content/pokemon/skins/" + sprite + ".json";
        try { parts = FileAccess.FileExists(path) ? SkinParts.FromJson(GameContent.ReadText(path)) : null; }
        catch (Exception e) { GD.PushWarning($"{path}: {e.Message}"); parts = null; }
        // A missing or unreadable file caches null too, so it isn't probed again until EditParts
        // clears the cache.
        return PartsBySprite[sprite] = parts;
    }

    /// <summary>The skin a line wears, or nothing when the line has no parts or lacks art for one of the skin's markings.</summary>
    public static Skin? For(Species species, string? key, bool shiny = false)
    {
        // A line with no parts never wears a skin, whatever key is stored.
        if (Parts(species.Sprite) == null) return null;
        var skin = Current.Wear(key, species.Id, shiny);
        // A skin whose markings lack walk art for this line is treated as no skin at all, not
        // drawn with gaps.
        return skin != null && Drawn(species.Sprite, skin) ? skin : null;
    }

    /// <summary>True when everything a skin draws for a line HAS that line — never dealt an absence.</summary>
    public static bool Drawn(string sprite, Skin skin)
    {
        // A skin with no markings always passes.
        foreach (var mark in skin.Recipe.Markings)
            if (!HasDrawn(sprite, mark.Kind)) return false;
        return true;
    }

    /// <summary>A racer's skin, as its entry picks it.</summary>
    public static Skin? Worn(RacerInfo info) => For(info.Species, info.Entry.Skin, info.Entry.Shiny);

    /// <summary>The painting behind a picture, or nothing.</summary>
    public static Painting? Of(Texture2D? texture) => texture != null && ByTexture.TryGetValue(texture, out var of) ? of : null;

    /// <summary>
    /// A picture in the game's folders, painted in a skin, as a <see cref="Texture2D"/> — plus the skin's effect
    /// layer, as bytes and as a second texture. The pass is <see cref="SkinPainter.PaintWithFx"/>'s.
    /// </summary>
    /// <remarks>One per (file, skin), and a picture that can't be painted caches that too.</remarks>
    public static Painting? Paint(string path, string? shinyPath, string sprite, Skin skin, SkinSurface surface,
                                  string? backdrop = null, Func<int, int, IReadOnlyList<(int x, int y, int w, int h)>>? cells = null,
                                  string? drawn = null)
    {
        // Reading Book first lets a changed skins file clear Paintings before the lookup below.
        _ = Book;    // a no-op when nothing changed; when a skins.json DID, it resets this cache first
        // Keyed by file path and skin key only, so surface, backdrop, cells and drawn don't take
        // part; a later call with other values gets the first result.
        var key = (path, skin.Key);
        if (Paintings.TryGetValue(key, out var done)) return done;
        Painting? made = null;
        if (Parts(sprite) is { } parts && Pixels(path) is { } source)
        {
            // A shiny picture is its own sheet, and may be a different size (an unknown shiny is label-sized).
            var sizedTo = shinyPath is null ? (Bytes: source.Bytes, source.Width, source.Height) : Pixels(shinyPath) ?? source;
            // A shiny sheet of a different size is ignored, and nudging is sized to the base
            // picture.
            if (sizedTo.Width != source.Width || sizedTo.Height != source.Height) sizedTo = source;
            // With no backdrop named, battle pictures nudge with "battle"; other surfaces pass
            // null.
            var picture = new SkinPicture(source.Bytes, parts.Nudged(backdrop ?? (surface == SkinSurface.Battle ? "battle" : null), sizedTo.Bytes, source.Width, source.Height),
                source.Width, source.Height, surface,
                backdrop != null && parts.Backdrops.TryGetValue(backdrop, out var bg) && bg.Width == source.Width && bg.Height == source.Height ? bg : null,
                cells?.Invoke(source.Width, source.Height),
                Drawn(sprite, drawn, skin, source.Width, source.Height));
            var (body, extra) = SkinPainter.PaintWithFx(skin.Recipe, parts, picture);
            var texture = ImageTexture.CreateFromImage(Image.CreateFromData(source.Width, source.Height, false, Image.Format.Rgba8, body));
            var fx = ImageTexture.CreateFromImage(Image.CreateFromData(source.Width, source.Height, false, Image.Format.Rgba8, extra));
            made = new(texture, extra, fx, source.Width, source.Height, skin, parts);
            // Only successful paintings are findable by texture; a failure is cached only by key.
            ByTexture[texture] = made;     // a look prop can ask for the painting behind the texture it has
        }
        // A null result is cached as well, so a picture that can't be painted isn't retried each
        // draw.
        return Paintings[key] = made;
    }

    /// <summary>One painted picture: the skin's texture, its effect layer as bytes and as a texture, its size, and what painted it.</summary>
    public sealed record Painting(Texture2D Texture, byte[] Fx, ImageTexture FxTexture, int Width, int Height, Skin Skin, SkinParts Parts);

    /// <summary>The art each of a skin's markings has for one picture, by marking kind — only art of the picture's own size.</summary>
    private static IReadOnlyDictionary<string, byte[]>? Drawn(string sprite, string? picture, Skin skin, int width, int height)
    {
        // No picture name or no markings gives null, not an empty map.
        if (picture == null || skin.Recipe.Markings.Length == 0) return null;
        Dictionary<string, byte[]>? art = null;
        foreach (var mark in skin.Recipe.Markings)
            if (Pixels("res://content/pokemon/" + SkinMarkings.File(BaseSprite(sprite), picture, mark.Kind)) is { } found
                && found.Width == width && found.Height == height)
                (art ??= [])[mark.Kind] = SkinMarkings.FromRgba(found.Bytes);
        return art;
    }

    /// <summary>Whether a base sprite HAS walk art for a marking.</summary>
    public static bool HasDrawn(string sprite, string kind) =>
        ResourceLoader.Exists("res://content/pokemon/" + SkinMarkings.File(BaseSprite(sprite), "race:Walk", kind), "");

    private static SkinBook? _book;
    private static ulong _bookTime;
    private static ulong _bookCheckedAt;
    private static SkinBook? _edited;
    private static IReadOnlyDictionary<string, SkinParts> _editedParts = new Dictionary<string, SkinParts>();
    private static readonly Dictionary<string, SkinParts?> PartsBySprite = [];
    private static readonly Dictionary<(string path, string skin), Painting?> Paintings = [];
    private static readonly Dictionary<Texture2D, Painting?> ByTexture = [];

    /// <summary>A picture's pixels as RGBA8 — <c>null</c> when the file doesn't exist or can't be loaded.</summary>
    private static (byte[] Bytes, int Width, int Height)? Pixels(string path)
    {
        // Checked first so a missing file gives null instead of a failed load.
        if (!ResourceLoader.Exists(path)) return null;
        var image = GD.Load<Texture2D>(path)?.GetImage();
        if (image == null) return null;
        // Compressed images are decompressed before Convert, which is needed to get raw RGBA8
        // bytes.
        if (image.IsCompressed()) image.Decompress();
        image.Convert(Image.Format.Rgba8);
        return (image.GetData(), image.GetWidth(), image.GetHeight());
    }

    /// <summary>A skin's version of a line's portrait, or <c>null</c> to draw the original.</summary>
    public static Texture2D? Portrait(Species species, Skin skin) =>
        Paint("res://content/pokemon/portraits/" + species.Sprite + ".png",
            "res://content/pokemon/portraits/" + species.Sprite + "/0000/0001.png",
            species.Sprite, skin, SkinSurface.Portrait, "portrait", drawn: "portrait")?.Texture;

    /// <summary>A skin's version of one line's reaction art, or <c>null</c> when it has none there.</summary>
    public static Texture2D? Emotion(Species species, string emotion, Skin skin) =>
        Paint($"res://content/pokemon/battle/portraits/{species.Sprite}/{emotion}.png",
            $"res://content/pokemon/battle/portraits/{species.Sprite}/0000/0001/{emotion}.png",
            species.Sprite, skin, SkinSurface.Face, "emotion/" + emotion, drawn: "emotion:" + emotion)?.Texture;
}
