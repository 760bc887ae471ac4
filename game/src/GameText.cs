using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;
using Skin = TorsaTec.Design.Skins.Skin;

namespace TorsaTec.Game;

/// <summary>All of the game's own words: the interface, the career's
/// lines and event names, coach talk, the start and end screens, narration and
/// blurbs. Numbers and names from the packs pass through this.</summary>
public static class GameText
{
    /// <summary>Where the text lives, with a folder for each chosen language.</summary>
    public const string Dir = "res://content/text";

    /// <summary>The file in a language's folder that holds content's words.</summary>
    const string ContentFile = "content.json";

    /// <summary>The English table, every key, the fallback for the rest.</summary>
    static GameTextTable _english;
    /// <summary>
    /// The English table loads lazily on first use and is then kept for the process.
    /// </summary>
    public static GameTextTable Table => _english ??= Load(Dir);

    /// <summary>The chosen language's translations over English; English itself
    /// is the base table alone.</summary>
    static GameTextTable _own, _ownContent;

    /// <summary>
    /// Reading Language runs the pick and Use on first access, which is why lookups below read it
    /// before touching _own.
    /// </summary>
    static Language _language;
    /// <summary>The language in use, picked on first ask from the launch
    /// arguments, then the saved choice, then the system's language.</summary>
    public static Language Language => _language ??= Use(Pick());

    /// <summary>The languages there is a table for, English always, in the
    /// list's own order. A language that is not ready or has no folder of its
    /// own in <see cref="Dir"/> is left out.</summary>
    public static IReadOnlyList<Language> Offered => Languages.All
        .Where(l => l == Languages.English
            || l.Ready && DirAccess.GetDirectoriesAt(Dir).Contains(l.Code)).ToList();

    /// <summary>Whether there is more than one to choose between: the menu needs
    /// nothing until translations do.</summary>
    public static bool Choosable => Offered.Count > 1;

    /// <summary>Makes a language the one in use, from the menu or a launch.</summary>
    public static Language Use(Language language)
    {
        _language = language;
        // Pseudo is built from the English table rather than loaded. A language with no folder
        // loads with warnings off.
        _own = language == Languages.English ? null
            : language == Languages.Pseudo ? Table.Stretched() : Load(Dir + "/" + language.Code, warn: false);
        if (_own != null)
            foreach (string line in _own.TranslationProblems(Table, language))
                GD.PushWarning($"{Dir}/{language.Code}: {line}");
        // The content over the base: a course's name, a move's blurb, a Skin's
        // words, those the code reads by key rather than by passing through here.
        string file = $"{Dir}/{language.Code}/{ContentFile}";
        // A content file is read only for a real translation. Pseudo stretches the English words
        // in Content instead.
        _ownContent = _own != null && language != Languages.Pseudo && FileAccess.FileExists(file)
            ? GameTextTable.Parse([(ContentFile, GameContent.ReadText(file))]) : null;
        // The missing keys are cleared so that each one warns again once in the new language.
        Missing.Clear();
        FontFallback.UseLanguage(language.Code);
        return language;
    }

    static readonly HashSet<string> Missing = new();

    /// <summary>The language in use at launch: the command line's <c>--lang</c>
    /// (how a test takes hold of it), then the player's saved choice, then the
    /// language the system is set to, then English.</summary>
    static Language Pick()
    {
        string[] args = OS.GetCmdlineUserArgs();
        int i = System.Array.IndexOf(args, "--lang");
        // An unknown code after --lang is ignored and the pick falls through to the saved choice.
        Language byArg = i >= 0 && i + 1 < args.Length ? Languages.Find(args[i + 1]) : null;
        if (byArg != null) return byArg;

        // The choice takes hold if the language still exists and is offered;
        // otherwise the system's own language decides.
        var offered = Offered;
        // A saved code that no longer exists or is not offered falls through to the system locale,
        // matched among the offered languages.
        Language chosen = Languages.Find(GameSettings.LanguageCode);
        return chosen != null && offered.Contains(chosen)
            ? chosen
            : Languages.ForLocale(OS.GetLocale(), offered);
    }

    /// <summary>Every string file in a folder, flattened into one table: the
    /// English cut into themed files, or a chosen language the same way.</summary>
    static GameTextTable Load(string dir, bool warn = true)
    {
        // Every JSON file but the content file, in name order.
        var table = GameTextTable.Parse(DirAccess.GetFilesAt(dir)
            .Where(f => f.EndsWith(".json") && f != ContentFile).Order()
            .Select(f => (f, GameContent.ReadText(dir + "/" + f))));
        // A reading file is checked against the kit's own keys: a key spelled
        // wrong lands on the English words and nothing elsewhere says it didn't.
        if (warn) foreach (string line in table.Problems()) GD.PushWarning($"{dir}: {line}");
        return table;
    }

    /// <summary>
    /// Evaluating Language forces the first-use setup. The pattern always matches, so Lack is
    /// reached only when no table has the key.
    /// </summary>
    public static string Get(string key) => GameText.Language is var l
        ? _own?.Text(key) ?? Table.Text(key) ?? Lack(key)
        : Lack(key);

    /// <summary>The string in the form a count takes.</summary>
    public static string Get(string key, long n) => Counted(key, n, ordinal: false) ?? Lack(key);

    /// <summary>The string, or null where no table has it.</summary>
    public static string Find(string key)
    {
        // This read is for its side effect: it makes sure _own is set up before it is consulted.
        _ = Language;
        return _own?.Text(key) ?? Table.Text(key);
    }

    /// <summary>The string in the form a count takes, or null where no table has it.</summary>
    public static string Find(string key, long n) => Counted(key, n, ordinal: false);

    /// <summary>The form of a counted string for a number, in this language's
    /// table and failing that the English one.</summary>
    static string Counted(string key, long n, bool ordinal)
    {
        Language language = Language;
        // Each table is asked with its own language's plural rule. English falls back with English
        // categories, because the form names can differ.
        return _own?.Form(key, ordinal ? language.Ordinal(n) : language.Cardinal(n))
            ?? Table.Form(key, ordinal ? Languages.English.Ordinal(n) : Languages.English.Cardinal(n));
    }

    static string Lack(string key)
    {
        // Each missing key warns only once per language, and the key itself is shown in place of
        // the text.
        if (Missing.Add(key)) GD.PushWarning($"res://content/text has no string \"{key}\"");
        return key;
    }

    /// <summary>The string with its markup filled in.</summary>
    public static string Format(string key, KeywordArgs args) => GameTextMarkup.Fill(Get(key), args, Term);

    /// <summary>The string with its counted word and <c>{n}</c> taken from a
    /// number: "{n} switchbacks" gives "8 Switchbacks", this language's forms.</summary>
    public static string Format(string key, long n, KeywordArgs args = null)
    {
        args ??= new KeywordArgs();
        // A caller's own {n} is kept. Otherwise the count is written in plain digits, in the
        // current culture.
        if (!args.TryGet("n", out _)) args.Set("n", n.ToString(), Tone.Plain);
        return GameTextMarkup.Fill(Get(key, n), args, Term);
    }

    /// <summary>A number as this language puts it, "{n} <c>num.ordinal</c>",
    /// falling back to the kit's own English for a language that leaves one out,
    /// and to bare digits for no table at all.</summary>
    public static string Ordinal(long n) =>
        (Counted("num.ordinal", n, ordinal: true) ?? "{n}").Replace("{n}", n.ToString());

    /// <summary>A list in this language's words: "A, B and C" gives in
    /// <c>list.and.middle</c> / <c>list.and.end</c>, <paramref name="or"/> the
    /// same again for the either-or join.</summary>
    public static string List(IReadOnlyList<string> items, bool or = false) =>
        or ? GameTextMarkup.List(items, Get("list.or.middle"), Get("list.or.end"))
           : GameTextMarkup.List(items, Get("list.and.middle"), Get("list.and.end"));

    /// <summary>Content's own name for <paramref name="english"/> from the
    /// chosen language's table; otherwise the pack's words.</summary>
    public static string Name(string kind, string key, string english)
    {
        _ = Language;
        // English has no name table, so the pack's words are used as they are.
        return _own?.Text(kind + "." + key) ?? english;
    }

    public static string Name(Species species) => Name("species", species.Key, species.Name);
    public static string SpeciesName(ContentPack pack, string key) => pack.FindSpecies(key) is { } s ? Name(s) : key;
    public static string Name(MoveInfo move) => Name("move", move.Key, move.Name);
    public static string Name(AbilityInfo ability) => Name("ability", ability.Key, ability.Name);
    public static string Name(ItemInfo item) => Name("item", item.Key, item.Name);

    /// <summary>A type's name, content's or failing that the game's own.</summary>
    public static string TypeName(string type) => Name("type", type, MoveWords.TypeName(type));

    /// <summary>A nature's name, content's or failing that the pack's own.</summary>
    public static string NatureName(string key) =>
        Name("nature", key, Natures.IsNature(key) ? Natures.Name(key) : key);

    /// <summary>Content's words by key: the one in a language's content file,
    /// else the words in hand, stretched for the pseudo language.</summary>
    public static string Content(string key, string english) =>
        Language == Languages.Pseudo ? GameTextTable.Stretch(english)
            : _ownContent?.Text(key) ?? english;

    public static string Name(SignatureInfo signature) =>
        Content(Sim.ContentKeys.Key("signature", signature.Key, "name"), signature.Name);

    /// <summary>A skill's name, or the name it inherits from a signature's in
    /// quotes, in this language's own punctuation.</summary>
    public static string Name(SkillInfo skill) => skill.Inherits == null
        ? Content(Sim.ContentKeys.Key("skill", skill.Key, "name"), skill.Name)
        : Format("coach.inherited-name", new KeywordArgs()
            .Set("name", Content(Sim.ContentKeys.Key("signature", skill.Inherits, "name"), skill.InheritsName ?? skill.Inherits)));
    public static string Name(Course course) => CourseName(course.Key, course.Name);

    /// <summary>A course's own name, in a language's table as on the Course, for
    /// the places one is read without holding the <see cref="Course"/> or without
    /// the player.</summary>
    public static string CourseName(string key, string english) =>
        Content(Sim.ContentKeys.Key("course", key, "name"), english);
    public static string Name(Skin skin, SkinVariant variant = null) => variant is null
        ? Content(Sim.ContentKeys.Key("skin", skin.Key, "name"), skin.Name)
        : Content(Sim.ContentKeys.Variant(skin.Key, variant.Key), variant.Name);
    public static string Blurb(Skin skin) => Content(Sim.ContentKeys.Key("skin", skin.Key, "blurb"), skin.Blurb);

    /// <summary>The note under an unlocked Skin: its own, or for a tiered Skin
    /// the tier's, which carries the line's name in <c>{line}</c>.</summary>
    public static string Unlock(Skin skin)
    {
        if (skin.Unlock is not { } unlock) return null;
        if (unlock.Tier == 0) return Content(Sim.ContentKeys.Key("skin", skin.Key, "unlock"), unlock.Text);
        // The line is named after its lowest species id. With an empty line or no match, {line}
        // becomes empty.
        Species lineSpecies = skin.Line.Length > 0
            ? GameContent.LoadPack().Species.FirstOrDefault(s => s.Id == skin.Line.Min()) : null;
        return Content(Sim.ContentKeys.Key("skin-tier", unlock.Tier.ToString(System.Globalization.CultureInfo.InvariantCulture), "unlock"), unlock.Text)
            .Replace("{line}", lineSpecies != null ? Name(lineSpecies) : "");
    }

    public static string Tooltip(ItemInfo item) => Content(Sim.ContentKeys.Key("item", item.Key, "text"), item.Text);

    /// <summary>A keyword's entry in the English table, or null.</summary>
    public static KeywordEntry Keyword(string id) =>
        Table.Keywords.TryGetValue(id, out KeywordEntry entry) ? entry : null;

    /// <summary>A keyword's term in this language.</summary>
    public static string Term(string id) => Get("kw." + id + ".term");
}
