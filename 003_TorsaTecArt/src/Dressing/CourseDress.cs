using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Enum = System.Enum;

namespace TorsaTec.Art.Dressing;

/// <summary>What you ask a meadow course to wear: the look it opens with and the look
/// beneath it, each resolved through <c>Looks</c>.</summary>
public sealed record CourseDress(string Look, string Under)
{
    /// <summary>The meadow style the <see cref="Look"/> names.</summary>
    public MeadowStyle Open => Looks.Get(Look);

    /// <summary>The meadow style the <see cref="Under"/> look names.</summary>
    public MeadowStyle Below => Looks.Get(Under);
}

/// <summary>What you ask a meadow stretch to wear: its <see cref="Look"/>, its
/// <see cref="Landmark"/> and where it stands (<see cref="LandmarkAt"/>), its
/// <see cref="First"/> and <see cref="Town"/> signs, its <see cref="Deck"/>, the camera kinds
/// it avoids, its <see cref="Row"/>, <see cref="Rest"/> and <see cref="Behind"/> flags, whether
/// a <see cref="Sign"/> stands over it, and its landforms, groups, pins and clear spans, all
/// authored pocket-local.</summary>
public sealed record StretchDress(string Look = null, string Landmark = null,
    float? LandmarkAt = null, string First = null, string Town = null, string Deck = null,
    IReadOnlyList<string> CameraAvoid = null, IReadOnlyList<string> Row = null,
    string Rest = null, IReadOnlyList<string> Behind = null, bool Sign = false,
    IReadOnlyList<LandSpec> Land = null, IReadOnlyList<GroupSpec> Groups = null,
    IReadOnlyList<PinSpec> Pins = null,
    IReadOnlyList<Vector2> Clear = null)
{
    /// <summary>No dressing — every member left at its default.</summary>
    public static readonly StretchDress None = new StretchDress();

    /// <summary>Whether any of the stretch's <see cref="Groups"/> places trees.</summary>
    public bool PlacesTrees => Groups?.Any(g => g.What == "trees") == true;

    /// <summary>The camera codes a stretch can wear.</summary>
    public static readonly IReadOnlyList<string> CameraKinds =
    [
        "gate", "pack", "leaders", "duel", "overview",
        "profile", "climbers", "push", "rail", "finish", "winner",
        "front", "yours", "wall", "ahead", "chasers", "bend", "swimmers", "fliers", "sky",
    ];

    /// <summary>The stretch's <see cref="Groups"/> landed at a course, each point moved
    /// through <see cref="OnCourse"/>; none when it has no groups.</summary>
    public IEnumerable<Group> GroupsOnCourse(float x0, float trackZ0) =>
        (Groups ?? []).Select(g => new Group(g.What, g.Shape,
            [.. g.Points.Select(p => OnCourse(p, x0, trackZ0))],
            g.Size, g.Rows, g.Count));

    /// <summary>The stretch's <see cref="Land"/> landed at a course: its points live
    /// pocket-local and land at (<c>x0 + x, trackZ0 − depth</c>).</summary>
    public IEnumerable<Landform> LandOnCourse(float x0, float trackZ0) =>
        (Land ?? []).Select(l => new Landform(l.Kind,
            [.. l.Points.Select(p => OnCourse(p, x0, trackZ0))], l.Up, l.Size));

    /// <summary>One xz point landed on a course's ground: the pocket's <c>(x, depth)</c> added
    /// on the stretch's <c>(x0, trackZ0)</c>.</summary>
    public static Vector2 OnCourse(Vector2 p, float x0, float trackZ0) =>
        new(x0 + p.X, trackZ0 - p.Y);

    /// <summary>The stretch's <see cref="Pins"/> landed at a course: each point lives
    /// pocket-local — (<c>x0 + x, trackZ0 − depth</c>).</summary>
    public IEnumerable<Pin> PinsOnCourse(float x0, float trackZ0) =>
        (Pins ?? []).Select(pin => new Pin(pin.What, OnCourse(pin.At, x0, trackZ0)));

    /// <summary>The stretch's <see cref="Clear"/> spans landed at a course: each span's
    /// from and to x shifted by <c>x0</c>.</summary>
    public IEnumerable<(float From, float To)> ClearOnCourse(float x0) =>
        (Clear ?? []).Select(c => (x0 + c.X, x0 + c.Y));

    /// <summary>The deck kind the stretch's <see cref="Deck"/> names, or null when it
    /// names none.</summary>
    public DeckKind? Decking => Deck is null ? null : Enum.Parse<DeckKind>(Deck, ignoreCase: true);
}

/// <summary>A landform a stretch carries in <see cref="StretchDress.Land"/>: its kind, its
/// pocket-local points (what <see cref="StretchDress.LandOnCourse"/> lands on a course), its
/// <see cref="Up"/> depth and its <see cref="Size"/>.</summary>
public sealed record LandSpec(LandKind Kind, IReadOnlyList<Vector2> Points, float Up,
    Vector2 Size = default)
{
    /// <summary>The spellable kind names.</summary>
    public static readonly IReadOnlyList<string> Kinds = ["ledge", "rise", "dip", "pond"];
}
