using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;
using Godot;
using FileAccess = Godot.FileAccess;
using Skin = TorsaTec.Design.Skins.Skin;

namespace TorsaTec.Game;

/// <summary>
/// Loads the gameplay data from res://content and exposes it as a sim ContentPack.
/// </summary>
public static class GameContent
{
	public const string Dir = "res://content/pokemon";

	private static readonly string[] PackFiles =
	[
		"species.json", "types.json", "moves.json", "tuning.json",
		"items.json", "reactions.json", "signatures.json", "terrains.json", "corner-skills.json",
		"skills.json", "aptitudes.json",
		"release.json"
	];

	// One built pack per course set, rebuilt when any of its files changes.
	private static readonly Dictionary<bool, (string, ContentPack)> Packs = [];

	public static ContentPack LoadPack(bool regionCourses = false)
	{
		// Only top-level course files are read unless regional courses are asked for; those are
		// then named region/file so they read from their subfolder.
		var courseFiles = Godot.DirAccess.GetFilesAt($"{Dir}/courses").Where(f => f.EndsWith(".json")).ToList();
		if (regionCourses)
		{
			foreach (string region in Godot.DirAccess.GetDirectoriesAt($"{Dir}/courses"))
				courseFiles.AddRange(Godot.DirAccess.GetFilesAt($"{Dir}/courses/{region}").Where(f => f.EndsWith(".json")).Select(f => $"{region}/{f}"));
		}
		// Ordinal sorting keeps the stamp and the course order the same from run to run, whatever
		// order the directory listing returns.
		courseFiles.Sort(StringComparer.Ordinal);

		// The stamp lists every course and pack file with its modified time, or -1 when missing,
		// so adding, removing or editing any of them rebuilds the pack.
		string stamp = string.Join(",", courseFiles.Select(f => $"courses/{f}")
			.Concat(PackFiles).Select(f => $"{f}@{(Godot.FileAccess.FileExists($"{Dir}/{f}") ? (object)Godot.FileAccess.GetModifiedTime($"{Dir}/{f}") : -1)}"));
		if (Packs.TryGetValue(regionCourses, out var cached) && cached.Item1 == stamp) return cached.Item2;
		var pack = ContentPack.FromJson(ReadText($"{Dir}/species.json"), ReadText($"{Dir}/types.json"),
			courseFiles.Select(f => ReadText($"{Dir}/courses/{f}")),
			ReadOptional("moves.json"), ReadOptional("tuning.json"), ReadOptional("items.json"), ReadOptional("reactions.json"), ReadOptional("signatures.json"), ReadOptional("terrains.json"), ReadOptional("corner-skills.json"), ReadOptional("skills.json"), ReadOptional("aptitudes.json"));
		// Release info is applied after the pack is built and only when release.json exists.
		if (ReadOptional("release.json") is string release) pack = pack.WithRelease(ReleaseInfo.FromJson(release));
		Packs[regionCourses] = (stamp, pack);
		return pack;
	}

	/// <summary>The folder under res://content/pokemon/sprites that shows this racer.</summary>
	public static string SpriteFor(RacerInfo info)
	{
		string shiny = info.Species.Sprite + "/0000/0001";
		return info.Entry.Shiny && FileAccess.FileExists($"{Dir}/sprites/{shiny}/AnimData.xml") ? shiny : info.Species.Sprite;
	}

	/// <summary>Flight poses in preference order — a species without a pose of its own falls back to Hover.</summary>
	public static string[] FlightAnimations(string sprite)
	{
		// flight.json is read once per run; later edits to it are not picked up.
		if (_flightPoses is null)
		{
			_flightPoses = [];
			if (FileAccess.FileExists($"{Dir}/flight.json"))
				foreach (var entry in System.Text.Json.JsonDocument.Parse(ReadText($"{Dir}/flight.json")).RootElement.GetProperty("poses").EnumerateObject())
					_flightPoses[entry.Name] = entry.Value.GetString()!;
		}
		// A species' own pose goes first, then Hover, then Walk as a last resort.
		return _flightPoses.TryGetValue(sprite, out string? pose) ? [pose, "Hover", "Walk"] : ["Hover", "Walk"];
	}
	private static Dictionary<string, string>? _flightPoses;

	private static readonly Dictionary<string, Texture2D?> Textures = [];

	/// <summary>Loads a packaged image from content/, or null where there is none; each path is looked up once.</summary>
	public static Texture2D? Texture(string path) =>
		Textures.TryGetValue(path, out var texture) ? texture
			: Textures[path] = Godot.ResourceLoader.Exists($"res://content/{path}") ? Godot.GD.Load<Texture2D>($"res://content/{path}") : null;

	public static string ReadText(string path)
	{
		using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read) ?? throw new FileNotFoundException(path);
		return file.GetAsText();
	}

	internal static string? ReadOptional(string name) => FileAccess.FileExists($"{Dir}/{name}") ? ReadText($"{Dir}/{name}") : null;
}

/// <summary>
/// The animations of one sprite folder — a sheet each, a grid of equal frames with one row per facing —
/// and the per-frame timings from its AnimData.xml.
/// </summary>
public sealed class SpriteSet
{
	public const int RowDown = 0, RowDownRight = 1, RowRight = 2, RowUpRight = 3, RowUp = 4;

	/// <summary>Animations only a race asks for — attacks and taunts — built the first time they are used.</summary>
	private static readonly HashSet<string> OnUse = ["Punch", "Strike", "Attack", "Shoot", "RearUp", "Appeal"];

	private readonly Dictionary<string, SpriteAnim> _anims = [];

	/// <summary>Loading scans dozens of animations, so do it once a sprite. <paramref name="sprite"/> is a folder
	/// under res://content/pokemon/sprites — usually info.Species.Sprite, but a shiny variant points at its own folder.</summary>
	public static SpriteSet Get(string sprite) => Get(sprite, null);

	public static SpriteSet Get(string sprite, Skin skin)
	{
		// A skin is painted over the base form's sprite.
		if (skin is not null) sprite = SkinArt.BaseSprite(sprite);
		// The skin key carries SkinArt.Version, so a new painting version builds new sets rather
		// than reusing older ones.
		string key = skin is null ? sprite : $"{sprite}@{skin.Key}#{SkinArt.Version}";
		if (Cache.TryGetValue(key, out var set)) return set;
		set = new();
		set.Load(sprite, skin);
		return Cache[key] = set;
	}

	/// <summary>The body a racer is riding a course as — its own sprite folder unless its shiny variant has one.</summary>
	public static SpriteSet For(RacerInfo info) => Get(GameContent.SpriteFor(info), SkinArt.Worn(info));

	private static readonly Dictionary<string, SpriteSet> Cache = [];

	/// <summary>The named animation, built now if only a race asks for it; null if the sheet has none.</summary>
	public SpriteAnim? this[string name]
	{
		get
		{
			if (_anims.TryGetValue(name, out var anim)) return anim;
			// Removing the builder makes it run once; after that the built animation is found in
			// _anims.
			if (!_onUse.Remove(name, out var make)) return null;
			return _anims[name] = make();
		}
	}
	private readonly Dictionary<string, Func<SpriteAnim>> _onUse = [];

	/// <summary>Every animation built so far, each once.</summary>
	public IEnumerable<SpriteAnim> Anims => _anims.Values.Distinct();

	/// <summary>The first of the named animations the sheet has.</summary>
	public SpriteAnim? First(params string[] names) => names.Select(n => this[n]).FirstOrDefault(a => a is not null);

	public float FeetBelowCentre { get; private set; }
	/// <summary>About the silhouette's pixel height — the body a bubble sits above and a belt clears.</summary>
	public float BodyHeight { get; private set; } = 24;
	/// <summary>Half the walk frame's width.</summary>
	public float HalfWidth { get; private set; } = 16;
	public int ShadowSize { get; private set; } = 1;
	public Texture2D? Portrait { get; private set; }

	private void Load(string sprite, Skin skin)
	{
		string dir = $"{GameContent.Dir}/sprites/{sprite}";
		if (Godot.ResourceLoader.Exists($"{GameContent.Dir}/portraits/{sprite}.png"))
			Portrait = skin is null
				? GD.Load<Texture2D>($"{GameContent.Dir}/portraits/{sprite}.png")
				: SkinArt.Paint($"{GameContent.Dir}/portraits/{sprite}.png", $"{GameContent.Dir}/portraits/{sprite}/0000/0001.png", sprite,
					skin, SkinSurface.Portrait, "portrait", null, "portrait")?.Texture ?? GD.Load<Texture2D>($"{GameContent.Dir}/portraits/{sprite}.png");
		if (!FileAccess.FileExists($"{dir}/AnimData.xml")) return;

		var doc = System.Xml.Linq.XDocument.Parse(GameContent.ReadText($"{dir}/AnimData.xml"));
		if (doc.Root?.Element("ShadowSize") is { } shadow) ShadowSize = (int)shadow;
		// ToDictionary throws if two Anim entries share a name.
		var sources = doc.Descendants("Anim").ToDictionary(a => (string)a.Element("Name")!);
		var flightRows = GameContent.FlightAnimations(sprite);
		foreach (var (name, element) in sources)
		{
			var source = element;
			// A CopyOf pointing at a name that is absent keeps the entry's own element; the copy
			// still goes in under its own name.
			if (source.Element("CopyOf") is { } copy && sources.TryGetValue(copy.Value, out var original)) source = original;
			string? png = source.Element("Name") is { } n ? $"{dir}/{n.Value}-Anim.png" : null;
			if (png is null || !Godot.ResourceLoader.Exists(png)) continue;

			int frameWidth = (int)source.Element("FrameWidth")!, frameHeight = (int)source.Element("FrameHeight")!;
			SpriteAnim LoadWhole() => new SpriteAnim
			{
				Texture = skin is null
					? GD.Load<Texture2D>(png)
					: SkinArt.Paint(png, $"{dir}/0000/0001/{source.Element("Name")!.Value}-Anim.png", sprite, skin, SkinSurface.Head, null,
							(w, h) => SkinPicture.Grid(w, h, frameWidth, frameHeight),
							$"race:{source.Element("Name")!.Value}")?.Texture ?? GD.Load<Texture2D>(png),
				FrameWidth = frameWidth,
				FrameHeight = frameHeight,
				Durations = source.Element("Durations")!.Elements("Duration").Select(d => (int)d).ToArray()
			};
			// A pose only a race asks for isn't worth scanning half a dozen sheets at every course start.
			// A flight pose is loaded up front all the same.
			if (OnUse.Contains(name) && !flightRows.Contains(name)) _onUse[name] = LoadWhole;
			else _anims[name] = LoadWhole();
		}

		// Walk goes through the indexer, so the measurements come from the walk sheet as loaded;
		// without a walk sheet the defaults of 24 and 16 stay.
		if (this["Walk"] is { } walk)
		{
			var (top, feet) = walk.Extent(SpriteSet.RowRight);
			// Feet are counted from the frame's centre: a 40-pixel-high walk frame whose lowest
			// opaque line is 33 gives 33 + 1 - 20 = 14.
			FeetBelowCentre = feet + 1 - walk.FrameHeight / 2f;
			BodyHeight = feet + 1 - top;
			HalfWidth = walk.FrameWidth / 2f;
		}
	}

}

/// <summary>
/// One named animation as a sprite sheet: a grid of equal frames — one row per facing when rotated, a
/// single row when not — and the per-frame timings read from AnimData.xml.
/// </summary>
public sealed class SpriteAnim
{
	public required Texture2D Texture;
	public required int FrameWidth, FrameHeight;
	public required int[] Durations;

	/// <summary>
	/// A sheet shorter than one frame still has one row; with one row every facing is drawn from
	/// row 0.
	/// </summary>
	public int Rows => Mathf.Max(1, Texture.GetHeight() / FrameHeight);
	public int TotalDuration => Durations.Sum();
	public Rect2 Region(int frame, int row) => new(frame * FrameWidth, (Rows == 1 ? 0 : row) * FrameHeight, FrameWidth, FrameHeight);

	/// <summary>The rows the opaque pixels fill, over every frame.</summary>
	public (int Top, int Bottom) Extent(int row)
	{
		Measure();
		return _extent[Rows == 1 ? 0 : Mathf.Clamp(row, 0, Rows - 1)];
	}
	private (int Top, int Bottom)[] _extent = null!;

	/// <summary>The same, for one frame.</summary>
	public (int Top, int Bottom) Extent(int row, int frame)
	{
		Measure();
		return _frameExtent[Rows == 1 ? 0 : Mathf.Clamp(row, 0, Rows - 1), Mathf.Clamp(frame, 0, _frameExtent.GetLength(1) - 1)];
	}

	/// <summary>The frame whose feet sit highest on this row.</summary>
	public int Highest(int row)
	{
		int best = 0;
		// Extent clamps the frame index, so timings that outnumber the sheet's columns reuse the
		// last column rather than failing.
		for (int f = 1; f < Durations.Length; f++) if (Extent(row, f).Bottom < Extent(row, best).Bottom) best = f;
		return best;
	}
	private (int Top, int Bottom)[,] _frameExtent = null!;

	/// <summary>The first and last frame of the pose around this row's highest frame — up to two frames
	/// either side that keep the same pose.</summary>
	public (int Top, int Bottom) NearTop(int row)
	{
		if (_nearTop is null) Measure(deep: true);
		return _nearTop![Rows == 1 ? 0 : Mathf.Clamp(row, 0, Rows - 1)];
	}
	private (int Top, int Bottom)[]? _nearTop;

	/// <summary>Where in the cycle a frame begins, in ticks.</summary>
	public int StartOf(int frame) => Durations.Take(frame).Sum();

	private void Measure(bool deep = false)
	{
		// A shallow measure is done once; a deep one runs only until _nearTop is filled, and it
		// calls the shallow one first, since Settled reads per-frame extents.
		if (_extent is not null && (!deep || _nearTop is not null)) return;
		Image image = Texture.GetImage();
		if (image.IsCompressed()) image.Decompress();
		image.Convert(Image.Format.Rgba8);
		var data = image.GetData();
		int width = image.GetWidth();
		// The column count rounds up, so a sheet whose width is not a whole number of frames still
		// measures its last partial column; at least one frame is counted.
		int frames = Mathf.Max(1, (width + FrameWidth - 1) / FrameWidth);
		int Index(int r, int f, int x, int y) => ((r * FrameHeight + y) * width + f * FrameWidth + x) * 4;
		bool Alpha(int r, int f, int x, int y)
		{
			// Pixels above or below the frame, or past the sheet's right edge, read as
			// transparent, so a shifted frame or a short last column never indexes out of the
			// data.
			if (y < 0 || y >= FrameHeight || f * FrameWidth + x >= width) return false;
			// Sampling one byte in four at offset 3 reads alpha, which relies on the Rgba8
			// conversion done before this; a pixel counts as opaque from alpha 128 up.
			return data[((r * FrameHeight + y) * width + f * FrameWidth + x) * 4 + 3] >= 128;
		}
		if (deep)
		{
			// A neighbour of the highest frame keeps its pose while its feet sit no more than three pixels
			// lower, its silhouette overlaps (allowing a bob of four pixels) and its colours are alike.
			(int, int) Settled(int r)
			{
				int peak = Highest(r);
				int feet = Extent(r, peak).Bottom;
				bool Kin(int f) => Extent(r, f).Bottom <= feet + 3 && Overlap(r, f, peak) >= 0.62f && ColourMatch(r, f, peak) >= 0.8f;
				int first = peak, last = peak;
				while (first > Mathf.Max(0, peak - 2) && Kin(first - 1)) first--;
				while (last < Mathf.Min(Mathf.Min(frames, Durations.Length) - 1, peak + 2) && Kin(last + 1)) last++;
				return (first, last);
			}

			// The best share of opaque pixels two frames have in common, one shifted up or down by up to four.
			float Overlap(int r, int f, int g)
			{
				float best = 0f;
				for (int dy = -4; dy <= 4; dy++)
				{
					int both = 0, either = 0;
					for (int y = 0; y < FrameHeight; y++)
						for (int x = 0; x < FrameWidth; x++)
						{
							bool a = Alpha(r, f, x, y - dy), b = Alpha(r, g, x, y);
							if (a && b) both++;
							if (a || b) either++;
						}
					// A shift that leaves no opaque pixel in either frame is skipped, so the share
					// never divides by zero.
					if (either > 0) best = Mathf.Max(best, (float)both / either);
				}
				return best;
			}

			float ColourMatch(int r, int f, int g)
			{
				float[] a = Histogram(r, f), b = Histogram(r, g);
				float sum = 0f;
				for (int i = 0; i < a.Length; i++) sum += Mathf.Min(a[i], b[i]);
				return sum;
			}

			// The share of opaque pixels in each of 512 colour bins, three bits a channel.
			float[] Histogram(int r, int f)
			{
				var bins = new float[512];
				int count = 0;
				for (int y = 0; y < FrameHeight; y++)
					for (int x = 0; x < FrameWidth; x++)
					{
						if (!Alpha(r, f, x, y)) continue;
						int i = Index(r, f, x, y);
						// Each channel keeps its top three bits: red 200, green 100 and blue 40
						// give 6<<6 | 3<<3 | 1 = 409.
						bins[data[i] >> 5 << 6 | data[i + 1] >> 5 << 3 | data[i + 2] >> 5]++;
						count++;
					}
				// Dividing by at least one keeps an empty frame's histogram all zero instead of
				// NaN.
				for (int i = 0; i < bins.Length; i++) bins[i] /= Mathf.Max(1, count);
				return bins;
			}

			// The deep pass needs _extent and _frameExtent, so the shallow measure runs first;
			// with a shallow measure already done it returns at once.
			Measure();
			_nearTop = new (int, int)[Rows];
			for (int r = 0; r < Rows; r++) _nearTop[r] = Settled(r);
			return;
		}
		_extent = new (int, int)[Rows];
		_frameExtent = new (int, int)[Rows, frames];
		for (int r = 0; r < Rows; r++)
		{
			int top = FrameHeight, bottom = 0;
			for (int f = 0; f < frames; f++)
			{
				int frameTop = FrameHeight, frameBottom = 0;
				for (int y = 0; y < FrameHeight; y++)
					for (int x = 0; x < FrameWidth; x++)
						if (Alpha(r, f, x, y))
						{
							frameTop = Mathf.Min(frameTop, y);
							frameBottom = Mathf.Max(frameBottom, y);
							// Only the first opaque pixel of a line is needed to mark that line,
							// so the scan moves on to the next y; the x loop is the one left.
							break;
						}
				// A frame with no opaque pixel counts as the whole frame.
				_frameExtent[r, f] = frameTop > frameBottom ? (0, FrameHeight - 1) : (frameTop, frameBottom);
				top = Mathf.Min(top, frameTop);
				bottom = Mathf.Max(bottom, frameBottom);
			}
			// A row with no opaque pixel in any frame counts as the whole frame height, as a
			// single empty frame does.
			_extent[r] = top > bottom ? (0, FrameHeight - 1) : (top, bottom);
		}
	}

	/// <summary>The frame on display at a point in the cycle.</summary>
	public int FrameAt(double ticks60)
	{
		// The cycle time wraps at the total of the timings. With durations 4,4,8 a time of 21
		// wraps to 5, which lands in frame 1; a zero total would throw on the modulo.
		int remaining = (int)(ticks60 % TotalDuration);
		for (int f = 0; f < Durations.Length; f++)
		{
			remaining -= Durations[f];
			if (remaining < 0) return f;
		}
		return 0;
	}
}

public static class Graphics
{
	/// <summary>The layer racers cast shadows from; at the lighter level directional lights cast shadows from it alone.</summary>
	public const uint RacerShadowLayer = 1u << 19;

	public static bool Lighter { get; private set; }

	public static void Install(Godot.SceneTree tree, bool lighter)
	{
		// Installing a second time does nothing, so the handler is hooked to the tree only once.
		if (_tree is not null) return;
		_tree = tree;
		Lighter = lighter;
		// Rather than patch every light and far part by hand, claim each node as it enters the tree.
		tree.NodeAdded += Enter;
	}

	private static void Enter(Node node)
	{
		// At the standard level new nodes are left as they load; they are changed only once Use
		// switches back.
		if (Lighter) Set(node);
	}

	/// <summary>Flips between the standard graphics level and the lighter one, redoing every node already in the tree.</summary>
	public static void Use(bool lighter)
	{
		if (lighter == Lighter) return;
		Lighter = lighter;
		if (_tree?.Root is { } root) Walk(root);
	}

	private static void Walk(Node node)
	{
		Set(node);
		foreach (Node child in node.GetChildren()) Walk(child);
	}

	private static void Set(Node node)
	{
		switch (node)
		{
			case DirectionalLight3D light:
				// At the lighter level directional lights cast shadows from the racer layer alone;
				// going back restores every layer.
				light.ShadowCasterMask = Lighter ? RacerShadowLayer : uint.MaxValue;
				break;
			// Far scenery is hidden at the lighter level.
			case VisualInstance3D v when IsFar(v.Name): v.Layers = Lighter ? 0u : 1u; break;
		}
	}

	/// <summary>Godot gives an instanced copy's children a trailing number, so a far part is matched on its
	/// name with the digits trimmed off.</summary>
	internal static bool IsFar(StringName name)
	{
		// Trimming trailing digits matches ArtCopses2 as ArtCopses, but a kind whose own name ends
		// in a digit would lose that digit too.
		string kind = name.ToString().TrimEnd("0123456789".ToCharArray());
		return Array.IndexOf(FarParts, kind) >= 0;
	}
	private static readonly string[] FarParts = ["ArtFarWoods", "ArtBackWoods", "ArtIslandWoods", "ArtCopses"];

	private static Godot.SceneTree? _tree;
}
