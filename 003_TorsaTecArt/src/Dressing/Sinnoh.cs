namespace TorsaTec.Art.Dressing;

/// <summary>Sinnoh's surface: routes, meadows, marshes, towns, forests, the Old Chateau, snow, caves and mines.</summary>
public static class Sinnoh {
	/// <summary>Maps a shared style to its Sinnoh dressing. A style already dressed for Sinnoh stays as it is; the course picks snow, the lakefront or the marsh.</summary>
	public static MeadowStyle In(MeadowStyle style, MeadowStyle course) {
		// Returning early keeps a Sinnoh variant such as Meadow or Blizzard from being flattened
		// back to the plain route.
		if (style.Region == "sinnoh") return style;
		// Only a course equal in every field to Snowfield counts as snow; Blizzard and Ice differ
		// in fields, so they do not.
		bool inSnow = course == Snowfield;
		// Snow wins over the lakefront and marsh; a route on any other course gets the plain route
		// grass.
		if (style == MeadowStyle.Route1)   return inSnow ? Snowfield :   course == Lakefront ?   Lakefront : course == Marsh ?      Marsh : Route;
		if (style == MeadowStyle.Mountain) return inSnow ? Snowfield : Mountain;
		if (style == MeadowStyle.Town)     return inSnow ? SnowTown :   Town;
		// The walled town keeps the snow choice and adds Sinnoh cliffs at slope 0.45, a new copy
		// on every call.
		if (style == MeadowStyle.WalledTown) return (inSnow ? SnowTown : Town) with { Cliff = "cliff_sinnoh", CliffSlope = 0.45f };
		// Sinnoh has no power plant dressing, so a plant is dressed as a town, snowy when the
		// course is snow.
		if (style == MeadowStyle.Plant) return inSnow ? SnowTown : Town;
		// Every coast becomes the lakefront, whatever the course.
		if (style == MeadowStyle.Coast) return Lakefront;
		if (style == MeadowStyle.Beach) return Beach;
		if (style == MeadowStyle.Forest) return Forest;
		// IceCave is matched before the plain caves, so it takes the snowfield on ice ground, not
		// the cave.
		if (style == MeadowStyle.IceCave) return  Ice;
		// Volcanic styles all become the mine, since Sinnoh dresses no lava.
		if (style == MeadowStyle.Volcano || style == MeadowStyle.LavaFlats || style == MeadowStyle.MagmaCave) return Mine;
		if (style == MeadowStyle.Cave || style == MeadowStyle.DarkCave || style == MeadowStyle.ThunderCave) return Cave;
		if (style == MeadowStyle.Tower) return Chateau;
		return style;
	}

	/// <summary>Sinnoh route grass.</summary>
	public static readonly MeadowStyle Route = MeadowStyle.Route1 with {
		Region = "sinnoh",
		Ground = "course_sinnoh", Tuft = "tuft_sinnoh", Flowers = 0.08,
		Leaves = "leaves_sinnoh", Bushy = true, HoneyBelow = 0.03f, OaksBelow = 0.28f, BlossomsBelow = 0.28f, Firs = true,
		Spacing = 2.9f, Clearings = 0.45f,
		Cliff = "cliff_sinnoh", CliffSlope = 0.9f, Rock = "stone_sinnoh",
		Leafy = true, WildTuft = "tall_sinnoh", TallGrass = 1f, WildDensity = 4f, TallPatches = 0.06f,
		WildSpill = 0f,
		FlowerBeds = 0f, Hedges = false,
	};

	/// <summary>Lake Verity — route grass with wider clearings and little wild grass.</summary>
	public static readonly MeadowStyle Lakefront = Route with { Clearings = .55f, TallPatches = .03f };

	/// <summary>A meadow — flowers everywhere, larger clearings, more honey trees, no wild-grass patches.</summary>
	public static readonly MeadowStyle Meadow = Route with { Flowers = .45, Clearings = .6f, Clearing = .7f, HoneyBelow = .08f, OaksBelow = .5f, BlossomsBelow = .5f, TallPatches = 0f };

	/// <summary>A Sinnoh town — the same grass with buildings.</summary>
	public static readonly MeadowStyle Town = MeadowStyle.Town with {
		Region = "sinnoh",
		Ground = "course_sinnoh", Tuft = "tuft_sinnoh",
		Leaves = "leaves_sinnoh", Bushy = true, OaksBelow = 0.4f, BlossomsBelow = 0.4f, Firs = true,
		Buildings = "sinnoh",
		HouseRoof = "roof_green", Rock = "stone_sinnoh",
	};

	/// <summary>Floaroma Town — painted walls, red roofs, flowers everywhere.</summary>
	public static readonly MeadowStyle Floaroma = Town with { HouseWalls = "painted", HouseRoof = "roof_red", Flowers = .5, HoneyBelow = .06f };

	/// <summary>Eterna City — painted walls and yellow roofs on its own ground.</summary>
	public static readonly MeadowStyle Eterna = Town with { Ground = "course_eterna", HouseWalls = "painted", HouseRoof = "roof_yellow" };

	/// <summary>Oreburgh — stone walls and slate roofs, less grass and fewer flowers.</summary>
	public static readonly MeadowStyle Oreburgh = Town with {
		Ground = "course_oreburgh", HouseWalls = "stone", HouseRoof = "roof_slate", Grass = .25f, Flowers = .05,
	};

	/// <summary>Pastoria City — brown roofs.</summary>
	public static readonly MeadowStyle Pastoria = Town with { HouseRoof = "roof_brown" };

	/// <summary>Sunyshore City — painted walls, blue roofs, fewer flowers.</summary>
	public static readonly MeadowStyle Sunyshore = Town with { Ground = "course_town", HouseWalls = "painted", HouseRoof = "roof_blue", Flowers = .15 };

	/// <summary>Windworks — painted walls, blue roofs, wide clearings.</summary>
	public static readonly MeadowStyle Windworks = Town with { Ground = "course_town", HouseWalls = "painted", HouseRoof = "roof_blue", Clearings = .65f, Clearing = .7f };

	/// <summary>Sinnoh's forest — firs and bushy trees, wild grass, light shafts.</summary>
	public static readonly MeadowStyle Forest = MeadowStyle.Forest with {
		Region = "sinnoh",
		Firs = true, Leaves = "leaves_sinnoh", Bushy = true, OaksBelow = .12f, BlossomsBelow = .12f,
		TreeSize = 1.05f, Tuft = "tuft_sinnoh", Leafy = true, WildTuft = "tall_sinnoh", TallGrass = 1f, WildDensity = 4f, TallPatches = .08f, Shafts = .08f,
	};

	/// <summary>The Old Chateau — timber cliffs, wooden masonry, lilac hall glass.</summary>
	public static readonly MeadowStyle Chateau = MeadowStyle.Tower with { Region = "sinnoh", Ground = "course_chateau", Cliff = "cliff_timber", Graves = 0, Crystals = 0.05f, Masonry = "chateau_wood", HallGlass = "glass_lilac" };
	/// <summary>The Old Chateau's dining hall.</summary>
	public static readonly MeadowStyle ChateauDining = Chateau with { Furniture = "dining" };
	/// <summary>The Old Chateau's halls.</summary>
	public static readonly MeadowStyle ChateauHalls = Chateau with { Furniture = "halls" };

	/// <summary>A marsh — its own ground, more trees, no honey trees, a light fog.</summary>
	public static readonly MeadowStyle Marsh = Route with { Ground = "course_marsh", OaksBelow = .6f, BlossomsBelow = .6f, HoneyBelow = 0f, Clearings = .55f, TallPatches = .1f, Falls = "fall_fog", FallDensity = .5f };

	/// <summary>The marsh with tram rails, without the fog.</summary>
	public static readonly MeadowStyle Tram = Marsh with { Rails = true, Tram = true, Falls = null };

	/// <summary>Mt. Coronet — Coronet cliffs and stone, boulders, few trees, wide clearings.</summary>
	public static readonly MeadowStyle Mountain = Route with {
		Cliff = "cliff_coronet", CliffSlope = .85f, Rock = "stone_coronet", Boulders = .12f,
		OaksBelow = .1f, BlossomsBelow = .1f, HoneyBelow = 0f,
		Clearings = .55f, TallPatches = .03f,
	};

	/// <summary>Sinnoh's caves — Coronet cave cliffs and stone, few crystals.</summary>
	public static readonly MeadowStyle Cave = MeadowStyle.Cave with {
		Region = "sinnoh",
		Ground = "course_cave_sinnoh", Cliff = "cliff_coronet_cave", Rock = "stone_coronet", Masonry = "stone_coronet", Crystals = .03f,
	};
	/// <summary>
	/// A Sinnoh cave under fog, at density 2.2, well above the marsh's 0.5.
	/// </summary>
	public static readonly MeadowStyle CaveFog = Cave with { Falls = "fall_fog", FallDensity = 2.2f };

	/// <summary>A mine — mine ground, coal, rails, carts and conveyors, no crystals.</summary>
	public static readonly MeadowStyle Mine = Cave with { Ground = "course_mine", Rock = "coal", Rails = true, Carts = true, Conveyors = .05f, Crystals = 0f };

	/// <summary>Sinnoh's snow: snow ground, frost tufts, snowy firs, falling snow.</summary>
	public static readonly MeadowStyle Snowfield = Route with {
		Ground = "course_snow", Tuft = "tuft_frost", WildTuft = "tall_frost", Flowers = 0,
		OaksBelow = 0f, BlossomsBelow = 0f, HoneyBelow = 0f, FirSnow = 0.9f, FirLeaves = "leaves_fir_snow",
		Cliff = "cliff_coronet", Rock = "stone_coronet", Bushes = 0, Moss = 0,
		Boulders = .04f, Grass = .3f, TallPatches = .03f, WildDensity = 2.8f, Reeds = false, Falls = "fall_snow", FallDensity = 3f,
		Tries = 28,
		Clearings = 0.55f,
	};

	/// <summary>A blizzard over the snowfield.</summary>
	public static readonly MeadowStyle Blizzard = Snowfield with { Falls = "fall_blizzard", FallDensity = 12 };

	/// <summary>Ice — the snowfield on ice ground.</summary>
	public static readonly MeadowStyle Ice = Snowfield with { Ground = "course_ice" };

	/// <summary>Snowpoint itself: snow ground, snowy firs and roofs, falling snow.</summary>
	public static readonly MeadowStyle SnowTown = Town with {
		Ground = "course_snow", Tuft = "tuft_frost",
		OaksBelow = 0f, BlossomsBelow = 0f, FirSnow = 0.9f, FirLeaves = "leaves_fir_snow", HouseRoof = "roof_snow", Flowers = 0, Grass = .3f, Falls = "fall_snow", FallDensity = 3f,
	};

	/// <summary>
	/// Snowpoint Temple: an ice cave with its own temple ground, cliffs and masonry, temple-stone
	/// columns and few crystals, with no spires.
	/// </summary>
	public static readonly MeadowStyle Temple = MeadowStyle.IceCave with { Region = "sinnoh", Ground = "course_temple", Cliff = "cliff_temple", Rock = "stone_ice", Masonry = "temple_stone", Columns = .12f, ColumnStone = "temple_stone", Spires = 0, Crystals = .02f };

	/// <summary>A pillar hall — glowing crystals, pillar stone and columns, broken stone, a light fog.</summary>
	public static readonly MeadowStyle Pillar = MeadowStyle.Tower with {
		Region = "sinnoh", Ground = "course_pillar", Cliff = "cliff_pillar", Graves = 0f, Crystals = .06f,
		Glows = Glow.Crystals, Crystal = "crystal", Light = "cf9fff", GlowSize = .9f,
		Masonry = "pillar_stone", Columns = .14f, Broken = .5, Falls = "fall_fog", FallDensity = .8f,
	};

	/// <summary>Sinnoh's beaches: beach ground, Sinnoh cliffs and stone, bushy trees.</summary>
	public static readonly MeadowStyle Beach = MeadowStyle.Beach with {
		Region = "sinnoh", Ground = "course_sinnoh_beach", Cliff = "cliff_sinnoh",
		Leaves = "leaves_sinnoh", Bushy = true, OaksBelow = 1f, BlossomsBelow = 1f, Rock = "stone_sinnoh",
	};
}
