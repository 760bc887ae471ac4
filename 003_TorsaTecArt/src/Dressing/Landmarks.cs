namespace TorsaTec.Art.Dressing;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>What one landmark's sprite is: a name (with what the round art's tag reads), its height in
/// boards (above the ground line), how far along a stretch it stands (0 at the stretch's north/west
/// end, 1 at the south/east end; ignored where the scene has the path between its ends already),
/// whether it runs along the stretch rather than standing across it (the art's own landmark
/// offsets), and what it is.</summary>
public static class Landmarks
{
    /// <summary>
    /// At defaults to 0.5, the middle of the stretch, and Runs to false, so most entries give only
    /// a name and height; the named About argument lets them skip the other two. Heights compare
    /// across entries, so "bell" at 2.4 boards stands far below "pokemontower" at 31. ToDictionary
    /// throws on a repeated Name, so each name in All must be unique, and the ordinal comparer
    /// makes lookups case-sensitive: "Bell" finds nothing.
    /// </summary>
    public sealed record Landmark(string Name, float Tall, float At = 0.5f, bool Runs = false,
        string About = "");

    /// <summary>The landmarks the era generators know, by the names their art tags give them.</summary>
    public static readonly IReadOnlyDictionary<string, Landmark> All = new[]
    {
        new Landmark("bell", 2.4f, About: "Johto's Bell Tower, nine storeys under a gold spire (its storey's height)"),
        new Landmark("burned", 2.4f, About: "Johto's Burned Tower, charred and broken open (its storey's height)"),
        new Landmark("lighthouse", 22f, 0.75f, About: "Olivine's lighthouse (Sinnoh's Vista Lighthouse too), near its stretch's end"),
        new Landmark("mirage", 16f, About: "Hoenn's Mirage Tower over its dunes"),
        new Landmark("rocket", 14f, 0.75f, About: "Mossdeep Space Center's rocket and its lattice towers, nearer, among the buildings"),
        new Landmark("league", 6.5f, About: "Hoenn's Pokemon League at the end of its road"),
        new Landmark("cablecar", 9f, Runs: true, About: "Mt. Chimney's cable car, its pylons at the stretch's two ends"),
        new Landmark("turbines", 9f, Runs: true, About: "Valley Windworks' turbines in a row along the stretch, rotors turning"),
        new Landmark("hotel", 2.4f, About: "Hotel Grand Lake's cottages by the lake"),
        new Landmark("palace", 11f, 0.75f, About: "Sinnoh's League palace, its front on the track's back edge"),
        new Landmark("mossrock", 2.4f, 0.15f, About: "the Moss Rock, a great mossy boulder on the rim"),
        new Landmark("icerock", 2.4f, About: "the Ice Rock, crusted in ice and crystals, glowing"),
        new Landmark("pokemontower", 31f, About: "Kanto's Pokemon Tower over Lavender, seven storeys"),
        new Landmark("powerplant", 27f, About: "the Power Plant's stacks over its yard"),
        new Landmark("indigo", 17f, About: "the Indigo Plateau's League"),
        new Landmark("deptstore", 19.5f, About: "Celadon's Department Store, five floors and its roof"),
        new Landmark("bigtree", 30f, About: "Viridian Forest's giant old trees, nearer, their crowns over the bank"),
    }.ToDictionary(l => l.Name, StringComparer.Ordinal);
}
