/*
 * Builds one fixed, read-only table that maps string keys to preconfigured ArtMaterial settings,
 * drawing on the colour ramps that the using static directive imports from Palettes. Five private
 * templates (Leaf, Conifer, Fir, Roof and Plant) are built first. Many table entries are copies of
 * these made with C# with expressions, changing only a few properties, so a change to a template
 * flows into every entry derived from it. All the values are built once, during static
 * initialization of the class, and nothing here changes them afterwards. Callers look up a
 * material by key in All.
 */
using System.Collections.Generic;
using static TorsaTec.Art.Materials.Palettes;

namespace TorsaTec.Art.Materials;

/// <summary>
/// Being static, the class has no instances. Its fields are initialized in the order they appear in
/// the source, so each template must come before anything that copies it. Leaf comes before
/// Conifer, and all five templates come before All. If a field is moved below a user, that user
/// sees the field unassigned (null, or the default value) when it is read.
/// </summary>
public static class KitMaterials
{
	
	/// <summary>
	/// Broad-leaf template. It is the one template here that sets Billboard and SteadyCards, and it
	/// also sets AlphaCut, Foliage and a textured "leaf" look. The "leaves" entry holds this exact
	/// instance, not a copy. Entries built as Leaf with { ... } keep every property not listed. For
	/// example, "hedge" changes only Ramp to Bush and LightRef to 0.6, so it keeps Ramp1 =
	/// OakLeafDeep, Tex = "leaf", AlphaCut 0.5, Wind 0.035 and Billboard.
	/// </summary>
	private static readonly ArtMaterial Leaf = new() { Ramp = OakLeaf, Ramp1 = OakLeafDeep, Tex = "leaf", TexTone = 0.85f, AlphaCut = 0.5f, Wind = 0.035f, Foliage = true, Billboard = true, BandGain = 2.8f, Rim = 0.5f, Dither = 0.35f, LightRef = 0.62f, SteadyCards = true };
	
	/// <summary>
	/// Copy of Leaf that changes the ramps and a few tuning values but keeps Tex = "leaf", AlphaCut
	/// 0.5, Foliage, Billboard, LightRef 0.62 and SteadyCards. It must stay below Leaf, or the copy
	/// would be taken from an unassigned field. Trace for "leaves_snowy" = Conifer with { Ramp1 =
	/// Snow, Wind = 0.015f }: Ramp stays JohtoConifer, BandGain stays 3, TexTone stays 0.55, Rim
	/// stays 0.35, and only Ramp1 and Wind differ.
	/// </summary>
	private static readonly ArtMaterial Conifer = Leaf with { Ramp = JohtoConifer, Ramp1 = JohtoConiferFresh, TexTone = 0.55f, Dither = 0.2f, BandGain = 3f, Rim = 0.35f, Wind = 0.02f };
	
	/// <summary>
	/// Needle template, built with new() and not copied from Leaf. For that reason it sets no
	/// AlphaCut, Foliage or Billboard, and those properties keep whatever defaults ArtMaterial
	/// gives them. "leaves_fir" reuses this instance directly. "leaves_fir_snow" copies it and
	/// changes only Ramp1 and Wind (0.012 down to 0.008).
	/// </summary>
	private static readonly ArtMaterial Fir = new() { Ramp = SinnohConifer, Ramp1 = SinnohConiferFresh, Tex = "needles", TexTone = 0.5f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f, Wind = 0.012f, Rim = 0.35f };
	
	/// <summary>
	/// Shared shingle template, with BandGain 3.4, LightRef 0.6, Dither 0.2 and TexTone 0.8. Every
	/// roof_*, boards_* and tile_* entry that uses it is a with copy. For example, "roof_red" keeps
	/// all values, including Ramp = RoofRed, but is a separate instance. "boards_blue" swaps Ramp
	/// and Tex. "roof_snow" also lowers TexTone to 0.3 and uses the "plaster" texture.
	/// </summary>
	private static readonly ArtMaterial Roof = new() { Ramp = RoofRed, Tex = "shingles", TexTone = 0.8f, BandGain = 3.4f, LightRef = 0.6f, Dither = 0.2f };
	
	
	
	/// <summary>
	/// Ground-plant template. It sets no Tex and has Shadow = false and MatNoise 1.2. Most tuft_*
	/// and tall_* copies set a Tex and reset MatNoise to 0. The flowers_* and "reeds" entries do
	/// not reset it, so they keep MatNoise 1.2. The flowers_* entries also keep Ramp = Tuft and
	/// only add a Ramp1 and Tex = "flower". The tall_* entries raise BandGain from 1.8 to 2.2.
	/// </summary>
	private static readonly ArtMaterial Plant = new() { Ramp = Tuft, TexTone = 1f, BandGain = 1.8f, LightRef = 0.72f, Dither = 0.2f, Wind = 0.03f, AlphaCut = 0.5f, MatNoise = 1.2f, Shadow = false };

	/// <summary>
	/// Keys are exact strings. Dictionary's default comparer is case-sensitive, so "Cliff" does not
	/// find "cliff". The indexer throws KeyNotFoundException for an absent key, while TryGetValue
	/// returns false. The initializer uses indexer assignment, so a repeated key would silently
	/// replace the earlier value instead of throwing. Every course_* entry sets Mips, and all but
	/// course_lava and course_crater also set Pools. Those two instead set ShadeFloor 0.9.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, ArtMaterial> All = new Dictionary<string, ArtMaterial>
	{
		["ground"]             = new() { Ramp = Ground,             Tex = "grass", TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true },
		["course"]             = new() { Ramp = Ground, Ramp1 = Track,           Tex = "grass", Tex1 = "dirt",  MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_forest"]      = new() { Ramp = ForestGround, Ramp1 = ForestPath,     Tex = "grass", Tex1 = "dirt",  MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_alpine"]      = new() { Ramp = Alpine, Ramp1 = Gravel,          Tex = "grass", Tex1 = "dirt",  MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_cave"]        = new() { Ramp = CaveRock, Ramp1 = CaveSand,      Tex = "stone", Tex1 = "dirt",  MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_cave_dark"]   = new() { Ramp = CaveRock, Ramp1 = DarkCaveSand,  Tex = "stone", Tex1 = "dirt",  MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_beach"]       = new() { Ramp = Sand, Ramp1 = WetSand,           Tex = "sand", Tex1 = "dirt",   MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.8f, Dither = 0.2f, Mips = true, Pools = true },
		["course_ice"]         = new() { Ramp = Snow, Ramp1 = Ice,               Tex = "sand", Tex1 = "ripple", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.2f, Mips = true, Pools = true },
		["course_ash"]         = new() { Ramp = Ash, Ramp1 = Basalt,             Tex = "sand", Tex1 = "dirt",   MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.8f, Dither = 0.2f, Mips = true, Pools = true },
		["course_lava"]        = new() { Ramp = Lava, Ramp1 = Basalt,            Tex = "ripple", Tex1 = "sand", MatNoise = 1.2f, TexTone = 0.8f, BandGain = 3f, LightRef = 0.6f, ShadeFloor = 0.9f, Dither = 0.2f, Mips = true },
		["course_ruin"]        = new() { Ramp = Ruin, Ramp1 = RuinFloor,         Tex = "strata", Tex1 = "stone", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_town"]        = new() { Ramp = Ground, Ramp1 = Cobble,          Tex = "grass", Tex1 = "cobble", MatNoise = 0.4f, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_plant"]       = new() { Ramp = Plate, Ramp1 = PlateLane,        Tex = "plate", Tex1 = "plate", MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_thunder"]     = new() { Ramp = ThunderRock, Ramp1 = ThunderSand,Tex = "stone", Tex1 = "sand", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_johto"]       = new() { Ramp = JohtoGround, Ramp1 = JohtoTrack, Tex = "grass", Tex1 = "dirt", MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_johto_town"]  = new() { Ramp = JohtoGround, Ramp1 = JohtoStone, Tex = "grass", Tex1 = "cobble", MatNoise = 0.4f, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_ecruteak"]    = new() { Ramp = JohtoGround, Ramp1 = JohtoStone, Tex = "grass", Tex1 = "slabs", MatNoise = 0.4f, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_goldenrod"]   = new() { Ramp = JohtoGround, Ramp1 = Flagstone,  Tex = "grass", Tex1 = "flags", MatNoise = 0.4f, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_hoenn"]       = new() { Ramp = HoennGround, Ramp1 = HoennTrack, Tex = "grass", Tex1 = "dirt", MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_ash_grass"]   = new() { Ramp = AshGround, Ramp1 = CrackedEarth, Tex = "grass", Tex1 = "dirt", MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_hoenn_town"]  = new() { Ramp = HoennGround, Ramp1 = JohtoStone, Tex = "grass", Tex1 = "flags", MatNoise = 0.4f, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_slateport"]   = new() { Ramp = HoennGround, Ramp1 = PastelCobble,Tex = "grass", Tex1 = "cobble", MatNoise = 0.4f, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_sootopolis"]  = new() { Ramp = HoennGround, Ramp1 = WhiteStone, Tex = "grass", Tex1 = "slabs", MatNoise = 0.4f, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_desert"]      = new() { Ramp = DesertGround, Ramp1 = DesertDune,Tex = "sand", Tex1 = "sand", MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.8f, Dither = 0.2f, Mips = true, Pools = true },
		["course_hoenn_beach"] = new() { Ramp = BeachSand, Ramp1 = WetSand,      Tex = "sand", Tex1 = "dirt", MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.8f, Dither = 0.2f, Mips = true, Pools = true },
		["course_jagged"]      = new() { Ramp = AshGround, Ramp1 = VolcanicEarth,Tex = "grass", Tex1 = "dirt", MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_crater"]      = new() { Ramp = CraterLava, Ramp1 = VolcanicRock,Tex = "ripple", Tex1 = "sand", MatNoise = 1.2f, TexTone = 0.8f, BandGain = 3f, LightRef = 0.6f, ShadeFloor = 0.9f, Dither = 0.2f, Mips = true },
		["course_cave_hoenn"]  = new() { Ramp = HoennCave, Ramp1 = HoennCaveSand,Tex = "stone", Tex1 = "dirt", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_seacave"]     = new() { Ramp = SeaCave, Ramp1 = HoennCaveSand,  Tex = "stone", Tex1 = "dirt", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_mirage"]      = new() { Ramp = Sandstone, Ramp1 = DesertDune,   Tex = "ashlar", Tex1 = "sand", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_newmauville"] = new() { Ramp = Concrete, Ramp1 = ConcreteWorn,  Tex = "slabs", Tex1 = "slabs", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_trickhouse"]  = new() { Ramp = TrickSand, Ramp1 = WetSand,      Tex = "sand", Tex1 = "dirt", MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.8f, Dither = 0.2f, Mips = true, Pools = true },
		["cliff_newmauville"]  = new() { Ramp = PanelGrey,           Tex = "plate",    TexTone = 0.6f, BandGain = 3.2f, LightRef = 0.66f, Dither = 0.15f, Mips = true },
		["nm_wall"]            = new() { Ramp = PanelGrey,           Tex = "plate",    TexTone = 0.6f, BandGain = 3f,   LightRef = 0.62f, Dither = 0.2f },
		["mesh"]               = new() { Ramp = Metal,               Tex = "mesh",     TexTone = 0.6f, AlphaCut = 0.5f, BandGain = 2.6f, LightRef = 0.62f, Dither = 0.2f, Foliage = true },
		["course_timber"]      = new() { Ramp = Timber, Ramp1 = TimberWorn,      Tex = "wood", Tex1 = "wood",   MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_char"]        = new() { Ramp = CharWood, Ramp1 = Ash,           Tex = "wood", Tex1 = "sand",   MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["cliff_hoenn"]        = new() { Ramp = TerraceRock,           Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_desert"]       = new() { Ramp = DesertRock,            Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_volcanic"]     = new() { Ramp = VolcanicRock,          Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_white"]        = new() { Ramp = WhiteStone,            Tex = "strata",   TexTone = 0.5f, BandGain = 3.2f, LightRef = 0.66f, Dither = 0.15f, Mips = true },
		["cliff_cave_hoenn"]   = new() { Ramp = HoennCave,             Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_sandstone"]    = new() { Ramp = Sandstone,             Tex = "ashlar",   TexTone = 0.6f, BandGain = 3.2f, LightRef = 0.66f, Dither = 0.15f, Mips = true },
		["stone_red"]          = new() { Ramp = DesertRock,    Tex = "stone", TexTone = 0.3f, BandGain = 4.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f },
		["stone_volcanic"]     = new() { Ramp = VolcanicRock,  Tex = "stone", TexTone = 0.3f, BandGain = 4.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f },
		["stone_cave_hoenn"]   = new() { Ramp = HoennCave,     Tex = "stone", TexTone = 0.3f, BandGain = 4.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f },
		["spring"]             = new() { Ramp = SpringWater, Tex = "ripple", TexTone = 0.5f, BandGain = 1.6f, LightRef = 0.7f, Dither = 0.3f, Shadow = false },
		["cliff_timber"]       = new() { Ramp = Timber,       Tex = "wood",    TexTone = 0.6f, BandGain = 3.2f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_char"]         = new() { Ramp = CharWood,     Tex = "wood",    TexTone = 0.6f, BandGain = 3.2f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff"]              = new() { Ramp = Cliff,               Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_coast"]        = new() { Ramp = CoastCliff,          Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_ice"]          = new() { Ramp = IceCliff,            Tex = "strata",   TexTone = 0.6f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true, Rim = 0.4f },
		["cliff_basalt"]       = new() { Ramp = BasaltCliff,         Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_ruin"]         = new() { Ramp = Ruin,                Tex = "strata",   TexTone = 0.7f, BandGain = 3.2f, LightRef = 0.66f, Dither = 0.15f, Mips = true },
		["cliff_thunder"]      = new() { Ramp = ThunderCliff,        Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_plant"]        = new() { Ramp = Panel,               Tex = "plate",    TexTone = 0.6f, BandGain = 3.2f, LightRef = 0.66f, Dither = 0.15f, Mips = true },
		["cliff_cave"]         = new() { Ramp = CaveCliff,           Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["bark"]               = new() { Ramp = OakBark,       Tex = "bark", TexTone = 0.7f, BandGain = 2f },
		["leaves"]             = Leaf,
		["leaves_blossom"]     = Leaf with { Ramp = Blossom, Ramp1 = BlossomPale, LightRef = 0.6f },
		["leaves_forest"]      = Leaf with { Ramp = ForestLeaf, Ramp1 = ForestLeafDeep },
		["leaves_conifer"]     = Conifer,
		["leaves_ilex"]        = Conifer with { Ramp = IlexConifer, Ramp1 = IlexConiferFresh },
		["leaves_snowy"]       = Conifer with { Ramp1 = Snow, Wind = 0.015f },
		["leaves_johto"]       = Leaf with { Ramp = JohtoLeaf, Ramp1 = JohtoLeafFresh },
		["leaves_hoenn"]       = Leaf with { Ramp = HoennLeaf, Ramp1 = HoennLeafFresh, TexTone = 0.5f, BandGain = 3f, Rim = 0.4f, Dither = 0.2f },
		["leaves_spruce"]      = Conifer with { Ramp = HoennConifer, Ramp1 = HoennConiferFresh },
		["leaves_canopy"]      = Leaf with { Ramp = Canopy, Ramp1 = HoennLeafFresh, TexTone = 0.5f, BandGain = 3f, Rim = 0.4f, Dither = 0.2f, Wind = 0.02f },
		["leaves_ash"]         = Leaf with { Ramp = AshLeaf, Ramp1 = AshTuft, TexTone = 0.6f, BandGain = 3f, Rim = 0.3f },
		["fronds"]             = new() { Ramp = Frond, Ramp1 = FrondDry, BandGain = 2.8f, LightRef = 0.6f, Dither = 0.2f, Wind = 0.05f, Foliage = true, Rim = 0.3f },
		["bark_palm"]          = new() { Ramp = PalmBark, Tex = "bark", TexTone = 0.4f, BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f },
		["coconut"]            = new() { Ramp = Coconut,       BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f },
		["bark_giant"]         = new() { Ramp = GiantBark, Tex = "bark", TexTone = 0.7f, BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f },
		["needles"]            = new() { Ramp = PineLeaf, Tex = "needles", TexTone = 0.6f, BandGain = 2.8f, LightRef = 0.6f, Dither = 0.2f, Wind = 0.01f, Rim = 0.35f },
		["stone"]              = new() { Ramp = Stone, Ramp1 = Moss, Tex = "stone", TexTone = 0.3f, BandGain = 4.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f, MatNoise = 1.2f },
		["stone_cave"]         = new() { Ramp = CaveStone, Tex = "stone", TexTone = 0.3f, BandGain = 4.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f },
		["stone_ice"]          = new() { Ramp = IceCliff, Tex = "stone", TexTone = 0.3f, BandGain = 4f, LightRef = 0.62f, ShadeFloor = 0.45f, Dither = 0.15f, Rim = 0.5f },
		["stone_basalt"]       = new() { Ramp = Basalt, Tex = "stone", TexTone = 0.3f, BandGain = 4.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f },
		["stone_thunder"]      = new() { Ramp = ThunderCliff, Tex = "stone", TexTone = 0.3f, BandGain = 4.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f },
		["crystal_volt"]       = new() { Shader = "glow", Ramp = Volt,       Dither = 0.5f, Shadow = false },
		["crystal_ice"]        = new() { Shader = "glow", Ramp = IceCrystal,      Dither = 0.5f, Shadow = false },
		["ember"]              = new() { Shader = "glow", Ramp = Ember,      Dither = 0.5f, Shadow = false },
		["candle"]             = new() { Shader = "glow", Ramp = Candle,     Dither = 0.5f, Shadow = false },
		["crystal"]            = new() { Shader = "glow", Ramp = Crystal,    Dither = 0.5f, Shadow = false },
		["tuft"]               = Plant with { Tex = "tuft", MatNoise = 0 },
		["tall_kanto"]         = Plant with { Ramp = KantoTall, Tex = "blades", MatNoise = 0, BandGain = 2.2f, Wind = 0.035f },
		["tuft_forest"]        = Plant with { Ramp = ForestTuft, Tex = "tuft", MatNoise = 0 },
		["tuft_alpine"]        = Plant with { Ramp = Alpine, Tex = "tuft", MatNoise = 0 },
		["tuft_dune"]          = Plant with { Ramp = DuneGrass, Tex = "tuft", MatNoise = 0 },
		["tuft_dry"]           = Plant with { Ramp = DryGrass, Tex = "tuft", MatNoise = 0 },
		["tuft_johto"]         = Plant with { Ramp = JohtoTuft, Tex = "tuft", MatNoise = 0 },
		["tuft_hoenn"]         = Plant with { Ramp = HoennTuft, Tex = "tuft", MatNoise = 0 },
		["tall_hoenn"]         = Plant with { Ramp = HoennTuft, Tex = "leafy", MatNoise = 0, BandGain = 2.2f, Wind = 0.035f },
		["tuft_ash"]           = Plant with { Ramp = AshTuft, Tex = "tuft", MatNoise = 0 },
		["tall_ash"]           = Plant with { Ramp = AshTuft, Tex = "leafy", MatNoise = 0, BandGain = 2.2f, Wind = 0.03f },
		["leaves_fir"]         = Fir,
		["leaves_fir_snow"]    = Fir with { Ramp1 = SinnohSnow, Wind = 0.008f },
		["leaves_sinnoh"]      = Leaf with { Ramp = SinnohLeaf, Ramp1 = SinnohLeafFresh, TexTone = 0.5f, BandGain = 3f, Rim = 0.4f, Dither = 0.2f },
		["honey"]              = new() { Ramp = Honey,       BandGain = 3f, LightRef = 0.6f, Dither = 0.2f, Rim = 0.3f },
		["bark_fir"]           = new() { Ramp = FirBark, Tex = "bark", TexTone = 0.6f, BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f },
		["tuft_sinnoh"]        = Plant with { Ramp = SinnohTuft, Tex = "tuft", MatNoise = 0 },
		["tall_sinnoh"]        = Plant with { Ramp = SinnohTuft, Tex = "leafy", MatNoise = 0, BandGain = 2.2f, Wind = 0.035f },
		["tuft_frost"]         = Plant with { Ramp = FrostTuft, Tex = "tuft", MatNoise = 0 },
		["tall_frost"]         = Plant with { Ramp = FrostTuft, Tex = "leafy", MatNoise = 0, BandGain = 2.2f, Wind = 0.03f },
		["wax"]                = new() { Ramp = Wax,         BandGain = 2f, LightRef = 0.66f, Dither = 0.2f, Shadow = false },
		["reeds"]              = Plant with { Ramp = Reed, Ramp1 = Cattail, Tex = "reed", Wind = 0.025f },
		["lily"]               = new() { Ramp = Lily, Ramp1 = FlowerPink, BandGain = 1.5f, LightRef = 0.72f, Dither = 0.2f, Shadow = false },
		["flowers_w"]          = Plant with { Ramp1 = FlowerWhite,  Tex = "flower" },
		["flowers_y"]          = Plant with { Ramp1 = FlowerYellow, Tex = "flower" },
		["flowers_p"]          = Plant with { Ramp1 = FlowerPink,   Tex = "flower" },
		["flowers_r"]          = Plant with { Ramp1 = FlowerRed,    Tex = "flower" },
		["bush_oran"]          = Leaf with { Ramp = Bush, Ramp1 = Oran, Tex = "berry", MatNoise = 1.2f, LightRef = 0.6f },
		["bush_pecha"]         = Leaf with { Ramp = Bush, Ramp1 = Pecha, Tex = "berry", MatNoise = 1.2f, LightRef = 0.6f },
		["wood"]               = new() { Ramp = Wood,       Tex = "wood", TexTone = 0.5f, BandGain = 3.2f, LightRef = 0.62f, Dither = 0.2f },
		["paint"]              = new() { Ramp = Paint,       BandGain = 2.8f, LightRef = 0.66f, Dither = 0.2f },
		["metal"]              = new() { Ramp = Metal,       BandGain = 3.5f, LightRef = 0.6f, Dither = 0.2f, Rim = 0.4f },
		["glass"]              = new() { Shader = "glow", Ramp = Glass, Dither = 0.4f },
		["wall"]               = new() { Ramp = Plaster,    Tex = "plaster", TexTone = 0.5f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["roof_red"]           = Roof with { Ramp = RoofRed },
		["roof_blue"]          = Roof with { Ramp = RoofBlue },
		["roof_green"]         = Roof with { Ramp = RoofGreen },
		["roof_orange"]        = Roof with { Ramp = RoofOrange },
		["roof_purple"]        = Roof with { Ramp = RoofPurple },
		["tile_blue"]          = Roof with { Ramp = TileBlue, Tex = "ribs" },
		["roof_country"]       = Roof with { Ramp = RoofCountry },
		["roof_cushion"]       = new() { Ramp = Cushion,     Tex = "plaster", TexTone = 0.3f, BandGain = 2.8f, LightRef = 0.62f, Dither = 0.2f },
		["roof_maroon"]        = new() { Ramp = Maroon,      Tex = "plaster", TexTone = 0.3f, BandGain = 2.8f, LightRef = 0.62f, Dither = 0.2f },
		["vault"]              = new() { Ramp = Vault,       Tex = "ribs", TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["lacquer"]            = new() { Ramp = Lacquer,     Tex = "wood", TexTone = 0.4f, BandGain = 2.8f, LightRef = 0.6f, Dither = 0.2f },
		["wall_white"]         = new() { Ramp = WallWhite,  Tex = "plaster", TexTone = 0.4f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["glass_blue"]         = new() { Shader = "glow", Ramp = GlassBlue, Dither = 0.4f },
		["plank_wall"]         = new() { Ramp = PlankWall,   Tex = "planks", TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["plank_green"]        = new() { Ramp = PlankGreen,  Tex = "planks", TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["log"]                = new() { Ramp = Log,         Tex = "bark", TexTone = 0.5f, BandGain = 2.6f, LightRef = 0.6f, Dither = 0.2f },
		["deadwood"]           = new() { Ramp = DeadWood,    Tex = "bark", TexTone = 0.6f, BandGain = 2.4f, LightRef = 0.6f, Dither = 0.2f },
		["wood_cut"]           = new() { Ramp = CutWood,       BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f },
		["moss"]               = new() { Ramp = Moss,        BandGain = 2.6f, LightRef = 0.6f, Dither = 0.3f, Rim = 0.3f },
		["fern"]               = new() { Ramp = Fern, Ramp1 = FernDry, BandGain = 2.6f, LightRef = 0.6f, Dither = 0.25f, Wind = 0.04f, Foliage = true, Rim = 0.35f },
		["cap_red"]            = new() { Ramp = CapRed,      BandGain = 2.6f, LightRef = 0.62f, Dither = 0.2f, Rim = 0.3f },
		["cap_brown"]          = new() { Ramp = CapBrown,    BandGain = 2.6f, LightRef = 0.62f, Dither = 0.2f, Rim = 0.3f },
		["stem"]               = new() { Ramp = Stem,        BandGain = 2.2f, LightRef = 0.62f, Dither = 0.2f },
		["boards"]             = Roof with { Ramp = Boards,           Tex = "boards" },
		["boards_red"]         = Roof with { Ramp = RoofRed,          Tex = "boards" },
		["boards_blue"]        = Roof with { Ramp = RoofBlue,         Tex = "boards" },
		["boards_green"]       = Roof with { Ramp = RoofGreen,        Tex = "boards" },
		["roof_center"]        = new() { Ramp = CenterRed,         Tex = "plaster", TexTone = 0.3f, BandGain = 2.8f, LightRef = 0.62f, Dither = 0.2f },
		["roof_mart"]          = new() { Ramp = MartBlue,          Tex = "plaster", TexTone = 0.3f, BandGain = 2.8f, LightRef = 0.62f, Dither = 0.2f },
		["tile_orange"]        = Roof with { Ramp = TileOrange,       Tex = "ribs" },
		["lacquer_red"]        = new() { Ramp = LacquerRed,  Tex = "wood", TexTone = 0.3f, BandGain = 2.8f, LightRef = 0.6f, Dither = 0.2f },
		["sandstone"]          = new() { Ramp = Sandstone,   Tex = "ashlar", TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["awning_red"]         = new() { Ramp = Canvas, Ramp1 = TentBand,        Tex = "stripes", TexTone = 0.5f, MatNoise = 1, BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f },
		["awning_blue"]        = new() { Ramp = Canvas, Ramp1 = RoofBlue,        Tex = "stripes", TexTone = 0.5f, MatNoise = 1, BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f },
		["deck_glass"]         = new() { Ramp = Ice,          Tex = "plate", TexTone = 0.5f, BandGain = 2.6f, LightRef = 0.62f, Dither = 0.2f, Rim = 0.3f },
		["steel_blue"]         = new() { Ramp = SteelBlue,    BandGain = 3f, LightRef = 0.6f, Dither = 0.2f, Rim = 0.4f },
		["rope"]               = new() { Ramp = TentCloth,       BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f },
		["timber_sinnoh"]      = new() { Ramp = SinnohTimber,    Tex = "siding", TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["wall_sinnoh"]        = new() { Ramp = SinnohWall, Tex = "plaster", TexTone = 0.4f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["stone_wall"]         = new() { Ramp = StoneWall,   Tex = "ashlar", TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["wall_cream"]         = new() { Ramp = WallCream,  Tex = "plaster", TexTone = 0.4f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["brick_grey"]         = new() { Ramp = BrickGrey,    Tex = "brick",    TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["roof_yellow"]        = Roof with { Ramp = RoofYellow },
		["roof_slate"]         = Roof with { Ramp = RoofSlate },
		["roof_brown"]         = Roof with { Ramp = RoofBrown },
		["roof_snow"]          = Roof with { Ramp = SinnohSnow, Tex = "plaster", TexTone = 0.3f },
		["roof_bdsp"]          = new() { Ramp = CenterOrange,      Tex = "stripes", TexTone = 0.45f, BandGain = 2.8f, LightRef = 0.62f, Dither = 0.2f },
		["roof_flat"]          = new() { Ramp = Concrete,     Tex = "plate", TexTone = 0.4f, BandGain = 3f, LightRef = 0.62f, Dither = 0.2f },
		["trim_orange"]        = new() { Ramp = TileOrange,       BandGain = 2.8f, LightRef = 0.66f, Dither = 0.2f },
		["chateau_wood"]       = new() { Ramp = ChateauWood,   Tex = "wood", TexTone = 0.5f, BandGain = 3f, LightRef = 0.62f, Dither = 0.2f },
		["coal"]               = new() { Ramp = Coal,         Tex = "stone", TexTone = 0.3f, BandGain = 3.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f },
		["belt"]               = new() { Ramp = Belt,          BandGain = 2.6f, LightRef = 0.62f, Dither = 0.2f },
		["deck_grid"]          = new() { Ramp = Concrete,       Tex = "plate", TexTone = 0.5f, BandGain = 2.6f, LightRef = 0.62f, Dither = 0.2f },
		["solar"]              = new() { Ramp = Solar,       Tex = "plate", TexTone = 0.6f, BandGain = 2.8f, LightRef = 0.62f, Dither = 0.2f, Rim = 0.3f },
		["pillar_stone"]       = new() { Ramp = PillarStone, Tex = "stone", TexTone = 0.25f, BandGain = 3.2f, LightRef = 0.62f, Dither = 0.15f, Rim = 0.3f },
		["temple_stone"]       = new() { Ramp = TempleStone, Tex = "ashlar", TexTone = 0.5f, BandGain = 3.2f, LightRef = 0.62f, Dither = 0.15f, Rim = 0.3f },
		["course_sinnoh"]      = new() { Ramp = SinnohGround, Ramp1 = SinnohTrack,  Tex = "grass", Tex1 = "dirt", MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_marsh"]       = new() { Ramp = MarshGround,  Ramp1 = MarshMud,   Tex = "grass", Tex1 = "dirt",  MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_snow"]        = new() { Ramp = SnowGround,    Ramp1 = SnowTrack,  Tex = "sand",  Tex1 = "sand", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_cave_sinnoh"] = new() { Ramp = CoronetCave,   Ramp1 = CoronetCaveFloor, Tex = "stone", Tex1 = "dirt", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_mine"]        = new() { Ramp = Coal,         Ramp1 = Coal,      Tex = "stone", Tex1 = "wood",  MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_chateau"]     = new() { Ramp = ChateauWood,  Ramp1 = ChateauWood,  Tex = "wood", Tex1 = "wood",  MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_temple"]      = new() { Ramp = TempleIce,    Ramp1 = TempleIce,    Tex = "slabs", Tex1 = "slabs", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_pillar"]      = new() { Ramp = PillarStone,  Ramp1 = PillarStone,   Tex = "flags", Tex1 = "flags", MatNoise = 1, TexTone = 0.5f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_oreburgh"]    = new() { Ramp = OreburghEarth, Ramp1 = Cobble,  Tex = "dirt",  Tex1 = "cobble", MatNoise = 0.4f, TexTone = 0.6f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["course_eterna"]      = new() { Ramp = SinnohGround, Ramp1 = EternaBrick,  Tex = "grass", Tex1 = "slabs", MatNoise = 0.4f, TexTone = 0.6f, BandGain = 3f, LightRef = 0.84f, Dither = 0.15f, Mips = true, Pools = true },
		["course_sinnoh_beach"]= new() { Ramp = SinnohSand, Ramp1 = WetSand,      Tex = "sand", Tex1 = "dirt",  MatNoise = 1, TexTone = 0.6f, BandGain = 3f, LightRef = 0.8f, Dither = 0.15f, Mips = true, Pools = true },
		["cliff_sinnoh"]       = new() { Ramp = SinnohRock,             Tex = "strata",   TexTone = 0.6f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_coronet"]      = new() { Ramp = CoronetCliff,           Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_coronet_cave"] = new() { Ramp = CoronetCave,   Tex = "strata",   TexTone = 0.7f, BandGain = 3.4f, LightRef = 0.66f, Dither = 0.2f, Mips = true },
		["cliff_temple"]       = new() { Ramp = TempleStone, Tex = "ashlar",   TexTone = 0.6f, BandGain = 3.2f, LightRef = 0.66f, Dither = 0.15f, Mips = true },
		["cliff_pillar"]       = new() { Ramp = PillarStone, Tex = "ashlar",   TexTone = 0.6f, BandGain = 3.2f, LightRef = 0.66f, Dither = 0.15f, Mips = true },
		["stone_sinnoh"]       = new() { Ramp = SinnohRock, Ramp1 = Moss, Tex = "stone", TexTone = 0.3f, BandGain = 4.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f, MatNoise = 1.2f },
		["stone_coronet"]      = new() { Ramp = CoronetCliff, Tex = "stone", TexTone = 0.3f, BandGain = 4.5f, LightRef = 0.62f, ShadeFloor = 0.42f, Dither = 0.15f, Rim = 0.3f },
		["fall_snow"]          = new() { Shader = "fall", Ramp = SnowFlake, Fall = 0.8f,  FallHeight = 7, Sway = 0.5f, Spin = 1.5f, Weather = 3, Dither = 0.3f, Shadow = false },
		["fall_blizzard"]      = new() { Shader = "fall", Ramp = SnowFlake, Fall = 1.2f,  FallHeight = 4, Sway = 0.2f, Spin = 3f, Drift = 10, DriftSpan = 18, Dither = 0.3f, Shadow = false },
		["fall_fog"]           = new() { Shader = "fall", Ramp = Fog, Tex = "puff", Fall = -0.05f, FallHeight = 1.2f, Sway = 0.8f, Spin = 0.1f, Drift = 0.6f, DriftSpan = 20, Dither = 0.6f, Shadow = false, Opacity = 0.6f },
		["roof_leaf"]          = new() { Ramp = Canopy, Tex = "scallops", TexTone = 0.8f, BandGain = 3.2f, LightRef = 0.6f, Dither = 0.2f, Rim = 0.3f },
		["alph_stone"]         = new() { Ramp = AlphStone, Tex = "ashlar", TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["turf"]               = new() { Ramp = JohtoTuft, Tex = "grass", TexTone = 0.6f, BandGain = 3f, LightRef = 0.7f, Dither = 0.2f },
		["gold"]               = new() { Ramp = Gold,        BandGain = 3.4f, LightRef = 0.6f, Dither = 0.2f, Rim = 0.5f },
		["fall_leaves"]        = new() { Shader = "fall", Ramp = Autumn,     Tex = "leaf", Fall = 0.7f, FallHeight = 7, Sway = 0.5f, Spin = 2.5f, Dither = 0.3f, Shadow = false },
		["fall_petals"]        = new() { Shader = "fall", Ramp = Blossom,    Tex = "leaf", Fall = 0.45f,FallHeight = 7, Sway = 0.8f, Spin = 2f, Dither = 0.3f, Shadow = false },
		["whirlpool"]          = new() { Shader = "swirl", Ramp = Water, Dither = 0.4f, Shadow = false },
		["fall_ash"]           = new() { Shader = "fall", Ramp = AshFlake,   Fall = 0.45f,FallHeight = 7, Sway = 0.6f, Spin = 1.2f, Dither = 0.3f, Shadow = false },
		["fall_sand"]          = new() { Shader = "fall", Ramp = SandGrain,  Fall = 0.5f, FallHeight = 4, Sway = 0.15f, Spin = 3f, Drift = 7, DriftSpan = 16, Weather = 2, Dither = 0.3f, Shadow = false },
		["fall_steam"]         = new() { Shader = "fall", Ramp = Steam, Tex = "puff", Fall = -0.5f,FallHeight = 1.6f, Sway = 0.3f, Spin = 0.4f, Dither = 0.5f, Shadow = false },
		["shaft"]              = new() { Shader = "shaft", Ramp = Sunlight,  Dither = 0.4f, Shadow = false },
		["fall_embers"]        = new() { Shader = "fall", Ramp = Ember,      Fall = -1.1f,FallHeight = 5, Sway = 0.25f,Spin = 0f, Unlit = true, Dither = 0.5f, Shadow = false },
		["frame"]              = new() { Ramp = Paint, Ramp1 = GlassDay, Tex = "pane", TexTone = 0.7f, MatNoise = 1, BandGain = 2f, LightRef = 0.66f, Dither = 0.2f },
		["door"]               = new() { Ramp = Door,       Tex = "door", TexTone = 0.8f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["brick"]              = new() { Ramp = Brick,      Tex = "brick", TexTone = 0.7f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["footing"]            = new() { Ramp = Footing,    Tex = "stone", TexTone = 0.5f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["sign"]               = new() { Ramp = RoofBlue, BandGain = 2.6f, LightRef = 0.62f, Dither = 0.2f },
		["hedge"]              = Leaf with { Ramp = Bush, LightRef = 0.6f },
		["hut_wall"]           = new() { Ramp = HutWall, Tex = "wood",    TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["hut_roof"]           = new() { Ramp = HutRoof,  Tex = "scallops", TexTone = 0.8f, BandGain = 3.2f, LightRef = 0.6f, Dither = 0.2f },
		["tent"]               = new() { Ramp = TentCloth, Ramp1 = TentBand, BandGain = 2.8f, LightRef = 0.6f, Dither = 0.2f },
		["leaf_solid"]         = new() { Ramp = OakLeaf, BandGain = 2.6f, LightRef = 0.6f, Dither = 0.2f },
		["red"]                = new() { Ramp = RoofRed, BandGain = 2.6f, LightRef = 0.62f, Dither = 0.2f },
		["shed_wall"]          = new() { Ramp = ShedWall, Tex = "plate",   TexTone = 0.6f, BandGain = 3f, LightRef = 0.62f, Dither = 0.2f },
		["roof_metal"]         = new() { Ramp = RoofMetal,  Tex = "ribs",    TexTone = 0.8f, BandGain = 3.2f, LightRef = 0.6f, Dither = 0.2f, Rim = 0.3f },
		["hazard"]             = new() { Ramp = Hazard, Ramp1 = Palettes.Char, Tex = "stripes", TexTone = 0.5f, MatNoise = 1, BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f },
		["burnt"]              = new() { Ramp = Burnt, Tex = "brick", TexTone = 0.7f, BandGain = 3f, LightRef = 0.62f, Dither = 0.2f },
		["char"]               = new() { Ramp = Palettes.Char, Tex = "wood", TexTone = 0.6f, BandGain = 2.6f, LightRef = 0.62f, Dither = 0.2f },
		["ashlar"]             = new() { Ramp = GateStone, Tex = "ashlar", TexTone = 0.6f, BandGain = 3f, LightRef = 0.6f, Dither = 0.2f },
		["shade"]              = new() { Ramp = Shade,  BandGain = 1.2f, LightRef = 0.6f, Dither = 0.2f },
		["berry_oran"]         = new() { Ramp = Oran,  BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f, Rim = 0.3f },
		["berry_sitrus"]       = new() { Ramp = Sitrus,  BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f, Rim = 0.3f },
		["berry_rawst"]        = new() { Ramp = Rawst,  BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f, Rim = 0.3f },
		["berry_pecha"]        = new() { Ramp = Pecha,  BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f, Rim = 0.3f },
		["asphalt"]            = new() { Ramp = Asphalt, Tex = "asphalt", TexTone = 0.6f, BandGain = 2.6f, LightRef = 0.6f, Dither = 0.2f },
		["glass_lilac"]        = new() { Shader = "glow", Ramp = Lilac, Dither = 0.4f },
		["glyph"]              = new() { Shader = "glow", Ramp = Glyph, Dither = 0.4f, Shadow = false },
		["paint_yellow"]       = new() { Ramp = Sitrus, BandGain = 2.4f, LightRef = 0.62f, Dither = 0.2f, Shadow = false },
		["snow"]               = new() { Ramp = Snow, BandGain = 2.4f, LightRef = 0.72f, Dither = 0.2f, Rim = 0.3f },
		["water"]              = new() { Shader = "water", Ramp = Water, Tex = "ripple", Foam = "e7f7ff", Dither = 0.5f, Shadow = false },
	};
}
