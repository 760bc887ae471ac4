namespace TorsaTec.Art.Dressing;

/// <summary>Johto's surface: long grass, dirt routes, towns, towers and the burned tower.</summary>
public static class Johto {
	/// <summary>Maps a shared style to its Johto dressing. A style already dressed for Johto stays as it is; an Ecruteak course dresses its towns as Ecruteak.</summary>
	public static MeadowStyle In(MeadowStyle style, MeadowStyle course) {
		// The region check comes first, so a Johto style passed in is returned unchanged and never
		// remapped.
		if (style.Region == "johto") return style;
		// Chosen once so Town and WalledTown agree; record equality means only a course equal to
		// Ecruteak in every field counts.
		MeadowStyle ecruteakTown = course == Ecruteak ? Ecruteak : Town;
		if (style == MeadowStyle.Route1) return Route;
		if (style == MeadowStyle.Town) return ecruteakTown;
		// The walled town takes ruin cliffs at slope 0.45 over whichever town the course picked,
		// built fresh on each call.
		if (style == MeadowStyle.WalledTown) return ecruteakTown with { Cliff = "cliff_ruin", CliffSlope = 0.45f };
		if (style == MeadowStyle.Mountain) return Mountain;
		if (style == MeadowStyle.Coast) return Coast;
		if (style == MeadowStyle.Beach) return Beach;
		if (style == MeadowStyle.Forest) return Ilex;
		// All three volcanic styles collapse into the Burned Tower, since Johto dresses no open
		// lava.
		if (style == MeadowStyle.Volcano || style == MeadowStyle.LavaFlats || style == MeadowStyle.MagmaCave) return BurnedTower;
		// Any tower becomes the Alph chamber, not the Bell Tower; BellTower is only reached by
		// naming it directly.
		if (style == MeadowStyle.Tower) return AlphChamber;
		// Caves, ice caves and plants have no Johto dressing and keep their shared style and
		// region.
		return style;
	}

	/// <summary>Johto route grass — long grass, few trees, flowers rare.</summary>
	public static readonly MeadowStyle Route = MeadowStyle.Route1 with {
		Region = "johto",
		Ground = "course_johto", Tuft = "tuft_johto", Flowers = 0.06,
		Tiered = true,
		Leaves = "leaves_johto", OaksBelow = 0.12f, BlossomsBelow = 0.12f,
		Spacing = 2.8f, Clearings = 0.4f,
		Leafy = false, WildTuft = null, TallGrass = 1f, WildDensity = 3.2f,
		WildSpill = 0f,
		FlowerBeds = 0f, Hedges = false,
	};

	/// <summary>A Johto town — Johto houses among tiered trees.</summary>
	public static readonly MeadowStyle Town = MeadowStyle.Town with {
		Region = "johto", Ground = "course_johto_town", Tuft = "tuft_johto",
		Tiered = true, Leaves = "leaves_johto", OaksBelow = 0.3f, BlossomsBelow = 0.3f, Buildings = "johto",
	};

	/// <summary>Ecruteak — a Johto town on its own ground with its own buildings and more flowers.</summary>
	public static readonly MeadowStyle Ecruteak = Town with { Ground = "course_ecruteak", Flowers = .2, Buildings = "ecruteak" };

	/// <summary>Goldenrod — a Johto town on its own ground.</summary>
	public static readonly MeadowStyle Goldenrod = Town with { Ground = "course_goldenrod" };

	/// <summary>Ruined walls on route grass: ruin cliffs, wide clearings, ruin blocks.</summary>
	public static readonly MeadowStyle Ruins = Route with { Cliff = "cliff_ruin", CliffSlope = 0.5f, Clearings = 0.62f, Clearing = 0.7f, RuinBlocks = 0.07f };

	/// <summary>Ilex Forest — tiered trees with Ilex leaves, larger trees, falling leaves.</summary>
	public static readonly MeadowStyle Ilex = MeadowStyle.Forest with {
		Region = "johto", Tiered = true, ConiferLeaves = "leaves_ilex", OaksBelow = 0f, BlossomsBelow = 0f,
		TreeSize = 1.1f, Falls = "fall_leaves",
	};

	/// <summary>Johto's mountains — tiered snowy conifers and snow.</summary>
	public static readonly MeadowStyle Mountain = MeadowStyle.Mountain with { Region = "johto", Tiered = true, ConiferLeaves = "leaves_snowy", Snow = 0.45f };

	/// <summary>Johto's coast — tiered trees with Johto leaves.</summary>
	public static readonly MeadowStyle Coast = MeadowStyle.Coast with { Region = "johto", Tiered = true, Leaves = "leaves_johto" };

	/// <summary>Johto's beaches.</summary>
	public static readonly MeadowStyle Beach = MeadowStyle.Beach with { Region = "johto", Tiered = true };

	/// <summary>A strait — the beach with whirlpools.</summary>
	public static readonly MeadowStyle Strait = Beach with { Whirlpools = 0.05f };

	/// <summary>The Bell Tower — timber floors and cliffs, wooden masonry.</summary>
	public static readonly MeadowStyle BellTower = MeadowStyle.Tower with { Region = "johto", Ground = "course_timber", Cliff = "cliff_timber", Graves = 0f, Crystals = 0.05f, Masonry = "wood" };

	/// <summary>Burned Tower — charred ground, cliffs, stone and masonry under falling embers.</summary>
	public static readonly MeadowStyle BurnedTower = MeadowStyle.Volcano with { Region = "johto", Ground = "course_char", Cliff = "cliff_char", CliffSlope = 0.5f, Rock = "char", Spires = 0f, Boulders = 0.15f, Crystals = 0.06f, Masonry = "char", Falls = "fall_embers", FallDensity = 4f };

	/// <summary>Alph — a low stone chamber, no graves.</summary>
	public static readonly MeadowStyle AlphChamber = MeadowStyle.Tower with { Region = "johto", Graves = 0f };
}
