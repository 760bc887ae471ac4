/*
 * Defines the career skins as static records: a bright broadcast skin, a dark variant copied from
 * it with a `with` expression that replaces the key, name, most colours and the light flag, and a
 * retired stadium skin. All lists the skins offered for choice, and Retired lists skins that are
 * still resolved by key. Get looks up a key across both lists and falls back to Default. Static
 * initialisers run in textual order, so Broadcast must stay declared above BroadcastDark and the
 * arrays, or they would read it as null.
 */
using System.Linq;
using Godot;

namespace TorsaTec.Game;

public static class CareerSkins
{
    /// <summary>
    /// BroadcastDark inherits every member it does not override from this skin, including its
    /// fonts, accent, stripe, radius, shadow and skew. Changing any of those here changes both
    /// skins.
    /// </summary>
    public static readonly CareerSkin Broadcast = new("broadcast", "Race Broadcast")
    {
        WindowFill = new Color("ffffff"),
        FrameDark = new Color("1f2a44"),
        FrameLight = new Color("56658a"),
        FrameMid = new Color("e4e9f2"),
        Inset = new Color("eef2f8"),
        Ink = new Color("1f2a44"),
        Muted = new Color("5b6680"),
        Accent = new Color("f0457a"),
        OnAccent = new Color("ffffff"),
        First = new Color("f2b600"),
        Silver = new Color("a3aec2"),
        Bronze = new Color("d0844a"),
        Good = new Color("23a05a"),
        Warn = new Color("e07b10"),
        Bad = new Color("e0414f"),
        Display = "Kanit-BlackItalic.ttf",
        Label = "Kanit-Bold.ttf",
        LabelSemi = "Kanit-SemiBold.ttf",
        Data = "Kanit-Bold.ttf",
        DataMedium = "Kanit-Medium.ttf",
        LineTrim = 3,
        Light = true,
        Radius = 12,
        Stripe = Side.Left, StripeWidth = 6, StripeColor = new Color("f0457a"),
        Shadow = 6, Skew = 0.18f,
    };

    /// The dark version of the broadcast look, keeping its accent.
    public static readonly CareerSkin BroadcastDark = Broadcast with
    {
        Key = "broadcast-dark",
        Name = "Race Broadcast Dark",
        WindowFill = new Color("182033"),
        FrameDark = new Color("0a0f1c"),
        FrameLight = new Color("b4bfd6"),
        FrameMid = new Color("2b3651"),
        Inset = new Color("111827"),
        Ink = new Color("eef2fa"),
        Muted = new Color("9aa5bd"),
        First = new Color("ffc53d"),
        Silver = new Color("c3ccdb"),
        Bronze = new Color("e0965a"),
        Good = new Color("4cc985"),
        Warn = new Color("f5a742"),
        Bad = new Color("f2707c"),
        Light = false,
    };

    /// The original Poké Ball look: dark panels, white lettering and a red top stripe.
    public static readonly CareerSkin Stadium = new("stadium", "Poké Ball Stadium")
    {
        WindowFill = new Color("1b1d24"),
        FrameDark = new Color("0c0d10"),
        FrameLight = new Color("c9ced8"),
        FrameMid = new Color("343849"),
        Inset = new Color("101117"),
        Ink = new Color("ffffff"),
        Muted = new Color("8b90a0"),
        Accent = new Color("ffcb05"),
        OnAccent = new Color("1b1d24"),
        First = new Color("ffcb05"),
        Silver = new Color("d4dbe8"),
        Bronze = new Color("e09a5a"),
        Good = new Color("4ade80"),
        Warn = new Color("fb923c"),
        Bad = new Color("f87171"),
        Display = "LilitaOne-Regular.ttf",
        Label = "Kanit-Bold.ttf",
        LabelSemi = "Kanit-SemiBold.ttf",
        Data = "RussoOne-Regular.ttf",
        DataMedium = "Kanit-Medium.ttf",
        LineTrim = 3,
        Radius = 16,
        Stripe = Side.Top, StripeWidth = 5, StripeColor = new Color("e3350d"),
        Shadow = 4,
    };

    /// Offered now: the bright broadcast look and its dark twin.
    public static readonly CareerSkin[] All = { Broadcast, BroadcastDark };

    /// No longer offered, but still found by key so saves that chose them keep them.
    public static readonly CareerSkin[] Retired = { Stadium };

    /// <summary>
    /// Get also returns this when a key matches nothing, so an unknown or empty key resolves to
    /// Broadcast.
    /// </summary>
    public static CareerSkin Default => Broadcast;

    /// <summary>
    /// The match ignores case, so "Broadcast-Dark" finds BroadcastDark. Offered skins are searched
    /// before retired ones, so a retired skin whose key duplicated an offered one would never be
    /// returned.
    /// </summary>
    public static CareerSkin Get(string key) =>
        All.Concat(Retired).FirstOrDefault(s => string.Equals(s.Key, key, System.StringComparison.OrdinalIgnoreCase)) ?? Default;
}
