/*
 * Declares a static catalogue of named string arrays, each holding four to seven six-character
 * hexadecimal codes with no leading '#'. Nothing here computes, parses or validates; every array
 * is built once during the type's static initialization, and all readers share those same
 * instances. Blank lines split the fields into runs by name prefix, and several arrays share
 * individual codes, sometimes at the same index and sometimes shifted to a different one. Array
 * lengths vary, so any position taken from one array is only meaningful for another array of at
 * least the same length.
 */
namespace TorsaTec.Art.Materials;

/// <summary>
/// Marking the fields static readonly fixes only which array each field refers to; the elements
/// stay writable, so an assignment such as Palettes.Stone[0] = x changes what every other reader of
/// Stone sees for the rest of the process. Passing a field to a method or returning it hands out
/// that shared array reference, not a copy, so a caller that wants to alter entries has to copy the
/// array first.
/// </summary>
public static class Palettes
{
    /// <summary>
    /// OakLeaf and OakLeafDeep both hold seven entries. Because the lengths match, an index valid
    /// in one is valid in the other; with OakBark's five entries, index 6 would throw
    /// IndexOutOfRangeException.
    /// </summary>
    public static readonly string[] OakLeaf = { "285010", "306018", "408018", "509818", "60d818", "c0f838", "d0f898" };
    public static readonly string[] OakLeafDeep = { "1f4f17", "2f5f1f", "3f7f27", "4f8f27", "5fb72f", "9fdf47", "b7ef87" };
    /// <summary>
    /// At five entries, OakBark is shorter than OakLeaf, so valid indices here are 0 to 4. A caller
    /// computing a position as, say, Length - 1 gets 4 here but 6 for OakLeaf, rather than a shared
    /// constant.
    /// </summary>
    public static readonly string[] OakBark = { "2f1f1f", "4f3727", "6f4f2f", "8f6f3f", "af8f57" };
    public static readonly string[] PineLeaf = { "0f2f2f", "17473f", "1f674f", "2f875f", "4fa76f", "87c78f" };
    /// <summary>
    /// Blossom and BlossomPale both hold six entries and share no code, so swapping one field for
    /// the other keeps every index in range but changes every value.
    /// </summary>
    public static readonly string[] Blossom = { "7f2f57", "b74f7f", "df77a7", "ef9fc7", "f7c7df", "ffe7f7" };
    public static readonly string[] BlossomPale = { "7f3f5f", "af5f87", "d787af", "e7afcf", "f7cfe7", "ffefff" };
    public static readonly string[] Autumn = { "5f1f0f", "973f17", "c7671f", "e79f2f", "f7cf4f", "fff7a7" };
    /// <summary>
    /// Ground holds seven entries while Track, declared next, holds six. The two are not
    /// interchangeable by index: Ground[6] exists, but Track[6] would be out of range.
    /// </summary>
    public static readonly string[] Ground = { "2f674f", "3f7f47", "6f9f3f", "97b737", "afcf37", "c7e747", "d7f757" };
    public static readonly string[] Track = { "5f3f2f", "87573f", "a7774f", "c79767", "dfb787", "efd7a7" };
    public static readonly string[] ForestGround = { "1f4f2f", "2f673f", "47874f", "579f3f", "6faf2f", "8fc73f", "afd757" };
    public static readonly string[] ForestPath = { "4f4f37", "6f6747", "8f8757", "afa76f", "c7bf87", "dfd7a7" };
    /// <summary>
    /// ForestLeaf and ForestLeafDeep each hold seven entries, matching the OakLeaf and OakLeafDeep
    /// pair, so an index from 0 to 6 is valid in all four of these arrays.
    /// </summary>
    public static readonly string[] ForestLeaf = { "173f1f", "1f5727", "2f6f2f", "3f8f2f", "57af2f", "77cf3f", "9fe75f" };
    public static readonly string[] ForestLeafDeep = { "173f27", "1f5737", "2f6f3f", "3f873f", "4f9f47", "6fbf57", "8fd777" };
    public static readonly string[] ForestTuft = { "1f4f2f", "2f6f37", "478f37", "67a73f", "87bf47", "a7d75f" };
    public static readonly string[] Cobble = { "47473f", "67675f", "87877f", "a7a797", "c7c7af", "dfdfc7" };
    /// <summary>
    /// Plate holds exactly the same six codes, in the same order, as ShedWall. They are still two
    /// separate array objects, so writing Plate[0] leaves ShedWall[0] unchanged, and the reverse.
    /// </summary>
    public static readonly string[] Plate = { "2f3f37", "475f4f", "5f7767", "778f7f", "97a797", "b7c7af" };
    public static readonly string[] PlateLane = { "27272f", "3f3f47", "57575f", "6f7777", "8f978f" };
    public static readonly string[] Panel = { "474727", "676737", "8f8f4f", "afaf67", "cfcf87", "e7e7af" };
    /// <summary>
    /// Volt's first three codes (indices 0 to 2) match Hazard's first three. Indices 3 and 4
    /// differ, so the two arrays agree only on the lower part of their range.
    /// </summary>
    public static readonly string[] Volt = { "4f3f07", "8f770f", "cfaf1f", "f7e74f", "ffffaf" };
    public static readonly string[] ThunderRock = { "271f1f", "3f2f27", "5f4737", "7f5f47", "9f7757", "bf976f" };
    public static readonly string[] ThunderSand = { "4f2f1f", "7f4f2f", "a76f3f", "cf974f", "e7b76f", "f7d797" };
    public static readonly string[] ThunderCliff = { "2f1f1f", "4f2f27", "6f4737", "8f6747", "af875f", "cfa777" };
    public static readonly string[] Alpine = { "1f473f", "2f5f3f", "4f7f3f", "6f9f47", "8fb757", "afcf6f" };
    /// <summary>
    /// Gravel opens with the same code as Stone, and Stone continues with a code close to but not
    /// equal to Gravel's second. Only index 0 is shared exactly between them.
    /// </summary>
    public static readonly string[] Gravel = { "3f3f47", "57575f", "77777f", "979797", "b7b7af", "d7d7c7" };
    public static readonly string[] Cliff = { "3f2f2f", "5f3f2f", "87573f", "a77757", "c79f6f", "dfc78f" };
    /// <summary>
    /// CaveRock, CaveCliff and CaveStone share codes at indices 1 to 3. CaveRock and CaveStone also
    /// share indices 0 and 4, which makes CaveRock's first five codes a prefix of CaveStone.
    /// CaveStone then adds two more, for seven entries against CaveRock's six.
    /// </summary>
    public static readonly string[] CaveRock = { "1f1f1f", "2f272f", "473f3f", "5f5757", "776f6f", "8f8787" };
    public static readonly string[] CaveSand = { "2f2f27", "3f372f", "574f3f", "776747", "978757", "afa777" };
    public static readonly string[] DarkCaveSand = { "171f1f", "1f2f2f", "2f3f3f", "3f4f4f", "57675f", "6f7f77" };
    /// <summary>
    /// CaveCliff's first three codes also appear at indices 0 to 2 of Ash, declared further down.
    /// Index 3 onward differs between the two.
    /// </summary>
    public static readonly string[] CaveCliff = { "1f171f", "2f272f", "473f3f", "5f5757", "7f7777", "9f978f" };
    public static readonly string[] CaveStone = { "1f1f1f", "2f272f", "473f3f", "5f5757", "776f6f", "978f87", "afa79f" };
    public static readonly string[] Crystal = { "3f2f8f", "5f4fc7", "8f7fef", "bfafff", "efe7ff" };
    public static readonly string[] Sand = { "6f5f47", "9f8757", "c7a76f", "dfc78f", "efdfa7", "f7efc7" };
    public static readonly string[] WetSand = { "5f4f3f", "7f6f57", "9f8767", "bfa77f", "d7c79f" };
    public static readonly string[] DuneGrass = { "4f6f37", "6f8f3f", "97af4f", "bfcf6f", "dfe78f" };
    public static readonly string[] CoastCliff = { "2f2f37", "47474f", "676767", "87877f", "a7a797", "c7c7b7" };
    public static readonly string[] Snow = { "6f7f9f", "8f9fc7", "afbfdf", "cfdfef", "e7efff", "f7ffff" };
    /// <summary>
    /// Ice ends with the same code that IceCrystal ends with, but at index 5 here and index 4
    /// there, because IceCrystal holds one entry fewer. Looking up a matching value therefore needs
    /// a search of each array rather than a shared index.
    /// </summary>
    public static readonly string[] Ice = { "4f87b7", "6fa7cf", "8fc7e7", "afdfef", "cfefff", "efffff" };
    public static readonly string[] IceCliff = { "2f4f7f", "476f9f", "678fbf", "87afd7", "afcfe7", "d7efff" };
    public static readonly string[] IceCrystal = { "2f6faf", "4f9fd7", "7fcfef", "b7efff", "efffff" };
    /// <summary>
    /// Ash matches CaveCliff at indices 0 to 2. The two arrays diverge from index 3, though both
    /// hold six entries.
    /// </summary>
    public static readonly string[] Ash = { "1f171f", "2f272f", "473f3f", "5f4f57", "7f6f6f", "9f8f87" };
    public static readonly string[] Basalt = { "17171f", "27272f", "37373f", "4f4f57", "67676f", "87878f" };
    public static readonly string[] BasaltCliff = { "1f171f", "372727", "4f3737", "6f4f47", "8f6f5f", "af8f77" };
    public static readonly string[] DryGrass = { "4f3f2f", "6f5f3f", "8f7f4f", "af9f67", "cfbf87" };
    /// <summary>
    /// Wax is one of the four-entry arrays, together with Glass, Shade, Steam, Sunlight, SnowFlake
    /// and Fog. Index 3 is the highest valid position for each of these, so a fixed index of 4 or
    /// more from any other palette throws here. Wax's last three codes reappear at indices 1 to 3
    /// of Stem, in the final run.
    /// </summary>
    public static readonly string[] Wax = { "8f877f", "b7af9f", "d7cfbf", "efe7d7" };
    public static readonly string[] Ember = { "3f0f0f", "7f170f", "bf2f0f", "ef670f", "ffaf2f", "ffef8f" };
    public static readonly string[] Lava = { "5f0f07", "8f1f07", "c7370f", "ef6f17", "ffa72f", "ffdf77" };
    public static readonly string[] Ruin = { "2f2f3f", "474757", "5f5f6f", "7f7f8f", "9f9faf", "bfbfc7" };
    public static readonly string[] RuinFloor = { "27273f", "3f3f57", "57576f", "6f6f87", "8f8f9f" };
    public static readonly string[] Candle = { "7f2f0f", "bf5f0f", "ef9f2f", "ffdf6f", "ffffcf" };
    /// <summary>
    /// Stone holds seven entries, one more than StoneWall and Gravel, which each hold six, so
    /// Stone[6] has no counterpart in either of those arrays.
    /// </summary>
    public static readonly string[] Stone = { "3f3f47", "575761", "6f6f77", "8f8f8f", "a7a79f", "c7c7b7", "dfdfcf" };
    public static readonly string[] Moss = { "1f472f", "2f673f", "4f8737", "77a73f", "9fc74f" };
    public static readonly string[] Tuft = { "2f6f3f", "478f37", "77af37", "97c73f", "b7df47", "d7f757" };
    public static readonly string[] KantoTall = { "17472f", "1f5f2f", "2f7737", "3f8f3f", "57a747", "7fc757" };
    public static readonly string[] FlowerWhite = { "9f9fb7", "cfcfdf", "efefef", "ffffff", "fff7b7" };
    public static readonly string[] FlowerYellow = { "af6f1f", "d79f27", "efcf37", "fff75f", "ffffaf" };
    public static readonly string[] FlowerPink = { "8f2f5f", "c74f7f", "ef7fa7", "ffafcf", "ffd7e7" };
    public static readonly string[] FlowerRed = { "7f170f", "b72f1f", "e7473f", "ff7f6f", "ffbfaf" };
    public static readonly string[] Bush = { "1f3f27", "2f5f2f", "3f7f2f", "5f9f37", "87bf47", "afd767" };
    public static readonly string[] Oran = { "1f2f6f", "2f4fa7", "4f77d7", "7fa7ef", "c7dfff" };
    public static readonly string[] Pecha = { "7f2f4f", "b74f77", "e77fa7", "f7afcf", "ffdfef" };
    public static readonly string[] Sitrus = { "5f4f07", "9f7f0f", "d7af1f", "efd747", "f7ef8f" };
    public static readonly string[] Rawst = { "0f4f37", "1f7f57", "3faf77", "77d79f", "b7efcf" };
    public static readonly string[] Wood = { "3f2f2f", "5f4737", "7f5f47", "9f7f5f", "bf9f77", "d7bf97" };
    public static readonly string[] Paint = { "6f7797", "979fb7", "bfc7d7", "dfe7ef", "f7f7f7" };
    public static readonly string[] Metal = { "2f2f3f", "4f4f5f", "6f6f7f", "9797a7", "bfbfc7" };
    /// <summary>
    /// Glass's first code equals Autumn's code at index 2, and its second equals neither array's
    /// neighbours exactly. A shared value does not imply a shared position across palettes.
    /// </summary>
    public static readonly string[] Glass = { "c7671f", "ef9f2f", "ffcf5f", "fff7b7" };
    public static readonly string[] Plaster = { "6f675f", "8f877f", "afa797", "cfc7b7", "e7dfcf", "f7efe7" };
    public static readonly string[] RoofRed = { "4f171f", "7f1f27", "af2f2f", "d7473f", "ef6f4f", "f79f77" };
    public static readonly string[] RoofBlue = { "17275f", "1f3f8f", "2f5fb7", "4f7fd7", "77a7ef", "a7cfff" };
    public static readonly string[] RoofGreen = { "173f27", "1f5f2f", "2f7f37", "4f9f47", "77bf57", "a7df7f" };
    public static readonly string[] RoofOrange = { "4f270f", "7f3f17", "af5f27", "cf7f37", "e7a757", "f7cf87" };
    public static readonly string[] RoofPurple = { "2f173f", "4f276f", "6f3f97", "8f57b7", "af7fcf", "cfa7e7" };
    /// <summary>
    /// GlassDay holds five entries and GlassBlue, declared later, holds six. Glass, GlassDay and
    /// GlassBlue therefore cover index ranges 0 to 3, 0 to 4 and 0 to 5.
    /// </summary>
    public static readonly string[] GlassDay = { "3f5f8f", "5f87b7", "87afd7", "b7d7ef", "e7f7ff" };
    public static readonly string[] Door = { "2f1f17", "4f2f1f", "6f4727", "8f5f37", "af7f4f" };
    public static readonly string[] Brick = { "3f1f1f", "6f2f27", "974737", "bf6f4f", "d7976f" };
    public static readonly string[] Footing = { "47474f", "5f5f67", "7f7f7f", "9f9f97", "bfbfaf" };
    public static readonly string[] HutWall = { "5f3f17", "8f6727", "bf8f2f", "dfb747", "efd767", "f7ef9f" };
    public static readonly string[] HutRoof = { "6f2f0f", "a7471f", "cf672f", "ef8f3f", "f7b75f", "ffd787" };
    public static readonly string[] TentCloth = { "7f5f2f", "af873f", "d7af57", "efcf77", "f7e7a7" };
    public static readonly string[] TentBand = { "6f170f", "a7271f", "d7473f", "ef7757", "f7a787" };
    /// <summary>
    /// ShedWall duplicates Plate element for element. Editing one array's source line leaves the
    /// other as it was, so keeping the two equal takes an edit to both declarations.
    /// </summary>
    public static readonly string[] ShedWall = { "2f3f37", "475f4f", "5f7767", "778f7f", "97a797", "b7c7af" };
    public static readonly string[] RoofMetal = { "27272f", "3f3f4f", "57576f", "77778f", "9797a7", "b7b7c7" };
    /// <summary>
    /// Hazard repeats Volt's codes at indices 0 to 2 and supplies its own at indices 3 and 4.
    /// </summary>
    public static readonly string[] Hazard = { "4f3f07", "8f770f", "cfaf1f", "efd737", "f7ef7f" };
    public static readonly string[] Burnt = { "1f1717", "2f1f1f", "4f2f27", "6f4737", "8f5f47", "a7775f" };
    /// <summary>
    /// Char's index 1 holds the same code as index 0 of Burnt and of GiantBark. Inside this class,
    /// an unqualified Char names this field rather than System.Char, so code added here that needs
    /// the type would write char or System.Char.
    /// </summary>
    public static readonly string[] Char = { "0f0f0f", "1f1717", "2f2727", "3f372f", "574f3f" };
    public static readonly string[] GateStone = { "5f5f67", "7f7f87", "9f9fa7", "bfbfbf", "d7d7cf", "efefe7" };
    public static readonly string[] Shade = { "0f0f17", "17171f", "1f1f2f", "27273f" };
    public static readonly string[] Asphalt = { "1f1f27", "2f2f37", "3f3f47", "57575f", "6f6f77", "8f8f97" };
    public static readonly string[] Lilac = { "3f2f5f", "6f5f9f", "9f8fcf", "c7b7ef", "e7dfff" };
    public static readonly string[] Glyph = { "8f6f0f", "cfaf2f", "efdf5f", "f7ef8f", "ffffcf" };
    public static readonly string[] Reed = { "1f4f37", "2f6f3f", "3f8f3f", "5faf47", "87c757", "afdf77" };
    public static readonly string[] Cattail = { "3f271f", "5f3f27", "7f572f", "9f773f", "bf9757" };
    public static readonly string[] Lily = { "1f5f2f", "2f7f37", "4f9f3f", "77bf4f", "9fd767" };
    /// <summary>
    /// Water holds seven entries, the same count as SpringWater in a later run.
    /// </summary>
    public static readonly string[] Water = { "17377f", "1f4f9f", "2767b7", "2f87cf", "4fa7df", "7fcfe7", "afe7f7" };

    /// <summary>
    /// In this run, each base array and its Fresh counterpart have the same length: both Conifer
    /// pairs and the JohtoLeaf pair each hold seven entries. An index chosen for one member of a
    /// pair is always in range for the other.
    /// </summary>
    public static readonly string[] JohtoConifer = { "2f3727", "3f4737", "4f6737", "57772f", "678727", "779f27", "87b72f" };
    public static readonly string[] IlexConifer = { "171f3f", "1f2747", "2f3f57", "374f57", "47674f", "5f7f4f", "6f974f" };
    public static readonly string[] JohtoConiferFresh = { "373727", "474737", "576737", "5f772f", "6f8727", "7f9f27", "8faf2f" };
    public static readonly string[] IlexConiferFresh = { "172737", "1f2f47", "2f474f", "3f574f", "4f6f47", "678747", "779f4f" };
    public static readonly string[] JohtoLeaf = { "272f1f", "373f27", "4f6727", "57771f", "67871f", "8faf27", "a7c737" };
    public static readonly string[] JohtoLeafFresh = { "2f2f1f", "47472f", "5f6f27", "6f7f1f", "7f8f1f", "9faf27", "b7c737" };
    public static readonly string[] JohtoGround = { "1f4f4f", "2f6757", "3f7f5f", "4f9767", "5faf6f", "6fc77f", "87df9f" };
    public static readonly string[] JohtoTrack = { "5f4f2f", "7f6f3f", "9f8f57", "bfa76f", "d7c787", "efdf9f" };
    public static readonly string[] JohtoTuft = { "1f5f3f", "2f7747", "3f8f4f", "4fa75f", "5fbf6f", "77d78f" };
    public static readonly string[] JohtoStone = { "4f4f57", "6f6f77", "8f8f97", "a7a7b7", "bfbfc7", "d7d7df" };
    /// <summary>
    /// Timber holds six entries and TimberWorn five, with no code in common. The highest index
    /// valid in both is 4.
    /// </summary>
    public static readonly string[] Timber = { "2f1f17", "4f3727", "5f3f2f", "775737", "876747", "9f7f57" };
    public static readonly string[] TimberWorn = { "271717", "3f2f27", "574737", "6f5f47", "877757" };
    public static readonly string[] CharWood = { "171717", "272727", "3f372f", "574737", "6f5f4f", "877767" };
    public static readonly string[] TileBlue = { "0f2f8f", "173f97", "2747a7", "2f57b7", "3f6fbf", "4f7fc7", "77a7df" };
    public static readonly string[] Lacquer = { "2f0f07", "4f170f", "6f2717", "8f3f27", "a7674f" };
    public static readonly string[] RoofCountry = { "4f2f1f", "6f2717", "7f2f1f", "af4727", "c74f2f", "df774f" };
    public static readonly string[] Cushion = { "a73f07", "d74f0f", "f77737", "ff8f3f", "ffa747", "ffc77f" };
    public static readonly string[] Maroon = { "3f0f17", "5f1f27", "7f2f37", "9f3f47", "b75767", "cf7f87" };
    public static readonly string[] Vault = { "4f3727", "6f4f37", "7f5f3f", "8f674f", "b78f6f", "cfaf8f" };
    public static readonly string[] WallWhite = { "6f777f", "8f979f", "afb7b7", "cfd7cf", "e7efe7", "f7f7ef" };
    public static readonly string[] GlassBlue = { "1f4f8f", "2f6faf", "3f8fcf", "5fafe7", "8fcff7", "bfe7ff" };
    public static readonly string[] Gold = { "674f27", "7f5f2f", "8f6f2f", "9f7737", "af7f3f", "c7974f", "e7c77f" };
    public static readonly string[] Flagstone = { "4f3f2f", "6f5f47", "8f775f", "a78f6f", "bfa787", "d7c79f" };
    public static readonly string[] AlphStone = { "4f473f", "675f57", "7f6f67", "a7976f", "b7a77f", "cfc7a7" };
    /// <summary>
    /// HoennLeaf, HoennLeafFresh, HoennConifer and HoennConiferFresh each hold seven entries, so
    /// any index from 0 to 6 is valid across the whole group.
    /// </summary>
    public static readonly string[] HoennLeaf = { "0f2f1f", "074f27", "07672f", "0f7f3f", "27974f", "47af57", "7fcf6f" };
    public static readonly string[] HoennLeafFresh = { "17371f", "1f571f", "276f1f", "2f8727", "3f9f2f", "5fb73f", "97d767" };
    public static readonly string[] HoennConifer = { "0f2f27", "074f37", "075f37", "0f6f37", "1f7f3f", "27874f", "4fa767" };
    public static readonly string[] HoennConiferFresh = { "172f1f", "1f4f2f", "1f5f2f", "276f2f", "2f7f37", "3f9747", "67b75f" };
    public static readonly string[] Canopy = { "172f17", "17571f", "1f6f17", "2f871f", "37a727", "57bf37", "8fd75f" };
    /// <summary>
    /// Frond holds seven entries but FrondDry only six. Unlike the Fresh pairs, Frond[6] has no
    /// FrondDry counterpart, and FrondDry[6] throws.
    /// </summary>
    public static readonly string[] Frond = { "1f3f17", "2f5f1f", "3f7f1f", "579f27", "77bf37", "9fd757", "c7ef87" };
    public static readonly string[] FrondDry = { "4f3f1f", "6f5727", "8f7737", "af974f", "cfb76f", "e7d797" };
    public static readonly string[] PalmBark = { "3f2f1f", "5f4f37", "7f6f4f", "9f8f67", "bfaf87", "d7cfa7" };
    public static readonly string[] Coconut = { "2f1f17", "4f3727", "6f4f2f", "8f6f3f", "a78f57" };
    public static readonly string[] GiantBark = { "1f1717", "2f1f17", "3f2f1f", "4f3727", "674727", "876747" };
    public static readonly string[] HoennGround = { "0f3f37", "0f5f2f", "0f6f2f", "177f37", "179747", "1faf57", "47c767" };
    public static readonly string[] HoennTrack = { "6f5f37", "977f4f", "b7975f", "cfa75f", "d7b76f", "e7cf8f" };
    public static readonly string[] HoennTuft = { "075727", "076f2f", "0f7f37", "1f8f3f", "2f9f47", "57bf5f" };
    public static readonly string[] AshGround = { "3f4737", "4f573f", "5f6747", "5f7f57", "6f875f", "8f9f7f", "afb79f" };
    public static readonly string[] AshTuft = { "373f2f", "4f573f", "575f47", "5f674f", "677f57", "879777" };
    public static readonly string[] AshLeaf = { "2f372f", "3f4737", "4f5f47", "5f6f4f", "6f7f5f", "8f9f7f", "afb79f" };
    public static readonly string[] PlankWall = { "4f3f27", "6f5f3f", "8f7747", "af975f", "c7af7f", "dfc797" };
    public static readonly string[] PlankGreen = { "17372f", "27573f", "2f7757", "4f8f67", "6f9f7f", "97bf9f" };
    public static readonly string[] Boards = { "4f2f17", "774f1f", "976f2f", "a77f3f", "b79757", "cfaf7f" };
    public static readonly string[] Log = { "2f1f0f", "4f3717", "6f4f1f", "875f2f", "a77f3f", "c79f5f" };
    public static readonly string[] CenterRed = { "5f1f17", "97472f", "c74f2f", "ef5737", "ef7f5f", "f7af97" };
    public static readonly string[] MartBlue = { "0f3f8f", "0f5faf", "0f77cf", "178fdf", "379fdf", "8fcfef" };
    public static readonly string[] TileOrange = { "6f2f0f", "8f3f17", "d74f1f", "ef7f17", "f7a74f", "ffcf8f" };
    public static readonly string[] LacquerRed = { "4f170f", "77371f", "a7271f", "c72f17", "d74f2f", "e7775f" };
    public static readonly string[] Sandstone = { "5f3f2f", "875f3f", "af7f57", "c79f6f", "dfbf8f", "efdfaf" };
    public static readonly string[] Canvas = { "8f877f", "b7afa7", "d7d7cf", "efefe7", "ffffff" };
    public static readonly string[] SteelBlue = { "0f1f37", "173767", "27579f", "2f6faf", "4f8fcf", "8fbfe7" };

    /// <summary>
    /// This run has no single shared length: DesertGround and CraterLava hold seven entries, while
    /// TerraceRock and most of the arrays that follow hold six.
    /// </summary>
    public static readonly string[] TerraceRock = { "5f372f", "8f4f3f", "b76f4f", "d7875f", "e7976f", "efaf87" };
    public static readonly string[] DesertGround = { "7f673f", "a78f47", "cfa73f", "e7bf47", "f7d757", "ffe767", "fff79f" };
    public static readonly string[] DesertDune = { "6f572f", "977737", "bf973f", "dfaf47", "efc757", "f7d777" };
    public static readonly string[] DesertRock = { "4f271f", "67372f", "9f5f47", "cf8f67", "dfaf77", "efcf8f" };
    public static readonly string[] VolcanicRock = { "4f271f", "6f3727", "87472f", "974f37", "a7674f", "bf8767" };
    public static readonly string[] VolcanicEarth = { "3f2f27", "573f2f", "6f4f37", "87573f", "9f6f4f", "b78767" };
    public static readonly string[] CrackedEarth = { "4f3727", "674f2f", "8f673f", "a77f4f", "b7875f", "cf9f6f" };
    public static readonly string[] CraterLava = { "6f1f07", "9f2f0f", "b73f0f", "cf4f0f", "df7717", "f7a72f", "ffd767" };
    public static readonly string[] WhiteStone = { "77776f", "9f977f", "c7b7a7", "dfc7b7", "efd7c7", "f7e7d7" };
    public static readonly string[] PastelCobble = { "6f6f8f", "8f97af", "9fb7cf", "bfb7d7", "d7cfe7", "dfdfef" };
    public static readonly string[] BeachSand = { "7f6f47", "af975f", "d7b76f", "efcf7f", "f7df97", "ffefbf" };
    public static readonly string[] HoennCave = { "170f07", "2f170f", "572f1f", "6f3f27", "77472f", "875737", "8f6f4f" };
    public static readonly string[] HoennCaveSand = { "3f2717", "5f3f27", "77472f", "875737", "9f6f47", "b7875f" };
    public static readonly string[] SeaCave = { "2f2f1f", "474737", "574f37", "67573f", "6f6747", "7f7757" };
    public static readonly string[] SpringWater = { "2f5f5f", "3f8f8f", "4fafaf", "57c7c7", "67d7d7", "8fe7e7", "bff7f7" };
    public static readonly string[] AshFlake = { "5f5f57", "7f7f77", "9f9f97", "bfbfb7", "dfdfd7" };
    public static readonly string[] SandGrain = { "9f7f3f", "c79f4f", "e7bf5f", "f7d77f", "ffe79f" };
    public static readonly string[] Steam = { "afb7b7", "cfd7d7", "e7efef", "f7ffff" };
    /// <summary>
    /// Concrete and ConcreteWorn share three codes, but at indices 2 to 4 here and indices 3 to 5
    /// in ConcreteWorn. For example, the code at Concrete[2] is found at ConcreteWorn[3], so the
    /// two cannot be swapped index for index without the values moving by one.
    /// </summary>
    public static readonly string[] Concrete = { "4f4f57", "6f6f77", "8f8f8f", "a7a7a7", "bfbfb7", "d7d7cf", "e7e7df" };
    public static readonly string[] ConcreteWorn = { "47474f", "5f5f67", "77777f", "8f8f8f", "a7a7a7", "bfbfb7" };
    public static readonly string[] PanelGrey = { "2f373f", "47525f", "5f6f77", "778797", "97a7af", "b7c7c7" };
    public static readonly string[] TrickSand = { "6f4f27", "976f37", "bf974f", "d7b767", "e7c777", "f7df97" };
    /// <summary>
    /// Sunlight closes this run with four entries, so a fixed index of 4 to 6 that is valid in
    /// neighbouring arrays of this run is out of range here.
    /// </summary>
    public static readonly string[] Sunlight = { "dfe78f", "efef9f", "f7f7b7", "ffffd7" };

    /// <summary>
    /// SinnohConifer and SinnohConiferFresh each hold seven entries, and SinnohLeaf and
    /// SinnohLeafFresh each hold six, keeping every base and Fresh pair the same length, as in the
    /// earlier runs.
    /// </summary>
    public static readonly string[] SinnohConifer = { "173717", "274f1f", "2f5f1f", "3f672f", "477f27", "5f9f37", "77bf47" };
    public static readonly string[] SinnohConiferFresh = { "1f3f1f", "2f572f", "376f2f", "477f2f", "579737", "6faf3f", "8fcf57" };
    public static readonly string[] SinnohSnow = { "777f7f", "9f9faf", "a7afb7", "bfc7cf", "d7dfe7", "efeff7" };
    public static readonly string[] SinnohLeaf = { "374f0f", "475f0f", "5f7717", "778f27", "87a727", "a7c73f" };
    public static readonly string[] SinnohLeafFresh = { "2f4f17", "3f671f", "57771f", "6f8f27", "87a72f", "afcf4f" };
    public static readonly string[] Honey = { "3f2f07", "57470f", "6f570f", "876f1f", "a78f2f", "cfaf47", "e7cf6f" };
    public static readonly string[] FirBark = { "3f271f", "5f3f2f", "7f5737", "9f6f47", "b78f57", "cfa76f" };
    public static readonly string[] SinnohTuft = { "2f6717", "3f7f17", "4f8f1f", "5fa727", "6fbf37", "8fd757" };
    public static readonly string[] FrostTuft = { "5f6f6f", "7f8f8f", "9fa7af", "bfc7cf", "dfe7ef", "f7ffff" };
    public static readonly string[] SinnohTimber = { "2f1f17", "47372f", "5f4737", "77573f", "8f6f4f", "a7875f" };
    public static readonly string[] SinnohWall = { "4f5767", "67778f", "8797a7", "a7b7c7", "c7cfdf", "dfe7ef" };
    public static readonly string[] StoneWall = { "3f3f47", "5f5f67", "7f7f87", "9f9fa7", "bfbfc7", "d7d7df" };
    public static readonly string[] WallCream = { "7f775f", "a79f7f", "c7bf9f", "dfd7b7", "efe7cf", "f7f7e7" };
    public static readonly string[] CenterOrange = { "7f2f0f", "b7470f", "e7671f", "f7873f", "ffa75f", "ffcf9f" };
    public static readonly string[] BrickGrey = { "2f373f", "47474f", "5f5f67", "77777f", "8f8f97", "a7a7af" };
    public static readonly string[] RoofYellow = { "5f4707", "8f6f0f", "bf971f", "dfb72f", "efcf4f", "f7e78f" };
    public static readonly string[] RoofSlate = { "272f37", "3f474f", "575f67", "6f777f", "8f979f", "afb7bf" };
    public static readonly string[] RoofBrown = { "3f2717", "5f3f1f", "7f572f", "9f6f3f", "b7874f", "cfa76f" };
    public static readonly string[] ChateauWood = { "2f1f17", "3f2f27", "4f3f2f", "5f4737", "6f5f47", "877757" };
    public static readonly string[] Coal = { "1f1f1f", "2f2f2f", "3f3737", "4f4747", "675f57" };
    /// <summary>
    /// Belt and Solar share only their first code. Belt holds five entries and Solar six, so
    /// Solar[5] has no Belt counterpart.
    /// </summary>
    public static readonly string[] Belt = { "0f1737", "172f5f", "1f477f", "2f5f9f", "477fbf" };
    public static readonly string[] Solar = { "0f1737", "17275f", "1f3f7f", "2f579f", "4f77bf", "8fafdf" };
    public static readonly string[] PillarStone = { "6f5f47", "8f7f67", "a7977f", "bfaf8f", "d7cfaf", "efe7cf" };
    public static readonly string[] TempleStone = { "070f17", "17273f", "1f374f", "2f4f67", "3f5f77", "57778f" };
    public static readonly string[] SinnohGround = { "2f5f3f", "3f6f37", "577f3f", "6f9f4f", "87b767", "97bf6f", "afcf7f" };
    public static readonly string[] SinnohTrack = { "6f573f", "8f6f47", "a7874f", "b7975f", "bf9f67", "d7b77f" };
    public static readonly string[] MarshGround = { "4f5f37", "5f6f3f", "67873f", "778f4f", "879f5f", "97b76f" };
    public static readonly string[] MarshMud = { "4f3f2f", "5f4f37", "6f5f3f", "7f6747", "8f7757", "9f875f" };
    public static readonly string[] SnowGround = { "8f97af", "a7afc7", "bfc7d7", "d7dfe7", "e7eff7", "eff7ff" };
    public static readonly string[] SnowTrack = { "7f8fa7", "97a7bf", "afbfcf", "c7d7e7", "d7e7ef", "e7f7ff" };
    public static readonly string[] SinnohRock = { "47474f", "5f5f67", "7f7f7f", "9f9797", "b7afaf", "cfc7c7" };
    public static readonly string[] CoronetCliff = { "47271f", "673f37", "7f574f", "a77f67", "bf977f", "d7b79f" };
    public static readonly string[] CoronetCave = { "2f1f17", "3f2f1f", "4f3727", "573f2f", "5f473f", "6f5f57" };
    public static readonly string[] CoronetCaveFloor = { "3f2f1f", "4f3f2f", "5f4737", "6f5747", "7f6757", "977f67" };
    public static readonly string[] OreburghEarth = { "3f2f27", "4f3f2f", "5f4f37", "6f5747", "775f47", "8f775f" };
    public static readonly string[] EternaBrick = { "776757", "9f8f6f", "afaf7f", "bfbf87", "c7c797", "d7cfa7" };
    public static readonly string[] TempleIce = { "5f7f87", "87a7af", "a7c7d7", "b7d7e7", "c7dfe7", "e7f7ff" };
    public static readonly string[] SinnohSand = { "6f5f47", "978f7f", "c7a77f", "d7b78f", "e7c78f", "efcf97" };
    /// <summary>
    /// SnowFlake and Fog each hold four entries, the smallest size used anywhere in the table.
    /// </summary>
    public static readonly string[] SnowFlake = { "afb7cf", "cfd7e7", "e7efff", "ffffff" };
    public static readonly string[] Fog = { "9fa7af", "b7bfc7", "cfd7df", "e7eff7" };

    /// <summary>
    /// Arrays in this last run hold five or six entries: DeadWood and Fern have six, and CutWood,
    /// FernDry, CapRed, CapBrown and Stem have five.
    /// </summary>
    public static readonly string[] DeadWood = { "2f2721", "47392f", "5f4f3f", "7f6a52", "9f8a6a", "bfaa87" };
    public static readonly string[] CutWood = { "5f3f1f", "8f6737", "b78f57", "d7b77f", "efd7a7" };
    /// <summary>
    /// Fern holds six entries and FernDry five, the same one-entry gap as between Frond and
    /// FrondDry, so index 5 is valid only in Fern.
    /// </summary>
    public static readonly string[] Fern = { "17371f", "1f4f27", "2f6f2f", "479737", "67b747", "8fd75f" };
    public static readonly string[] FernDry = { "4f2f17", "6f471f", "8f672f", "af8747", "cfa767" };
    public static readonly string[] CapRed = { "4f0f17", "7f1727", "b7272f", "df473f", "f77757" };
    public static readonly string[] CapBrown = { "3f2717", "5f3f1f", "875f2f", "a77f47", "c7a06a" };
    /// <summary>
    /// Stem's codes at indices 1 to 3 equal Wax's codes at the same indices. Index 0 differs, and
    /// Stem adds a fifth entry at index 4 that Wax lacks.
    /// </summary>
    public static readonly string[] Stem = { "8f8777", "b7af9f", "d7cfbf", "efe7d7", "fffff0" };
}
