using System;
using System.Linq;

namespace TorsaTec.Career;

// The find rules of a career: the chances for each outcome, the items that can
// be found, the weighted tables they are drawn from and the TM rules.
public sealed record FindRules(
    int Miss = 0,
    int Caught = 0,
    FindItem[]? Items = null,
    System.Collections.Generic.Dictionary<string, FindEntry[]>? Tables = null,
    TmFindRules? Tms = null,
    int Fit = 0)
{
    // The rule that names no items and no tables and finds nothing.
    public static readonly FindRules None = new(Miss: 0, Caught: 0, Items: null, Tables: null, Tms: null, Fit: 0);

    // The items, empty when none are named.
    public FindItem[] ItemList => Items ?? Array.Empty<FindItem>();

    /// <summary>
    /// This is never null. When no TM rules are given it falls back to None, whose chances are zero
    /// and whose tables, wins and venues are all empty. Callers can therefore look up tables,
    /// venues or wins without checking for null, and they get empty results or zero.
    /// </summary>
    public TmFindRules TmRule => Tms ?? TmFindRules.None;

    // The item a key names, or null when no item answers to it.
    public FindItem? Item(string key) => ItemList.FirstOrDefault(i => i.Key == key);

    // What a key is shown as, the key itself when no item answers to it.
    public string Name(string key) => Item(key)?.Shown ?? key;

    // The weighted list for a key, or an empty one for a key that is not named.
    public FindEntry[] Table(string key) => (Tables != null && Tables.TryGetValue(key, out FindEntry[]? entries)) ? entries : Array.Empty<FindEntry>();

    // Whether anything can be found at all: a chance above zero and at least
    // one item.
    public bool On => (Miss > 0 || Caught > 0) && ItemList.Length > 0;

    // The chance for the caught outcome or the miss one.
    public int Chance(bool caught) => caught ? Caught : Miss;
}

// One item that can be found: its key, its name, its kind and the amounts it
// gives.
public sealed record FindItem(string Key, string Name, string Kind, int Energy = 0, int Mood = 0, int Friendship = 0)
{
    // The TM number and the move the item carries.
    public int Number { get; init; }
    /// <summary>
    /// Shown uses the TM format only when Move is set. A "tm" item without a move is shown by its
    /// name like any other item. With a move, Number is padded to at least two digits, so 7 shows
    /// as "07" and 123 stays "123".
    /// </summary>
    public string? Move { get; init; }

    // The species that can learn the move a TM carries.
    public string[]? Learners { get; init; }
    /// <summary>
    /// Only an item of kind "tm" teaches anything. Learners listed on any other kind are ignored,
    /// and a TM with no learner list teaches no one. Species match by exact, case-sensitive string
    /// equality, so "Pikachu" and "pikachu" are different species.
    /// </summary>
    public bool Teaches(string species) => Kind == "tm" && Learners != null && System.Array.IndexOf(Learners, species) >= 0;

    // How the item is shown: a TM with a move by its number and move, anything
    // else by its name.
    public string Shown => Kind == "tm" && Move != null
        ? CareerText.Format("item.tm", ("number", Number.ToString("00", System.Globalization.CultureInfo.InvariantCulture)), ("move", CareerText.Name("move", Move, MoveName)))
        : CareerText.Name("item", Key, Name);

    // The part of a name starting with "TM" that follows its first space, or the
    // whole name when there is no such part.
    private string MoveName => Name.StartsWith("TM", System.StringComparison.Ordinal) && Name.IndexOf(' ') is var i && i > 0 ? Name.Substring(i + 1) : Name;
}

// One entry of a weighted list: an item key and its weight.
public sealed record FindEntry(string Item, int Weight);

// The TM find rules: the chances for each outcome, the weighted tables by key
// and by venue, and the win counts by tier.
public sealed record TmFindRules(
    int Miss = 0,
    int Caught = 0,
    System.Collections.Generic.Dictionary<string, FindEntry[]>? Tables = null,
    System.Collections.Generic.Dictionary<string, int>? Wins = null,
    System.Collections.Generic.Dictionary<string, FindEntry[]>? Venues = null,
    int Fit = 0)
{
    // The rule that names no tables, no wins and no venues.
    public static readonly TmFindRules None = new(Miss: 0, Caught: 0, Tables: null, Wins: null, Venues: null, Fit: 0);

    // The weighted list for a key, or an empty one for a key that is not named.
    public FindEntry[] Table(string key) => (Tables != null && Tables.TryGetValue(key, out FindEntry[]? entries)) ? entries : Array.Empty<FindEntry>();

    // The weighted list for a venue, or an empty one for no venue or a venue
    // that is not named.
    public FindEntry[] Venue(string? key) => key != null && Venues != null && Venues.TryGetValue(key, out FindEntry[]? entries) ? entries : Array.Empty<FindEntry>();

    // The wins a tier names, or zero for a tier that is not named.
    public int Win(string tier) => Wins?.GetValueOrDefault(tier) ?? 0;

    // The chance for the caught outcome or the miss one.
    public int Chance(bool caught) => caught ? Caught : Miss;
}
