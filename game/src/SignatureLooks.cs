using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// How each signature looks on the track: the motif its casts are drawn in (a row of
/// <see cref="SignatureMotifs"/>), the kinds of action it shows (a blink, a jump, a grab, ...), and, for a
/// passive one, when it shows on the runner. A signature with no row here has no drawn look, and the race
/// falls back to the plain struck flash and spell glow for it.
/// </summary>
public static class SignatureLooks
{
    /// <summary>
    /// One signature's look. <see cref="Passive"/> looks are worn on the runner over the stretches where
    /// <see cref="Phase"/> ("before" or "after" the cast, null for the whole race) and <see cref="While"/>
    /// (null for always) both hold.
    /// </summary>
    public sealed record Look(string MotifName, string[] Kinds, bool Passive = false, string Phase = null, Trigger While = null)
    {
        /// <summary>The motif the look draws in.</summary>
        public SignatureMotifs.Motif Motif => SignatureMotifs.For(MotifName);

        /// <summary>Whether the look shows this kind of action.</summary>
        public bool Is(string kind) => Kinds.Contains(kind);
    }

    /// <summary>The look for a signature key, or null when it has none.</summary>
    public static Look For(string key) => key != null && Table.TryGetValue(key, out var look) ? look : null;

    private static readonly Dictionary<string, Look> Table = new()
    {
        ["teleport"]          = new("streak", ["blink"]),
        ["never-lands"]       = new("wind", ["jump"]),
        ["moonlit-skip"]      = new("moon", ["jump"], Passive: true, Phase: "after"),
        ["volt-tackle-dash"]  = new("bolt", ["push"]),
        ["tail-flame"]        = new("flame", []),
        ["fireball-barrage"]  = new("fireball", []),
        ["sing"]              = new("note", []),
        ["bonemerang"]        = new("bone", []),
        ["vine-whip"]         = new("vine", ["grab"]),
        ["long-tongue"]       = new("tongue", ["grab"]),
        ["vice-grip"]         = new("pincer", ["grab", "hold"]),
        ["transform"]         = new("copy", ["copy"]),
        ["explosion"]         = new("blast", ["explosion", "area"]),
        ["invisible-wall"]    = new("wall", ["area"]),
        ["dust-storm"]        = new("sand", ["weather", "area"]),
        ["sun-grown"]         = new("sun", ["weather"], Passive: true, Phase: "after"),
        ["healing-core"]      = new("core", ["heal"], Passive: true),
        ["gas-bag"]           = new("gas", ["area"], Passive: true, Phase: "after"),
        ["pollen-trail"]      = new("pollen", [], Passive: true),
        ["jet-spikes"]        = new("spines", [], Passive: true),
        ["magnet-float"]      = new("magnet", [], Passive: true),
        ["glitch"]            = new("glitch", [], Passive: true),
        ["big-eyes"]          = new("eyes", [], Passive: true, Phase: "before"),
        ["rampage"]           = new("anger", [], Passive: true, Phase: "after"),
    };
}
