namespace TorsaTec.Art.Dressing;

/// <summary>Hoenn's surface: route grass, Lavaridge's volcanic earth, grey crater stone, Desert Ruins' dunes, the Mirage's sandstone courses with cave dressing.</summary>
public static class Hoenn {
	/// <summary>Maps a shared style to its Hoenn dressing. A style already dressed for Hoenn stays as it is; the course picks the desert town and the palm beach.</summary>
	public static MeadowStyle In(MeadowStyle style, MeadowStyle course)
	{
		// A dresser keeps its own authored region.
		if (style.Region == "hoenn") return style;
		// Route1 and Mountain both land on the same route grass, so Hoenn has no separate mountain
		// dressing.
		if (style == MeadowStyle.Route1 || style == MeadowStyle.Mountain) return Route;
		// Equality with a course is record value equality, so a course that is Desert with any
		// field changed no longer picks the desert town.
		if (style == MeadowStyle.Town) return course == Desert ? DesertTown : Town;
		// A walled town is the Hoenn town ringed by Hoenn cliffs at a gentler slope of 0.45
		// against the route's 0.9; a fresh copy is made on each call.
		if (style == MeadowStyle.WalledTown) return Town with { Cliff = "cliff_hoenn", CliffSlope = 0.45f };
		if (style == MeadowStyle.Coast) return Coast;
		// The palm beach is kept only when the course is itself PalmBeach; every other course gets
		// the plain beach.
		if (style == MeadowStyle.Beach) return course == PalmBeach ? PalmBeach : Beach;
		if (style == MeadowStyle.Forest) return Fortree;
		if (style == MeadowStyle.Volcano) return Volcano;
		if (style == MeadowStyle.LavaFlats) return Crater;
		// Cave styles are matched after the volcanic ones, so MagmaCave never falls through to the
		// plain Hoenn cave.
		if (style == MeadowStyle.MagmaCave) return FieryPath;
		// DarkCave shares the lit cave dressing; Hoenn gives it no darker variant.
		if (style == MeadowStyle.Cave || style == MeadowStyle.DarkCave) return Cave;
		if (style == MeadowStyle.Tower) return MirageFloors;
		if (style == MeadowStyle.Plant) return NewMauville;
		// Any style with no Hoenn counterpart, IceCave and ThunderCave among them, passes through
		// unchanged, keeping its own region.
		return style;
	}

	/// <summary>Hoenn route grass — bushy trees, blossoms, spruce and wild grass.</summary>
	public static readonly MeadowStyle Route = MeadowStyle.Route1 with
	{
		Region = "hoenn", Ground = "course_hoenn", Tuft = "tuft_hoenn",
		Flowers = 0.08,
		Leaves = "leaves_hoenn", Bushy = true, OaksBelow = 0.72f, BlossomsBelow = 0.72f,
		Tiered = true, ConiferLeaves = "leaves_spruce", ConiferHeight = 5.4f, ConiferWidth = 2.9f,
		Spacing = 3f, Clearings = 0.45f,
		Cliff = "cliff_hoenn", CliffSlope = 0.9f,
		Leafy = true, WildTuft = "tall_hoenn", TallGrass = 1.2f, WildDensity = 4.2f, TallPatches = 0.1f,
		WildSpill = 0f,
		FlowerBeds = 0f, Hedges = false,
	};

	/// <summary>Route grass with denser wild grass.</summary>
	public static readonly MeadowStyle TallRoute = Route with { TallPatches = 0.3f, WildDensity = 5f, Clearings = 0.5f };

	/// <summary>Flower-heavy route grass without wild-grass patches.</summary>
	public static readonly MeadowStyle FlowerBeds = Route with { Flowers = 0.45, TallPatches = 0f };

	/// <summary>A Hoenn town — Hoenn houses on town ground, bushy trees.</summary>
	public static readonly MeadowStyle Town = MeadowStyle.Town with
	{
		Region = "hoenn", Ground = "course_hoenn_town", Tuft = "tuft_hoenn",
		Leaves = "leaves_hoenn", Bushy = true, OaksBelow = 0.8f, BlossomsBelow = 0.8f,
		Tiered = true, ConiferLeaves = "leaves_spruce", ConiferHeight = 5.4f, ConiferWidth = 2.9f,
		Buildings = "hoenn",
	};

	/// <summary>Slateport — its own ground, palms over the town.</summary>
	public static readonly MeadowStyle Slateport = Town with { Ground = "course_slateport", PalmsBelow = 0.45f };

	/// <summary>A seaside town — beach ground, thinned grass, no flowers or posts, palms.</summary>
	public static readonly MeadowStyle BeachTown = Town with { Ground = "course_hoenn_beach", Grass = 0.3f, Flowers = 0, PalmsBelow = 0.7f, Posts = 0f };

	/// <summary>Lavaridge Town — Town's shape over the route ground, with hot springs.</summary>
	public static readonly MeadowStyle Lavaridge = Town with { Ground = "course_hoenn", HotSprings = true };

	/// <summary>A town under ash fall — ash grass and leaves, few flowers.</summary>
	public static readonly MeadowStyle AshTown = Town with
	{
		Ground = "course_ash_grass", Tuft = "tuft_ash", Leaves = "leaves_ash", ConiferLeaves = "leaves_ash",
		Flowers = 0.02, Falls = "fall_ash", FallDensity = 2.5f,
	};

	/// <summary>Ash Grass — grey route grass under a slow grey drift.</summary>
	public static readonly MeadowStyle Ash = Route with
	{
		Ground = "course_ash_grass", Tuft = "tuft_ash", WildTuft = "tall_ash",
		Leaves = "leaves_ash", ConiferLeaves = "leaves_ash",
		Flowers = 0.01, Falls = "fall_ash", FallDensity = 3f,
	};

	/// <summary>Mossdeep City — Town's shape, a few more flowers.</summary>
	public static readonly MeadowStyle Mossdeep = Town with { Flowers = .25 };

	/// <summary>Sootopolis — white cliffs ringing the town, wide clearings, no posts.</summary>
	public static readonly MeadowStyle Sootopolis = Town with { Ground = "course_sootopolis", Cliff = "cliff_white", CliffSlope = 0.45f, Clearings = 0.7f, Clearing = 0.75f, Posts = 0f };

	/// <summary>Trick House — a cave course with timber cliffs, red stone, large boulders and wooden masonry; no spires or crystals.</summary>
	public static readonly MeadowStyle TrickHouse = MeadowStyle.Cave with
	{
		Region = "hoenn", Ground = "course_trickhouse", Cliff = "cliff_timber", CliffSlope = 0.5f,
		Rock = "stone_red", Boulder = "stone", BoulderSize = 1.6f, Boulders = 0.45f,
		Spires = 0f, Crystals = 0f, Masonry = "wood",
	};

	/// <summary>New Mauville — the plant with its own ground, cliffs and walls, brick piers and blue hall glass.</summary>
	public static readonly MeadowStyle NewMauville = MeadowStyle.Plant with
	{
		Region = "hoenn", Ground = "course_newmauville", Cliff = "cliff_newmauville", Masonry = "nm_wall", Piers = "brick", HallGlass = "glass_blue", Pens = 0.07f, Crystals = 0.04f,
	};

	/// <summary>Fortree's forest: bushy Hoenn trees, a few giants, spruce, wild grass and light shafts.</summary>
	public static readonly MeadowStyle Fortree = MeadowStyle.Forest with
	{
		Region = "hoenn", Ground = "course_hoenn", Tuft = "tuft_hoenn",
		Leaves = "leaves_hoenn", Bushy = true, GiantsBelow = 0.14f, OaksBelow = 0.9f, BlossomsBelow = 0.9f,
		Tiered = true, ConiferLeaves = "leaves_spruce", ConiferHeight = 5.4f, ConiferWidth = 2.9f,
		Leafy = true, WildTuft = "tall_hoenn", TallGrass = 1.2f, WildDensity = 4.2f,
		TallPatches = 0.15f, Shafts = 0.12f,
	};

	/// <summary>Fortree City — the forest with Fortree's buildings, a few posts and warm light.</summary>
	public static readonly MeadowStyle FortreeTown = Fortree with { Buildings = "fortree", Posts = 0.08f, Light = "ffcf7f" };

	/// <summary>Desert Ruins — red sand under desert cliffs, dry tufts, red stone, blowing sand.</summary>
	public static readonly MeadowStyle Desert = MeadowStyle.Beach with
	{
		Region = "hoenn", Ground = "course_desert", Cliff = "cliff_desert", CliffSlope = 0.9f,
		Woods = false, Tuft = "tuft_dry", Grass = 0.06f, Rock = "stone_red", Boulders = 0.25f,
		Falls = "fall_sand", FallDensity = 9f,
	};

	/// <summary>The town on a desert course — Town over the route ground.</summary>
	public static readonly MeadowStyle DesertTown = Town with { Ground = "course_hoenn" };

	/// <summary>The Mirage Tower — pale sandstone floors and masonry.</summary>
	public static readonly MeadowStyle MirageFloors = MeadowStyle.Tower with
	{
		Region = "hoenn", Ground = "course_mirage", Cliff = "cliff_sandstone",
		Graves = 0f, Crystals = 0f, Masonry = "sandstone",
	};

	/// <summary>Mt. Chimney — a volcanic cone: jagged ground, volcanic cliffs and stone, ash fall.</summary>
	public static readonly MeadowStyle Volcano = MeadowStyle.Volcano with
	{
		Region = "hoenn", Ground = "course_jagged", Cliff = "cliff_volcanic",
		Tuft = "tuft_ash", Grass = 0.45f, Rock = "stone_volcanic", Masonry = "stone_volcanic",
		Falls = "fall_ash", FallDensity = 1.2f,
	};

	/// <summary>A crater — crater ground under volcanic cliffs and stone.</summary>
	public static readonly MeadowStyle Crater = MeadowStyle.LavaFlats with
	{
		Region = "hoenn", Ground = "course_crater", Cliff = "cliff_volcanic", Rock = "stone_volcanic",
	};

	/// <summary>Fiery Path — volcanic cliffs, stone and masonry.</summary>
	public static readonly MeadowStyle FieryPath = MeadowStyle.MagmaCave with
	{
		Region = "hoenn", Cliff = "cliff_volcanic", Rock = "stone_volcanic", Masonry = "stone_volcanic",
	};

	/// <summary>Hoenn's coast — route ground, bushy trees, spruce, Hoenn cliffs.</summary>
	public static readonly MeadowStyle Coast = MeadowStyle.Coast with
	{
		Region = "hoenn", Ground = "course_hoenn", Tuft = "tuft_hoenn",
		Leaves = "leaves_hoenn", Bushy = true, OaksBelow = 0.5f, BlossomsBelow = 0.5f,
		Tiered = true, ConiferLeaves = "leaves_spruce", ConiferHeight = 5.4f, ConiferWidth = 2.9f,
		Cliff = "cliff_hoenn",
	};

	/// <summary>Hoenn's beaches: beach ground, Hoenn cliffs, bushy trees.</summary>
	public static readonly MeadowStyle Beach = MeadowStyle.Beach with
	{
		Region = "hoenn", Ground = "course_hoenn_beach", Cliff = "cliff_hoenn",
		Leaves = "leaves_hoenn", Bushy = true, OaksBelow = 1f, BlossomsBelow = 1f,
	};

	/// <summary>Palm clumps over the sands, wider clearings.</summary>
	public static readonly MeadowStyle PalmBeach = Beach with { PalmsBelow = 0.75f, Clearings = 0.62f };

	/// <summary>Hoenn's caves: their own ground, cliffs and stone, few crystals.</summary>
	public static readonly MeadowStyle Cave = MeadowStyle.Cave with
	{
		Region = "hoenn", Ground = "course_cave_hoenn", Cliff = "cliff_cave_hoenn",
		Rock = "stone_cave_hoenn", Masonry = "stone_cave_hoenn", Crystals = 0.02f,
	};
	/// <summary>
	/// A sea cave: Hoenn cave with its own ground, three times the crystals (0.06 against 0.02),
	/// and rocks that glow with ember crystals under orange light.
	/// </summary>
	public static readonly MeadowStyle SeaCave = Cave with { Ground = "course_seacave", Crystals = 0.06f, Glows = Glow.Rocks, Crystal = "ember", Light = "ff8f3f" };
}
