using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The card-generator file for a renderer. Reads `CardArtFile` from content/career/cards.json.</summary>
public sealed record CardArtFile(CardHabitat[] Habitats, Grade SwimGrade = Grade.B);

/// <summary>
/// Room names the painting file together with the facility: facility "lake" and room "dock" load
/// career/cards/rooms/lake-dock.png.
/// </summary>
public sealed record CardMoment(
    string Room,
    CardBeat[] Beat,
    string Kind = "",
    int? Row = null);

/// <summary>The per-species resting pose that grounds a storybook paint. Reads
/// content/career/card-moments.json. Absent is fine: each species degrades to its habitat scene.</summary>
public sealed record CardMomentFile(Dictionary<string, CardMoment> Moments);

public static class CompanionCardArt
{
    static CardArtFile _file;
    static CardMomentFile _moments;

    /// <summary>
    /// Both files are read and parsed once, on first access, then cached in the static fields.
    /// </summary>
    public static CardArtFile File => _file ??=
        System.Text.Json.JsonSerializer.Deserialize<CardArtFile>(
            GameContent.ReadText("res://content/career/cards.json"),
            ContentJson.Options);

    /// <summary>
    /// A missing card-moments.json yields an empty map rather than an error, so every Moment lookup
    /// returns null and each card falls back to its habitat scene.
    /// </summary>
    static CardMomentFile Moments => _moments ??=
        FileAccess.FileExists("res://content/career/card-moments.json")
            ? System.Text.Json.JsonSerializer.Deserialize<CardMomentFile>(
                GameContent.ReadText("res://content/career/card-moments.json"),
                ContentJson.Options)
            : new CardMomentFile(new Dictionary<string, CardMoment>());

    /// <summary>
    /// Returns null when no habitat lists this facility; the first match wins if several do.
    /// </summary>
    public static CardHabitat Habitat(string facility) =>
        File.Habitats.FirstOrDefault(h => h.Facility == facility);

    /// The resting pose for a companion, or null to fall back on the habitat scene.
    public static CardMoment Moment(Species species) =>
        Moments.Moments.GetValueOrDefault(species.Key);

    /// The painting behind one card, in the game's own frame: the species' resting pose over its
    /// habitat, when that world is painted and the species has a position there, else the habitat
    /// scene. Returns null if neither exists, and the renderer paints its picture-frame backdrop.
    public static Texture2D Scene(CardHabitat h, CardMoment moment = null) =>
        (moment != null
            ? GameContent.Texture($"career/cards/rooms/{h.Facility}-{moment.Room}.png")
            : null)
        ?? GameContent.Texture("career/cards/" + h.Scene);
}
