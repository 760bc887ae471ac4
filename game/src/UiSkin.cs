/*
 * Defines the interface themes as immutable records and resolves a stored key to one of them.
 * UiSkins builds six fixed skins as static fields. It lists two of them as selectable in All and
 * the other four in Retired. Get matches a key against both lists, and Saved then moves any
 * retired match onto one of the two selectable skins, chosen by its Light flag. Variants are built
 * with a with expression rather than by changing an existing skin.
 */
using System;
using System.Linq;
using Godot;

namespace TorsaTec.Game
{
    /// <summary>
    /// One interface theme: colours, font files and panel shape settings.
    /// </summary>
    public sealed record UiSkin(string Key, string Name)
    {
        public Color WindowFill { get; init; }
        public Color FrameDark { get; init; }
        public Color FrameLight { get; init; }
        public Color FrameMid { get; init; }
        public Color Inset { get; init; }
        public Color Ink { get; init; }
        public Color Muted { get; init; }
        public Color Accent { get; init; }
        public Color OnAccent { get; init; }
        public Color First { get; init; }
        public Color Silver { get; init; }
        public Color Bronze { get; init; }
        public Color Good { get; init; }
        public Color Warn { get; init; }
        public Color Bad { get; init; }

        /// <summary>
        /// These are font file names, one for each text role, and each is an empty string unless a
        /// skin sets it.
        /// </summary>
        public string Display { get; init; } = "";
        public string Label { get; init; } = "";
        public string LabelSemi { get; init; } = "";
        public string Data { get; init; } = "";
        public string DataMedium { get; init; } = "";
        public int LineTrim { get; init; }
        public bool Pixel { get; init; }
        /// <summary>
        /// Saved reads this flag to pick the light or dark replacement for a retired skin.
        /// </summary>
        public bool Light { get; init; }
        public int Radius { get; init; }
        public int Border { get; init; }
        // A nameplate: which side the accent bar sits on
        public Side? Stripe { get; init; }
        // Width of that accent bar
        public int StripeWidth { get; init; }
        /// <summary>
        /// In the shown skins, this is set only where Stripe is also set.
        /// </summary>
        public Color StripeColor { get; init; }
        public int Shadow { get; init; }
        public float Skew { get; init; }
    }

    public static class UiSkins
    {
        /// <summary>
        /// This is a property, so it reads All on each access. It returns Broadcast, the first
        /// entry.
        /// </summary>
        public static UiSkin Default => All[0];

        public static UiSkin Get(string key)
        {
            // Selectable skins are searched before retired ones, and keys are compared ignoring
            // case, so "Broadcast-Dark" finds BroadcastDark. A null or unknown key matches nothing
            // and falls back to Default.
            return All.Concat(Retired).FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Default;
        }

        /// <summary>
        /// Returns a skin from All for any key. For example, "pmd" resolves to Pmd, which is not in
        /// All and has Light false, so BroadcastDark is returned; "gba" gives Handheld, which has
        /// Light true, so Broadcast is returned. Unknown keys already come back from Get as
        /// Default, which is in All and is returned unchanged.
        /// </summary>
        public static UiSkin Saved(string key)
        {
            var skin = Get(key);
            if (!All.Contains(skin))
                return skin.Light ? Broadcast : BroadcastDark;
            return skin;
        }

        /// <summary>
        /// Light is left false here, as in Stadium and Circuit, so Saved replaces these three with
        /// BroadcastDark.
        /// </summary>
        public static readonly UiSkin Pmd = new UiSkin("pmd", "PMD Explorers")
        {
            WindowFill = new Color("16224d"), FrameDark = new Color("0a1030"), FrameLight = new Color("a8c4ff"), FrameMid = new Color("2a3c86"), Inset = new Color("0b1236"), Ink = new Color("f4f6ff"), Muted = new Color("8f9cc8"), Accent = new Color("ffd34d"), OnAccent = new Color("0a1030"),
            First = new Color("ffd34d"), Silver = new Color("d4dbe8"), Bronze = new Color("e09a5a"),
            Good = new Color("68d391"), Warn = new Color("f6ad55"), Bad = new Color("fc8181"),
            Display = "BarlowCondensed-ExtraBoldItalic.ttf", Label = "BarlowCondensed-Bold.ttf", LabelSemi = "BarlowCondensed-SemiBold.ttf", Data = "ChakraPetch-Bold.ttf", DataMedium = "ChakraPetch-Medium.ttf",
            Pixel = true
        };

        public static readonly UiSkin Broadcast = new UiSkin("broadcast", "Race Broadcast")
        {
            WindowFill = new Color("ffffff"), FrameDark = new Color("1f2a44"), FrameLight = new Color("56658a"), FrameMid = new Color("e4e9f2"), Inset = new Color("eef2f8"), Ink = new Color("1f2a44"), Muted = new Color("5b6680"), Accent = new Color("f0457a"), OnAccent = new Color("ffffff"),
            First = new Color("f2b600"), Good = new Color("23a05a"), Warn = new Color("e07b10"), Bad = new Color("e0414f"),
            Silver = new Color("a3aec2"), Bronze = new Color("d0844a"),
            Display = "Kanit-BlackItalic.ttf", Label = "Kanit-Bold.ttf", LabelSemi = "Kanit-SemiBold.ttf", Data = "Kanit-Bold.ttf", DataMedium = "Kanit-Medium.ttf",
            LineTrim = 3, Light = true,
            Radius = 12, Stripe = Side.Left, StripeWidth = 6, StripeColor = new Color("f0457a"), Shadow = 6, Skew = 0.18f
        };

        /// <summary>
        /// The with expression copies every value of Broadcast and overrides only the ones listed.
        /// The copy therefore keeps Broadcast's fonts, Accent, OnAccent, LineTrim, Radius, stripe,
        /// Shadow and Skew. Broadcast must stay declared above this field: static fields are
        /// initialized in textual order, and copying a Broadcast that is still null would throw.
        /// </summary>
        public static readonly UiSkin BroadcastDark = Broadcast with
        {
            Key = "broadcast-dark",
            Name = "Race Broadcast Dark",
            WindowFill = new Color("182033"), FrameDark = new Color("0a0f1c"), FrameLight = new Color("b4bfd6"), FrameMid = new Color("2b3651"), Inset = new Color("111827"), Ink = new Color("eef2fa"), Muted = new Color("9aa5bd"),
            First = new Color("ffc53d"), Good = new Color("4cc985"), Warn = new Color("f5a742"), Bad = new Color("f2707c"),
            Silver = new Color("c3ccdb"), Bronze = new Color("e0965a"), Light = false
        };

        public static readonly UiSkin Stadium = new UiSkin("stadium", "Poké Ball Stadium")
        {
            WindowFill = new Color("1b1d24"), FrameDark = new Color("0c0d10"), FrameLight = new Color("c9ced8"), FrameMid = new Color("343849"), Inset = new Color("101117"), Ink = new Color("ffffff"), Muted = new Color("8b90a0"), Accent = new Color("ffcb05"), OnAccent = new Color("1b1d24"),
            First = new Color("ffcb05"), Good = new Color("4ade80"), Warn = new Color("fb923c"), Bad = new Color("f87171"),
            Silver = new Color("d4dbe8"), Bronze = new Color("e09a5a"),
            Display = "LilitaOne-Regular.ttf", Label = "Kanit-Bold.ttf", LabelSemi = "Kanit-SemiBold.ttf", Data = "RussoOne-Regular.ttf", DataMedium = "Kanit-Medium.ttf",
            LineTrim = 3, Radius = 16, Stripe = Side.Top, StripeWidth = 5, StripeColor = new Color("e3350d"), Shadow = 4
        };

        public static readonly UiSkin Circuit = new UiSkin("circuit", "Night Circuit")
        {
            WindowFill = new Color("0a0c10"), FrameDark = new Color("000000"), FrameLight = new Color("9aa4b5"), FrameMid = new Color("1d222c"), Inset = new Color("05060a"), Ink = new Color("ffffff"), Muted = new Color("6c7586"), Accent = new Color("22d3ee"), OnAccent = new Color("000000"),
            First = new Color("ffd400"), Good = new Color("34d399"), Warn = new Color("fbbf24"), Bad = new Color("f43f5e"),
            Silver = new Color("c0c7d2"), Bronze = new Color("d98c4a"),
            Display = "TitilliumWeb-Black.ttf", Label = "TitilliumWeb-Bold.ttf", LabelSemi = "TitilliumWeb-SemiBold.ttf", Data = "ShareTechMono-Regular.ttf", DataMedium = "ShareTechMono-Regular.ttf",
            LineTrim = 2, Radius = 2, Stripe = Side.Left, StripeWidth = 3, StripeColor = new Color("22d3ee"), Skew = 0.25f
        };

        /// <summary>
        /// The key "gba" differs from the field name, and lookups go by the key.
        /// </summary>
        public static readonly UiSkin Handheld = new UiSkin("gba", "Handheld Classic")
        {
            WindowFill = new Color("f8f8f8"), FrameDark = new Color("303850"), FrameLight = new Color("5070a0"), FrameMid = new Color("c8d8ec"), Inset = new Color("e6edf5"), Ink = new Color("303040"), Muted = new Color("7c8496"), Accent = new Color("e05050"), OnAccent = new Color("ffffff"),
            First = new Color("e8a800"), Good = new Color("2f9050"), Warn = new Color("d07818"), Bad = new Color("d04040"),
            Silver = new Color("8c98ac"), Bronze = new Color("c07038"),
            Display = "PixelifySans-Variable.ttf@700", Label = "PixelifySans-Variable.ttf@700", LabelSemi = "PixelifySans-Variable.ttf@600", Data = "PixelifySans-Variable.ttf@700", DataMedium = "PixelifySans-Variable.ttf@500", Pixel = true, Light = true, Radius = 0, Shadow = 0
        };

        /// <summary>
        /// Order matters here, because All[0] is Default. This array must stay below the skins it
        /// lists, or it would capture nulls during static initialization.
        /// </summary>
        public static readonly UiSkin[] All = { Broadcast, BroadcastDark };

        /// <summary>
        /// Get still resolves these keys, but Saved never returns any of these skins.
        /// </summary>
        public static readonly UiSkin[] Retired = { Stadium, Pmd, Circuit, Handheld };
    }
}
