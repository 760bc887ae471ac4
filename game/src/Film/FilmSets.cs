using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Kit;
using TorsaTec.Art.Materials;
using TorsaTec.Art.Props;
using TorsaTec.Game.Art;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace TorsaTec.Game.Film;

/// <summary>
/// Sets built far above the world (<see cref="Origin"/>): the bedroom and the camp in
/// each of its seasons, and the props the film places along the road for its shots.
/// </summary>
public sealed partial class FilmSets : Node3D
{
	// Well above the walk, one set beside the next.
	private static readonly Dictionary<string, Godot.Vector3> Origins = new()
	{
		["bedroom"] = new Godot.Vector3(-300, FilmSets.Height, 0),
		["camp-spring"] = new Godot.Vector3(-700, FilmSets.Height, 0),
		["camp-summer"] = new Godot.Vector3(-1100, FilmSets.Height, 0),
		["camp-autumn"] = new Godot.Vector3(-1500, FilmSets.Height, 0),
		["camp-winter"] = new Godot.Vector3(-1900, FilmSets.Height, 0),
		["camp-night"] = new Godot.Vector3(-2300, FilmSets.Height, 0),
	};

	/// <summary>
	/// Origins above reads Height while static fields are being set up; a const is already fixed by
	/// then, so every set gets 420 and not 0.
	/// </summary>
	private const float Height = 420f;

	/// <summary>Where the basket sits in the bedroom, and the top of the bed.</summary>
	public static readonly Godot.Vector3 Basket = new(1.6f, 0.15f, -0.4f);
	public static readonly Godot.Vector3 BedTop = new(1.6f, 0.95f, -2.2f);

	/// <summary>The window sill, at the height the hand takes it.</summary>
	public static readonly Godot.Vector3 Sill = new(1.6f, 1.75f, -3.55f);

	/// <summary>The red cap on the bedroom table.</summary>
	public static readonly Godot.Vector3 Cap = new(-0.75f, 0.8f, -0.45f);

	public static readonly Godot.Vector3 Track = new(-12f, 0, 3.2f);
	public static readonly Godot.Vector3 FallFoot = new(21f, 0, 0.4f);
	private const float FlankFoot = 50.5f;
	public static readonly Godot.Vector3 Dojo = new(-19f, 0, 0.5f);
	public static readonly Godot.Vector3 Fire = new(0, 0, -1.5f);
	public static readonly Godot.Vector3 FarFire = new(60, 0, -80f);
	private static readonly Vector3 LogCap = new(3.75f, 0.42f, 0.08f);

	public static Godot.Vector3 Origin(string space, string season = null)
	{
		// Any space other than camp is looked up unchanged; a camp with no season uses summer, and
		// an unknown key returns the world origin.
		var key = space == "camp" ? "camp-" + (season ?? "summer") : space;
		return Origins.TryGetValue(key, out var at) ? at : Godot.Vector3.Zero;
	}

	public static bool IsSet(string space) => space is "bedroom" or "camp";

	private readonly Dictionary<string, Material> _own = new();

	/// <summary>
	/// Each material is built once per name and cached; later meshes that use the same name share
	/// it.
	/// </summary>
	private Material Mat(string name) => _own.TryGetValue(name, out var own)
		? own
		: _own[name] = name switch
		{
			// The kit's leaves, recoloured for autumn.
			"leaves_autumn" => ArtMaterials.Make(KitMaterials.All["leaves"] with
			{
				Ramp = Palettes.Autumn,
				Ramp1 = Palettes.Autumn,
			}),
			// The film's own materials, owned here rather than added to the kit.
			"film_cloth_blue" => ArtMaterials.Make(KitMaterials.All["roof_cushion"] with { Ramp = Palettes.RoofBlue }),
			"film_glow" => new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1f, 0.97f, 0.88f) },
			"film_falls" => Falls(),
			"film_dark" => new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(0.12f, 0.12f, 0.16f) },
			_ => ArtMaterials.For(name),
		};

	// Moving water for the camp's falls, all from UV: streaks down the drop, foam at the
	// sides and the foot, and the churn of the pool below.
	private static ShaderMaterial Falls() => new()
	{
		Shader = new Shader
		{
			Code = """
				shader_type spatial;
				render_mode unshaded, cull_disabled, shadows_disabled;
				uniform vec3 deep : source_color = vec3(0.22, 0.46, 0.76);
				uniform vec3 mid : source_color = vec3(0.42, 0.69, 0.92);
				uniform vec3 foam : source_color = vec3(0.90, 0.97, 1.0);
				uniform float px = 14.0;       // pixels a unit
				uniform float speed = 4.5;     // units a second
				uniform float width = 1.7;
				uniform float drop = 8.2;      // from the lip to the foot, along v
				float h1(float n) { return fract(sin(n * 127.1 + 3.7) * 43758.5453); }
				void fragment() {
				    vec2 p = floor(UV * px);
				    float lane = floor(p.x / 2.0);
				    float r = h1(lane), r2 = h1(lane + 31.7);
				    float v = p.y / px;
				    float s = fract((v - TIME * speed * (0.8 + 0.4 * r)) / (1.6 + 1.6 * r2) + r);
				    vec3 c = mix(deep, mid, step(0.5, h1(floor(p.x / 3.0) + 9.1)));
				    if (s < 0.3) c = mix(c, foam, 0.5);
				    if (s < 0.12) c = foam;
				    float edge = min(UV.x, width - UV.x);
				    if (edge < 0.12 || (edge < 0.26 && h1(p.y + floor(TIME * 10.0)) > 0.5)) c = foam;
				    if (v < 0.25) c = mix(c, foam, 0.35);
				    float low = drop - UV.y;
				    if (low < 0.9 && h1(p.x * 7.3 + p.y + floor(TIME * 12.0)) > low / 0.9) c = foam;
				    ALBEDO = c;
				}
				""",
		},
	};

	/// <summary>
	/// Materials come through Mat, so each name used here makes a single material for all of this
	/// node's meshes.
	/// </summary>
	private void Add(ArtMesh mesh, Godot.Vector3 at, bool shadows = true) => AddChild(new MeshInstance3D
	{
		Mesh = mesh.ToArrayMesh(Mat), Position = at,
		CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
	});

	// An axis-aligned box between two corners.
	private static void Cube(Surface s, Vector3 lo, Vector3 hi, float tone = 0.5f, float mat = 0f) =>
		TorsaTec.Art.Geometry.Shapes.Box(s, (lo + hi) / 2, Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ,
			(hi.X - lo.X) / 2, (hi.Y - lo.Y) / 2, (hi.Z - lo.Z) / 2, tone, false, mat);

	public override void _Ready()
	{
		BuildBedroom(Origins["bedroom"]);
		foreach (var season in new[] { "spring", "summer", "autumn", "winter", "night" })
			BuildCamp(Origins["camp-" + season], season);
	}

	// A flat floor of one material at height 0, its UVs scaled with its size.
	private static ArtMesh Floor(float size, string material, float tone = 0.62f)
	{
		var mesh = new ArtMesh();
		var surf = mesh.Surf(material);
		// UVs run half a unit per metre, so a 160 floor spans 80 texture repeats.
		float half = size / 2, span = size * 24f / 48f;
		var up = Vector3.UnitY;
		int a = surf.AddVert(new Vector3(-half, 0, -half), up, new Vector2(0, 0), tone);
		int b = surf.AddVert(new Vector3(half, 0, -half), up, new Vector2(span, 0), tone);
		int c = surf.AddVert(new Vector3(half, 0, half), up, new Vector2(span, span), tone);
		int d = surf.AddVert(new Vector3(-half, 0, half), up, new Vector2(0, span), tone);
		// Winding a, c, b with a, d, c makes the face point up, toward +Y.
		surf.Tri(a, c, b);
		surf.Tri(a, d, c);
		return mesh;
	}

	// --- the trainer's bedroom ----------------------------------------------------------

	private void BuildBedroom(Godot.Vector3 at)
	{
		// The room in its own coordinates; the position places it.
		var m = new ArtMesh();
		var wood = m.Surf("boards");
		var cream = m.Surf("wall_cream");
		var plank = m.Surf("plank_wall");
		var trim = m.Surf("wood");
		var white = m.Surf("wall_white");
		var cloth = m.Surf("film_cloth_blue");
		var red = m.Surf("lacquer_red");
		// The floor, and the cream shell around it with the window's gap in the back wall.
		Cube(wood, new(-5, -0.2f, -4), new(5, 0, 6));
		// The back wall is four pieces around a gap from x 0.4 to 2.8 and from height 1.7 to 3.6;
		// the window frame below is sized to that gap.
		Cube(cream, new(-5, 0, -4.3f), new(0.4f, 4.6f, -4f));
		Cube(cream, new(2.8f, 0, -4.3f), new(5, 4.6f, -4f));
		Cube(cream, new(0.4f, 0, -4.3f), new(2.8f, 1.7f, -4f));
		Cube(cream, new(0.4f, 3.6f, -4.3f), new(2.8f, 4.6f, -4f));
		Cube(cream, new(-5.3f, 0, -4), new(-5, 4.6f, 6));
		Cube(cream, new(5, 0, -4), new(5.3f, 4.6f, 6));
		Cube(cream, new(-5.3f, 4.6f, -4.3f), new(5.3f, 4.9f, 6));
		// Plank wainscot along the back and the sides, and its rail.
		Cube(plank, new(-5, 0, -4), new(5, 1.25f, -3.94f));
		Cube(plank, new(-5, 0, -4), new(-4.94f, 1.25f, 6f));
		Cube(plank, new(4.94f, 0, -4), new(5f, 1.25f, 6f));
		Cube(trim, new(-5, 1.25f, -4), new(5, 1.33f, -3.9f));
		Cube(trim, new(-5, 1.25f, -4), new(-4.9f, 1.33f, 6f));
		Cube(trim, new(4.9f, 1.25f, -4), new(5, 1.33f, 6f));
		// The window frame: the sill, the mullion, the transom, the head, and a strip above.
		Cube(trim, new(0.3f, 1.6f, -4.05f), new(2.9f, 1.72f, -3.65f));
		Cube(trim, new(1.55f, 1.7f, -4.2f), new(1.65f, 3.6f, -4.1f));
		Cube(trim, new(0.4f, 2.6f, -4.2f), new(2.8f, 2.7f, -4.1f));
		Cube(trim, new(0.2f, 3.6f, -4.05f), new(3f, 3.72f, -3.88f));
		Cube(trim, new(-0.3f, 3.85f, -3.96f), new(3.5f, 3.92f, -3.88f));
		// The curtains either side of it.
		Cube(cloth, new(-0.25f, 1.5f, -3.94f), new(0.35f, 3.85f, -3.8f));
		Cube(cloth, new(2.85f, 1.5f, -3.94f), new(3.45f, 3.85f, -3.8f));
		// The bed under the window: its frame, head and foot boards, the mattress, the
		// blanket, its fold, and the pillow.
		Cube(trim, new(0.2f, 0, -3.95f), new(3f, 0.5f, -1.2f));
		Cube(trim, new(0.15f, 0, -3.98f), new(3.05f, 1.15f, -3.82f));
		Cube(trim, new(0.15f, 0, -1.28f), new(3.05f, 0.72f, -1.12f));
		Cube(white, new(0.3f, 0.5f, -3.8f), new(2.9f, 0.74f, -1.3f));
		Cube(cloth, new(0.25f, 0.62f, -2.75f), new(2.95f, 0.86f, -1.28f));
		Cube(white, new(0.25f, 0.82f, -2.85f), new(2.95f, 0.9f, -2.65f));
		Cube(white, new(0.65f, 0.74f, -3.72f), new(2.55f, 0.98f, -3.12f));
		// The basket: a ring of slats round a cloth bottom.
		for (int i = 0; i < 12; i++)
		{
			float a = i * MathF.Tau / 12, cot = MathF.Cos(a), sin = MathF.Sin(a);
			// Slats ring an ellipse 0.6 by 0.45 around the basket's centre, each turned to face
			// outward.
			var rim = new Vector3(FilmSets.Basket.X + 0.6f * cot, 0.15f, FilmSets.Basket.Z + 0.45f * sin);
			TorsaTec.Art.Geometry.Shapes.Box(trim, rim, new(cot, 0, sin), Vector3.UnitY, new(-sin, 0, cot),
				0.05f, 0.18f, 0.17f, tone: 0.45f);
		}
		TorsaTec.Art.Geometry.Shapes.Disc(cloth, new(FilmSets.Basket.X, 0.04f, FilmSets.Basket.Z), Vector3.UnitY, 0.55f, 12);
		// A round rug, its border around it.
		TorsaTec.Art.Geometry.Shapes.Disc(m.Surf("awning_red"), new(-0.6f, 0.015f, -0.3f), Vector3.UnitY, 1.9f, 16);
		TorsaTec.Art.Geometry.Shapes.Disc(m.Surf("paint_yellow"), new(-0.6f, 0.02f, -0.3f), Vector3.UnitY, 1.55f, 16);
		// A low table on four legs.
		Cube(trim, new(-1.75f, 0.68f, -1.2f), new(0.55f, 0.8f, 0.3f));
		foreach (var (lx, lz) in new[] { (-1.6f, -1.05f), (0.4f, -1.05f), (-1.6f, 0.15f), (0.4f, 0.15f) })
			Cube(trim, new(lx - 0.07f, 0, lz - 0.07f), new(lx + 0.07f, 0.68f, lz + 0.07f));
		// A red cap on the table — the prop the hand takes.
		RedCap(m, V(FilmSets.Cap), 0);
		// A white card with a red band beside it.
		Cube(white, new(-0.15f, 0.8f, -0.75f), new(0.45f, 0.82f, -0.35f));
		Cube(red, new(-0.15f, 0.82f, -0.75f), new(0.45f, 0.83f, -0.65f));
		// A shelf on the side wall, with a row of books.
		Cube(trim, new(4.5f, 2.3f, -2.6f), new(5f, 2.38f, -0.6f));
		var bits = new[] { "lacquer_red", "awning_blue", "paint_yellow", "plank_green", "wall_white", "lacquer_red", "awning_blue" };
		float bx = -2.5f;
		for (int i = 0; i < bits.Length; i++)
		{
			// Widths cycle 0.12, 0.17, 0.22, and i * 7 % 3 varies the heights, so the books read
			// as uneven without random numbers.
			float d = 0.12f + 0.05f * (i % 3), h = 0.42f + 0.08f * (i * 7 % 3);
			Cube(m.Surf(bits[i]), new(4.58f, 2.38f, bx), new(4.94f, 2.38f + h, bx + d));
			bx += d + 0.03f;
		}
		// A framed picture on the same wall: the frame, the white face, the red half, the
		// dark band, and the button.
		Cube(trim, new(4.94f, 1.75f, 0.2f), new(4.98f, 3.35f, 1.8f));
		Cube(white, new(4.92f, 1.82f, 0.27f), new(4.95f, 3.28f, 1.73f));
		Cube(red, new(4.9f, 2.6f, 0.4f), new(4.93f, 3.15f, 1.6f));
		Cube(m.Surf("film_dark"), new(4.89f, 2.52f, 0.4f), new(4.94f, 2.62f, 1.6f));
		TorsaTec.Art.Geometry.Shapes.Disc(white, new(4.88f, 2.57f, 1.0f), -Vector3.UnitX, 0.2f, 10);
		// A potted plant in the corner.
		TorsaTec.Art.Geometry.Shapes.Box(m.Surf("stone_red"), new(4.4f, 0.25f, -3.4f), Vector3.UnitX,
			Vector3.UnitY, Vector3.UnitZ, 0.28f, 0.25f, 0.28f, tone: 0.5f);
		TorsaTec.Art.Geometry.Shapes.Icosphere(m.Surf("hedge"), new(4.4f, 0.95f, -3.4f), 0.55f,
			0.55f, 0, 1, 1.1f, 0, null, flat: true);
		// A chest of drawers by the other wall, and a picture above it.
		Cube(trim, new(-5, 0, -3.3f), new(-4.2f, 1.1f, -1.7f));
		foreach (float y in new[] { 0.35f, 0.75f })
			Cube(m.Surf("film_dark"), new(-4.2f, y, -3.2f), new(-4.18f, y + 0.03f, -1.8f));
		Cube(trim, new(-4.98f, 2f, -3), new(-4.94f, 2.9f, -2));
		Cube(m.Surf("film_cloth_blue"), new(-4.94f, 2.08f, -2.92f), new(-4.92f, 2.82f, -2.08f));
		Add(m, at);
		// The view out of the window: two houses, a row of oaks and a hedge on lower
		// ground, and a floor under them.
		var view = new ArtMesh();
		var rng = new Rng(3);
		Buildings.House(view, new(-2, 0, -30), 6, 5, 2.6f, 1.6f, "roof_red", false, 0.3f);
		Buildings.House(view, new(9, 0, -36), 6, 5, 2.6f, 1.6f, "roof_blue", false, 0.3f);
		for (int i = 0; i < 6; i++)
			view.Merge(Trees.Oak(i + 3, 1.1f, 1f), new(-14 + i * 6, 0, -44 - i % 2 * 3), i * 0.9f, 1f);
		Fences.Hedge(view.Surf("hedge"), -20, 20, -22, _ => 0, rng, 0.5f);
		// The view is dropped 2.2 below the room, so the houses and trees sit on lower ground seen
		// through the window.
		Add(view, at + new Godot.Vector3(0, -2.2f, 0));
		Add(Floor(160, "ground"), at + new Godot.Vector3(0, -2.3f, -60), shadows: false);
	}

	// --- the camp, one for each season -------------------------------------------------

	private static void Campfire(ArtMesh m, Godot.Vector3 fire, int seed)
	{
		// A ring of stones, three logs laid through it, the bed glowing between them.
		for (int i = 0; i < 11; i++)
		{
			float a = i * MathF.Tau / 11;
			var at = new Vector3(fire.X + 0.78f * MathF.Cos(a), 0, fire.Z + 0.78f * MathF.Sin(a));
			Rocks.Rock(m.Surf("stone"), seed + i, 0.22f + 0.04f * (i % 3), 0.7f, at: at, sink: 0.12f);
		}
		for (int i = 0; i < 3; i++)
		{
			float a = 0.4f + i * MathF.Tau / 3;
			var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
			Log(m, new Vector3(fire.X, 0.32f, fire.Z) + dir * 0.08f, new Vector3(fire.X, 0.08f, fire.Z) + dir * 0.62f, 0.09f);
		}
		TorsaTec.Art.Geometry.Shapes.Disc(m.Surf("ember"), new(fire.X, 0.06f, fire.Z), Vector3.UnitY, 0.5f, 10);
	}

	private void BuildCamp(Godot.Vector3 at, string season)
	{
		var leaves = season switch
		{
			"spring" => "leaves_blossom",
			"autumn" => "leaves_autumn",
			"winter" => "leaves_snowy",
			_ => "leaves",
		};
		var tuft = season switch
		{
			"winter" => "tuft_frost",
			"autumn" => "tuft_dry",
			_ => "tuft",
		};
		bool night = season == "night";
		var m = new ArtMesh();
		// A fixed seed per season makes each camp come out the same on every run.
		var rng = new Rng(season switch { "spring" => 11, "summer" => 12, "autumn" => 13, "winter" => 14, _ => 15 });
		// The second stream is seeded from the first, so the scatter draws don't shift the main
		// layout's sequence.
		var scatter = new Rng(rng.Int(0, 1 << 20) + 700);
		// The little track with its lines and its fence; at night it goes to a mesh that is never shown.
		var track = night ? new ArtMesh() : m;
		Cube(track.Surf("course"), new(-15, -0.08f, 2), new(15, 0.02f, 4.6f), 0.55f, 1f);
		foreach (float z in new[] { 2.15f, 4.45f })
			Cube(track.Surf("wall_white"), new(-15, 0.02f, z - 0.05f), new(15, 0.035f, z + 0.05f));
		foreach (float x in new[] { -13f, 13f })
			Cube(track.Surf("wall_white"), new(x - 0.06f, 0.02f, 2.15f), new(x + 0.06f, 0.035f, 4.45f));
		Fences.Run(track.Surf("wood"), -15, 15, 1.6f, _ => 0, rng, 0.8f, 1.2f);
		// The cliff behind the falls: three rows of basalt columns, capped with grass or snow,
		// the front row lower and broken where the water comes down.
		float rowStep = 0.75f * MathF.Sqrt(3);
		var basalt = m.Surf("stone_basalt");
		var cap = m.Surf(season == "winter" ? "wall_white" : "hedge");
		for (int row = 0; row < 3; row++)
			for (int col = 0; col < 25; col++)
			{
				float x = 12f + col * 1.5f * 0.75f;
				float z = -1.5f - row * rowStep - col % 2 * rowStep / 2;
				// The front row leaves a gap over the falls, x 19.4 to 22.6.
				if (row == 0 && x > 19.4f && x < 22.6f) continue;
				float h = 7.2f + 1.6f * MathF.Sin(x * 0.45f) + row * 1.1f + scatter.Uniform(-0.7f, 0.7f)
					- (row == 0 ? 2.2f + 2.4f * Hash(col, 3) : 0f);
				// The middle row is set to 7.6 behind the falls, the same height as the water's
				// top, so the lip is level.
				if (row == 1 && x > 19.6f && x < 22.4f) h = 7.6f;
				// Never shorter than 0.8, even when the front row's cut and the random draw drive
				// it lower.
				h = MathF.Max(h, 0.8f);
				TorsaTec.Art.Geometry.Shapes.Tube(basalt, new[] { new Vector3(x, -0.3f, z), new Vector3(x, h, z) }, new[] { 0.75f, 0.75f }, 6);
				TorsaTec.Art.Geometry.Shapes.Disc(basalt, new(x, h, z), Vector3.UnitY, 0.75f, 6);
				TorsaTec.Art.Geometry.Shapes.Disc(cap, new(x, h + 0.03f, z), Vector3.UnitY, 0.6f, 6);
			}
		// The falls: over the lip, then straight down to the pool.
		var falls = m.Surf("film_falls");
		// The foot of the drop sits just in front of the front row's base, taking the half-row
		// setback into account.
		float lip = -1.5f - rowStep, foot = lip + 0.6525f + 0.12f;
		float x0 = 20.2f, x1 = 21.9f, top = 7.6f;
		int q0 = falls.AddVert(new(x0, top + 0.06f, lip), Vector3.UnitZ, new(0, 0), 0.5f);
		int q1 = falls.AddVert(new(x1, top + 0.06f, lip), Vector3.UnitZ, new(x1 - x0, 0), 0.5f);
		// The UV v coordinate follows distance along the sheet, so the shader's drop is over the
		// lip plus the fall.
		int q2 = falls.AddVert(new(x0, top - 0.15f, foot), Vector3.UnitZ, new(0, 0.6f), 0.5f);
		int q3 = falls.AddVert(new(x1, top - 0.15f, foot), Vector3.UnitZ, new(x1 - x0, 0.6f), 0.5f);
		// v at the bottom is 0.6 + top = 8.2, matching the shader's drop, so the foam at the foot
		// lands where the water meets the pool.
		int q4 = falls.AddVert(new(x0 - 0.1f, 0.02f, foot + 0.25f), Vector3.UnitZ, new(0, 0.6f + top), 0.5f);
		int q5 = falls.AddVert(new(x1 + 0.1f, 0.02f, foot + 0.25f), Vector3.UnitZ, new(x1 - x0, 0.6f + top), 0.5f);
		falls.Quad(q0, q1, q3, q2);
		falls.Quad(q2, q3, q5, q4);
		// The pool, foam where the water lands, a ring of stones, and spray.
		TorsaTec.Art.Geometry.Shapes.Disc(m.Surf("water"), new(FallFoot.X, 0.05f, FallFoot.Z), Vector3.UnitY, 2.3f, 16);
		var foam = m.Surf("wall_white");
		for (int i = 0; i < 5; i++)
			TorsaTec.Art.Geometry.Shapes.Disc(foam, new(FallFoot.X + (i - 2) * 0.32f, 0.07f, foot + 0.35f + 0.12f * (i % 2)),
				Vector3.UnitY, 0.26f + 0.05f * (i % 3), 7);
		for (int i = 0; i < 9; i++)
		{
			float a = i * MathF.Tau / 9;
			Rocks.Rock(m.Surf("stone"), 60 + i, 0.4f + 0.12f * (i % 3), 0.6f, null, season == "winter" ? 0f : 0.5f, 1,
				new Vector3(FallFoot.X + 2.4f * MathF.Cos(a), 0, FallFoot.Z + 1.2f + 1.5f * MathF.Sin(a)), 0.12f);
		}
		for (int i = 0; i < 16; i++)
		{
			var mist = new Vector3(scatter.Uniform(x0 - 0.4f, x1 + 0.4f), scatter.Uniform(0.15f, 0.9f), foot + scatter.Uniform(0.2f, 1.0));
			TorsaTec.Art.Geometry.Shapes.BillboardCard(m.Surf("fall_steam"), mist, scatter.Uniform(0.3f, 0.55f), 0,
				UvRect.Cell(scatter.Int(0, 4), 4), Vector3.UnitY, scatter.Uniform(0, 1), 0, 0);
		}
		TorsaTec.Art.Props.Buildings.Hut(m, new(-22, 0, -4.5f), 2.6f, rng, 0.3f);
		// The dojo: a board floor, logs round its edge, corner posts and a rope between them.
		Cube(m.Surf("boards"), new(Dojo.X - 3.8f, -0.1f, Dojo.Z - 3.2f), new(Dojo.X + 3.8f, 0.04f, Dojo.Z + 3.2f));
		float hx = 3.9f, hz = 3.3f;
		Log(m, new(Dojo.X - hx, 0.06f, Dojo.Z + hz), new(Dojo.X + hx, 0.06f, Dojo.Z + hz), 0.12f);
		Log(m, new(Dojo.X - hx, 0.06f, Dojo.Z - hz), new(Dojo.X + hx, 0.06f, Dojo.Z - hz), 0.12f);
		Log(m, new(Dojo.X - hx, 0.06f, Dojo.Z - hz + 0.12f), new(Dojo.X - hx, 0.06f, Dojo.Z + hz - 0.12f), 0.12f);
		Log(m, new(Dojo.X + hx, 0.06f, Dojo.Z - hz + 0.12f), new(Dojo.X + hx, 0.06f, Dojo.Z + hz - 0.12f), 0.12f);
		var corners = new[]
		{
			new Vector3(Dojo.X - hx, 0, Dojo.Z - hz), new Vector3(Dojo.X + hx, 0, Dojo.Z - hz),
			new Vector3(Dojo.X + hx, 0, Dojo.Z + hz), new Vector3(Dojo.X - hx, 0, Dojo.Z + hz),
		};
		for (int i = 0; i < 4; i++)
		{
			Furniture.Post(m, "wood", corners[i].X, corners[i].Z, 0, 1, 0.16f, false);
			TorsaTec.Art.Geometry.Shapes.Beam(m.Surf("rope"), corners[i] + new Vector3(0, 0.85f, 0),
				corners[(i + 1) % 4] + new Vector3(0, 0.85f, 0), 0.05f, 0.05f);
		}
		Buildings.Tent(m, new(-5.5f, 0, -4.5f), 1.6f, scatter);
		Fences.Hedge(m.Surf(season == "winter" ? "leaves_snowy" : "hedge"), -14, 10, -11, _ => 0, scatter, 0.5f);
		for (int i = 0; i < 6; i++)
			Lanterns.Post(m.Surf("wood"), m.Surf("glass"), new(-12.5f + i * 5, 0, 0.6f), rng, 2.1f, 0);
		// Oaks round the back, in the season's leaves.
		for (int i = 0; i < 26; i++)
		{
			float a = rng.Uniform(0, MathF.Tau), r = rng.Uniform(17, 34);
			var spot = new Vector3(MathF.Cos(a) * r * 1.2f, 0, -MathF.Abs(MathF.Sin(a)) * r - 6);
			m.Merge(Trees.Oak(i + 1, rng.Uniform(1, 1.25), 1f).Renamed(new Dictionary<string, string> { ["leaves"] = leaves }),
				spot, rng.Uniform(0, 6), 1f);
		}
		// Grass, and flowers in spring, kept off the track, the dojo and the cliff.
		for (int i = 0; i < 900; i++)
		{
			var g = new Vector3(rng.Uniform(-30, 30), 0, rng.Uniform(-14, 12));
			// The bloom draw is made before the skip checks, so every season uses the same number
			// of rng draws per patch.
			bool bloom = season == "spring" && rng.Next() < 0.15;
			// Leaves bare the track strip with a small margin, the dojo with about 0.4 spare, and
			// the cliff ground beyond x 11.5.
			if (g.Z > 1.8f && g.Z < 4.8f && MathF.Abs(g.X) < 15.5f) continue;
			if (MathF.Abs(g.X - Dojo.X) < 4.2f && MathF.Abs(g.Z - Dojo.Z) < 3.6f) continue;
			if (g.X > 11.5f && g.Z < 3.2f) continue;
			if (bloom) Plants.Flowers(m.Surf(rng.Pick(new[] { "flowers_w", "flowers_y", "flowers_p" })), rng, g, 0.38f, 3);
			else Plants.Tuft(m.Surf(tuft), rng, g, rng.Uniform(0.3, 0.5), 3);
		}
		// What falls through the air in the season: leaves, snow or petals.
		var fall = season switch
		{
			"autumn" => "fall_leaves",
			"winter" => "fall_snow",
			"spring" => "fall_petals",
			_ => null,
		};
		if (fall != null)
			for (int i = 0; i < (season == "winter" ? 700 : 220); i++)
			{
				var p = new Vector3(rng.Uniform(-26, 26), rng.Uniform(0.5, 7.5), rng.Uniform(-10, 10));
				TorsaTec.Art.Geometry.Shapes.BillboardCard(m.Surf(fall), p, (season == "winter" ? 0.12f : 0.42f) * rng.Uniform(0.8f, 1.2f), 0,
					UvRect.Cell(rng.Int(0, 4), 4), Vector3.UnitY, rng.Uniform(0, 1), 0, 0);
			}
		// At night: the campfire, a log to sit on with the cap on it, and another camp far off.
		if (night)
		{
			Campfire(m, Fire, 40);
			Log(m, new(2.9f, 0.2f, 0.6f), new(4.7f, 0.2f, -0.5f), 0.22f);
			// The cap's yaw turns its brim toward the fire.
			RedCap(m, LogCap, MathF.Atan2(-(Fire.X - LogCap.X), -(Fire.Z - LogCap.Z)));
			var far = new ArtMesh();
			Campfire(far, FarFire, 140);
			Buildings.Tent(far, new(FarFire.X + 5.5f, 0, FarFire.Z - 4.5f), 1.6f, scatter);
			for (int i = 0; i < 16; i++)
			{
				var spot = new Vector3(FarFire.X + scatter.Uniform(-22, 22), 0, FarFire.Z - scatter.Uniform(12, 28));
				far.Merge(Trees.Oak(i + 40, scatter.Uniform(1, 1.25), 1f).Renamed(new Dictionary<string, string> { ["leaves"] = leaves }),
					spot, scatter.Uniform(0, 6), 1f);
			}
			for (int i = 0; i < 240; i++)
			{
				var g = new Vector3(FarFire.X + scatter.Uniform(-16, 16), 0, FarFire.Z + scatter.Uniform(-9, 8));
				if (MathF.Abs(g.X - FarFire.X) < 1.4f && MathF.Abs(g.Z - FarFire.Z) < 1.4f) continue;
				Plants.Tuft(far.Surf(tuft), scatter, g, scatter.Uniform(0.3, 0.5), 3);
			}
			// The far camp gets its own mesh but is placed at the same set origin, since FarFire
			// is already in the set's coordinates.
			Add(far, at);
		}
		Add(m, at);
		Add(Floor(260, season == "winter" ? "turf" : "ground"), at + new Godot.Vector3(0, -0.02f, -40), shadows: false);
	}

	// A fixed value in 0..1 for an index and a salt.
	private static float Hash(int i, int salt) => (float)((uint)(i * 73856093 ^ salt * 19349663) % 1000u / 1000.0);

	private static void Log(ArtMesh m, Vector3 a, Vector3 b, float r, int sides = 8)
	{
		TorsaTec.Art.Geometry.Shapes.Tube(m.Surf("log"), new[] { a, b }, new[] { r, r }, sides);
		// A sawn face at each end.
		var (u, v) = TorsaTec.Art.Geometry.Shapes.Frame(b - a);
		var ax = TorsaTec.Art.Geometry.Shapes.Norm(b - a);
		var wood = m.Surf("wood");
		// The start face points back along the log and the end face forward; the two are wound in
		// opposite orders so both face out.
		foreach (var (min, dir, end) in new[] { (a, -ax, true), (b, ax, false) })
		{
			int hub = wood.AddVert(min, dir, new Vector2(0.5f, 0.5f), 0.4f);
			// The rim has sides + 1 vertices, so the last one repeats the first, with its own UV
			// at the seam.
			var rim = new int[sides + 1];
			for (int i = 0; i <= sides; i++)
			{
				float t = MathF.Tau * i / sides;
				rim[i] = wood.AddVert(min + (u * MathF.Cos(t) + v * MathF.Sin(t)) * r, dir,
					new Vector2(0.5f + 0.5f * MathF.Cos(t), 0.5f + 0.5f * MathF.Sin(t)), 0.6f);
			}
			for (int i = 0; i < sides; i++)
			{
				if (end) wood.Tri(hub, rim[i + 1], rim[i]);
				else wood.Tri(hub, rim[i], rim[i + 1]);
			}
		}
	}

	// A red cap, its brim facing along the yaw.
	private static void RedCap(ArtMesh m, Vector3 at, float yaw, float size = 1f)
	{
		var red = m.Surf("lacquer_red");
		var over = Vector3.UnitY;
		// yaw 0 points the brim along -Z; forward, side and up form the cap's frame.
		var fwd = new Vector3(-MathF.Sin(yaw), 0, -MathF.Cos(yaw));
		var along = new Vector3(MathF.Cos(yaw), 0, -MathF.Sin(yaw));
		TorsaTec.Art.Geometry.Shapes.Icosphere(red, at, 0.3f * size, 0.55f, 0, 1, 0.75f, 0, null, flat: true);
		// The band, the brim in front of it, and the white badge, so the silhouette reads as a cap.
		TorsaTec.Art.Geometry.Shapes.Box(red, at + over * (0.01f * size), along, over, fwd, 0.32f * size, 0.01f * size, 0.3f * size);
		TorsaTec.Art.Geometry.Shapes.Box(red, at + (over * 0.01f + fwd * 0.42f) * size, along, over, fwd, 0.24f * size, 0.015f * size, 0.16f * size);
		TorsaTec.Art.Geometry.Shapes.Box(m.Surf("wall_white"), at + (over * 0.13f + fwd * 0.24f) * size, along, TorsaTec.Art.Geometry.Shapes.Norm(over * 0.6f - fwd * 0.8f), TorsaTec.Art.Geometry.Shapes.Norm(-over * 0.8f - fwd * 0.6f), 0.12f * size, 0.08f * size, 0.02f * size, tone: 0.6f);
	}

	// --- lamps on the shared palette ----------------------------------------------------

	public void Lamps(IReadOnlyList<(Godot.Vector3 at, float range, Color color, float energy)> lamps)
	{
		// Skips the upload only when there are no lamps now and none were sent last time; the -1
		// start value forces the first call through, so the palette is always written at least
		// once.
		if (lamps.Count == 0 && _lampsShown == 0) return;
		var pos = new Godot.Vector4[16];
		var col = new Godot.Vector4[16];
		// At most 16 lamps go to the shaders, because the arrays are fixed at 16; any beyond that
		// are dropped in list order, and lamp_count tells the shader how many slots hold real
		// lamps.
		int n = System.Math.Min(16, lamps.Count);
		for (int i = 0; i < n; i++)
		{
			var (lampAt, range, color, energy) = lamps[i];
			pos[i] = new Godot.Vector4(lampAt.X, lampAt.Y, lampAt.Z, range);
			col[i] = new Godot.Vector4(color.R, color.G, color.B, energy);
		}
		foreach (ShaderMaterial mat in ArtMaterials.Palette)
		{
			mat.SetShaderParameter("lamp_pos", pos);
			mat.SetShaderParameter("lamp_col", col);
			mat.SetShaderParameter("lamp_count", n);
		}
		// Stores the count actually sent, so a later empty call clears lamps that are still lit
		// but returns early once none are lit.
		_lampsShown = n;
	}

	// --- props along the road, each shown only in the shots that name it --------------

	/// <summary>Where a prop stands on the road: how far along, which lane across, and how high up.</summary>
	public delegate Godot.Vector3 RoadPoint(float along, float lane, float up);

	/// <summary>The doors that swing, with the start and end of their swing in the film's clock.</summary>
	private readonly List<(Node3D node, float t0, float t1)> _doors = new();
	private readonly List<(Node3D node, float phase)> _flags = new();

	private readonly List<(Node3D cone, MeshInstance3D disc, float dist)> _lights = new();

	private readonly List<(Node3D node, HashSet<string> only)> _onlyIn = new();

	private int _lampsShown = -1;

	private void Lighthouse(FilmProp p, RoadPoint place)
	{
		var at = place(p.Along, p.Lanes[0], p.Up);
		float height = 22f * p.Scale, radius = height * 0.11f;
		var m = new ArtMesh();
		Towers.Lighthouse(m, Vector3.Zero, height, 0.4f);
		Add(m, at);
		// The lamp sits at 82% of the tower's height plus 1.1, moved out past the tower's radius
		// along -Z so the beams begin outside the wall.
		var lamp = at + new Godot.Vector3(0, height * 0.82f + 1.1f, -(radius + 0.6f));
		var head = new Node3D { Position = lamp };
		AddChild(head);
		float reach = 90f * p.Scale;
		// Two beams back to back, the second fainter and narrower; each a wide soft cone around a tight bright one.
		foreach (var (yaw, strength, spread) in new[] { (0f, 1f, 1f), (MathF.PI, 0.45f, 0.8f) })
		{
			var arm = new Node3D { Rotation = new Godot.Vector3(0, yaw, 0) };
			head.AddChild(arm);
			foreach (var (r, glow) in new[] { (13f, 0.55f), (4.5f, 1f) })
				arm.AddChild(new MeshInstance3D
				{
					Mesh = new CylinderMesh
					{
						TopRadius = 0.4f * p.Scale, BottomRadius = r * p.Scale * spread, Height = reach,
						RadialSegments = 24, Rings = 1, CapTop = false, CapBottom = false,
					},
					Rotation = new Godot.Vector3(MathF.PI / 2, 0, 0),
					Position = new Godot.Vector3(0, 0, -reach / 2),
					MaterialOverride = BeamLight(strength * glow),
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				});
		}
		var glare = new MeshInstance3D
		{
			Mesh = new QuadMesh { Size = Godot.Vector2.One }, Position = lamp,
			MaterialOverride = FilmEffects.Glare(), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		AddChild(glare);
		// The size is the glare's base scale; Beams multiplies it by the flare.
		_lights.Add((head, glare, 5f * p.Scale));
	}

	// Turns the lighthouse beams toward a point, or sweeps them round, and swells the glare
	// when a beam faces the camera.
	public void Beams(Godot.Vector3? toward, double t, Camera3D camera)
	{
		foreach (var (head, glare, size) in _lights)
		{
			// LookAt fails when the target sits on the head, so any target within 0.1 units falls
			// back to the sweep.
			if (toward is { } target && (target - head.GlobalPosition).LengthSquared() > 0.01f)
				head.LookAt(target, Godot.Vector3.Up);
			else
				head.Rotation = new Godot.Vector3(-0.05f, -(float)t * 0.9f, 0);
			var fwd = -head.GlobalTransform.Basis.Z;
			var toCamera = (camera.GlobalPosition - head.GlobalPosition).Normalized();
			float facing = Mathf.Max(0f, fwd.Dot(toCamera));
			float behind = Mathf.Max(0f, -fwd.Dot(toCamera));
			// The 24th power keeps the flare close to zero unless the beam points almost straight
			// at the camera or straight away from it; the fainter back beam gets a smaller boost.
			float flare = Mathf.Pow(facing, 24f) * 7f + Mathf.Pow(behind, 24f) * 2.5f;
			glare.Scale = Godot.Vector3.One * size * (1f + flare);
			// The glare is pushed toward the camera so it draws in front of the lamp head rather
			// than cutting through it.
			glare.GlobalPosition = head.GlobalPosition + toCamera * size * 0.7f;
		}
	}

	// An additive beam: brightest along its axis and near its source, fading along its length.
	private static ShaderMaterial BeamLight(float strength)
	{
		var material = new ShaderMaterial
		{
			Shader = new Shader
			{
				Code = """
					shader_type spatial;
					render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled;
					uniform vec3 tint : source_color = vec3(1.0, 0.93, 0.72);
					uniform float strength = 1.0;
					void fragment() {
					    float along = clamp(UV.y, 0.0, 1.0);
					    float core = pow(abs(dot(normalize(NORMAL), normalize(VIEW))), 2.0);
					    float fade = pow(1.0 - along, 1.6) * smoothstep(0.0, 0.03, along);
					    float a = strength * 0.75 * core * fade;
					    ALBEDO = tint * a;
					    ALPHA = a;
					}
					""",
			},
		};
		material.SetShaderParameter("strength", strength);
		return material;
	}

	public void RoadProps(IEnumerable<FilmProp> props, RoadPoint place)
	{
		foreach (var p in props)
		{
			// The count taken before the prop is built marks where its nodes begin; every child
			// added from here on belongs to this prop and gets the same shot list.
			int before = GetChildCount();
			switch (p.Kind)
			{
				case "house": TrainersHouse(p, place); break;
				case "grove": Farmland(p, place); break;
				case "crystals": CrystalRows(p, place); break;
				case "floes": Floes(p, place); break;
				case "ramp": Ramp(p, place); break;
				case "flags": Flags(p, place); break;
				case "plateau": FarPlateau(p, place); break;
				case "league": LeagueOnTheRidge(p, place); break;
				case "lighthouse": Lighthouse(p, place); break;
				// An unknown kind builds nothing, and continue skips the shot bookkeeping as well,
				// so no earlier node is tagged by mistake.
				default: continue; // unknown kind: nothing to build
			}
			// A prop that names its shots is shown only in them; the rest stay.
			if (p.Shots.Length != 0)
			{
				// One set is shared by all of a prop's nodes, so they always show and hide
				// together.
				var only = new HashSet<string>(p.Shots);
				for (int i = before; i < GetChildCount(); i++)
					if (GetChild(i) is Node3D n) _onlyIn.Add((n, only));
			}
		}
	}

	/// <summary>
	/// A shot that no prop names hides every prop that has a shot list; props without a list keep
	/// whatever visibility they already have.
	/// </summary>
	public void ShowFor(string shot)
	{
		foreach (var (node, only) in _onlyIn)
			node.Visible = only.Contains(shot);
	}

	// --- animation: door swings and flag flutters, in the film's clock ---

	public void Animate(double t)
	{
		foreach (var (node, t0, t1) in _doors)
		{
			// The 0.01 floor keeps a door whose end time equals or precedes its start from
			// dividing by zero; such a door snaps open at t0.
			float f = Mathf.Clamp((float)((t - t0) / System.Math.Max(0.01, t1 - t0)), 0f, 1f);
			// A cubic ease-out: at f = 0.5 the door is already 87.5% open, so it moves fast at
			// first and slows as it reaches the end.
			float ease = 1 - (1 - f) * (1 - f) * (1 - f);                 // it swings open, it doesn't land there
			float open = 100f * ease;
			// A small bounce back once it is open, dying away.
			if (t > t1) open -= 9f * Mathf.Exp(-(float)(t - t1) * 7f) * Mathf.Abs(Mathf.Sin((float)(t - t1) * 22f));
			// Negative yaw swings the door about its hinge node; positions and meshes are left
			// alone.
			node.Rotation = new Godot.Vector3(0, -Mathf.DegToRad(open), 0);
		}
		foreach (var (node, phase) in _flags)
			node.Rotation = new Godot.Vector3(0,
				Mathf.DegToRad(28f * Mathf.Sin((float)t * 3.1f + phase) + 10f * Mathf.Sin((float)t * 7.3f + 2f * phase)), 0);
	}

	private static Vector3 V(Godot.Vector3 v) => new(v.X, v.Y, v.Z);

	private void TrainersHouse(FilmProp p, RoadPoint place)
	{
		var at = place(p.Along, p.Lanes[0], 0);
		// Its own coordinates, the origin at the near corner, with the position its placement.
		var m = new ArtMesh();
		var ply = m.Surf("wall");
		var wood = m.Surf("wood");
		// Footings, run down into the ground under it.
		Cube(m.Surf("footing"), new Vector3(-3.48f, -3f, -0.08f), new Vector3(0.08f, 0.22f, 4.28f));
		// The walls.
		Cube(ply, new Vector3(-3.4f, 0.22f, 0), new Vector3(0, 2.1f, 4.2f));
		// The dark doorway and its frame.
		Cube(m.Surf("film_dark"), new Vector3(-1.05f, 0.22f, -0.02f), new Vector3(-0.2f, 1.77f, 0.05f));
		Cube(wood, new Vector3(-1.15f, 0.22f, -0.07f), new Vector3(-1.05f, 1.87f, 0.02f));
		Cube(wood, new Vector3(-0.2f, 0.22f, -0.07f), new Vector3(-0.1f, 1.87f, 0.02f));
		Cube(wood, new Vector3(-1.15f, 1.77f, -0.07f), new Vector3(-0.1f, 1.89f, 0.02f));
		// The doorstep.
		Cube(m.Surf("stone"), new Vector3(-1.2f, -0.2f, -0.45f), new Vector3(-0.05f, 0.12f, 0));
		// A window on the front and on each side.
		var nx = Vector3.UnitX;
		var nz = Vector3.UnitZ;
		Buildings.Panel(m.Surf("frame"), new Vector3(-2.3f, 0.75f, -0.01f), -nx, 1.17f, 1, 0.5f, 0.5f);
		Buildings.Panel(m.Surf("frame"), new Vector3(0.01f, 0.75f, 2.1f), -nz, 1.17f, 1, 0.5f, 0.5f);
		Buildings.Panel(m.Surf("frame"), new Vector3(-3.41f, 0.75f, 2.1f), nz, 1.17f, 1, 0.5f, 0.5f);
		// The hipped roof, and the chimney through it.
		Buildings.HipRoof(m.Surf("roof_red"), new Vector3(-1.7f, 2.1f, 2.1f), 3.4f, 4.2f, 1.35f, 0.3f, 0.5f);
		Cube(m.Surf("brick"), new Vector3(-2.8f, 2.6f, 2.73f), new Vector3(-2.3f, 4f, 3.23f));
		Add(m, at);
		// The door, its own mesh on its own node so it can swing on its hinge.
		var slab = new ArtMesh();
		Cube(slab.Surf("wood"), new Vector3(-0.85f, 0, -0.06f), new Vector3(0, 1.55f, 0));
		Buildings.Panel(slab.Surf("door"), new Vector3(-0.425f, 0, -0.065f), -Vector3.UnitX, 0.85f, 1.55f, 0.5f, 0);
		Buildings.Panel(slab.Surf("door"), new Vector3(-0.425f, 0, 0.005f), Vector3.UnitX, 0.85f, 1.55f, 0.4f, 0);
		var hinge = new Node3D { Position = at + new Godot.Vector3(-0.2f, 0.22f, -0.01f) };
		AddChild(hinge);
		hinge.AddChild(new MeshInstance3D { Mesh = slab.ToArrayMesh(Mat) });
		if (p.Open.Length == 2) _doors.Add((hinge, p.Open[0], p.Open[1]));
	}

	private void Farmland(FilmProp p, RoadPoint place)
	{
		var rng = new Rng(p.Seed);
		var origin = place(p.Along, p.Lanes[0], 0);
		var m = new ArtMesh();
		Vector3 Local(float a, float r)
		{
			// The height is taken no further out than the flank's foot, so what stands
			// beyond it sits on the same ground.
			var w = place(a, r, 0);
			// Hedges and trees further out than FlankFoot take their height from FlankFoot, so
			// they sit level rather than following the road's cross slope.
			return new Vector3(w.X - origin.X, place(a, System.Math.Min(r, FlankFoot), 0).Y - origin.Y, w.Z - origin.Z);
		}
		// A field cell is 70/30 units wide, so a row of plots spans 70 units along the road.
		const float cw = 70f / 30f;
		// A tree: now and then a pine, mostly an oak.
		void Tree(float a, float r, int i)
		{
			var t = rng.Next() < 0.3 ? Trees.Pine(i + 3, 6, rng.Uniform(3.6f, 5.0), 1.4f) : Trees.Oak(i + 1, rng.Uniform(1.0, 1.4f), 1f);
			m.Merge(t, Local(a, r), rng.Uniform(0, 6), 1f);
		}
		float l = p.Lanes[0], rr = p.Lanes[1];
		// Plots between the hedge rows, and a tree or two now and then.
		int rc = 0;
		for (float az = p.Along; az < p.To; az += 30 * cw)
			for (float rz = 52.5f; rz < rr; rz += 26)
			{
				var near = Local(az, rz);
				if (rng.Next() < 0.85) Fences.Hedge(m.Surf("hedge"), near.X, near.X + 12.5f * cw, near.Z, _ => near.Y, rng, miss: 0.9f);
				if (rng.Next() < 0.7)
				{
					var side = new ArtMesh();
					Fences.Hedge(side.Surf("hedge"), 0, 26, 0, _ => 0, rng, miss: 0.9f);
					m.Merge(side, near, -MathF.PI / 2, 1f);
				}
				for (int i = rng.Int(0, 3); i > 0; i--) Tree(az + rng.Uniform(0, 70), rz, rc++);
			}
		// At least one tree group is placed, even when Count is 0.
		for (int i = 0; i < System.Math.Max(p.Count, 1); i++)
		{
			float a = rng.Uniform(p.Along, p.To), r = rng.Uniform(l, rr);
			int n = rng.Next() < 0.35 ? rng.Int(3, 7) : 1;
			for (int j = 0; j < n; j++)
			{
				float er = r + (n > 1 ? rng.Uniform(-4, 4) : 0);
				// Trees in a group that would fall inside the near lane are dropped.
				if (er < l) continue;
				Tree(a + (n > 1 ? rng.Uniform(-9, 9) : 0), er, rc++);
			}
		}
		Add(m, origin);
	}

	private void CrystalRows(FilmProp p, RoadPoint place)
	{
		var rng = new Rng(p.Seed);
		var origin = place(p.Along, p.Lanes[0], 0);
		var m = new ArtMesh();
		// With Count 0 or less, one step covers the whole span; each later step varies ±30%, so
		// the rows stay loose.
		float step = (p.To - p.Along) / System.Math.Max(1, p.Count);
		foreach (float lane in p.Lanes)
			for (float a = p.Along + rng.Uniform(0, step); a < p.To; a += step * rng.Uniform(0.7f, 1.3f))
			{
				var at = place(a, lane + rng.Uniform(-0.6f, 0.6f), 0);
				Crystals.Cluster(m.Surf("crystal"), rng, V(at - origin), rng.Int(3, 7),
					rng.Uniform(0.5f, 1.1f) * p.Up);
			}
		Add(m, origin, shadows: false);
	}

	private void Floes(FilmProp p, RoadPoint place)
	{
		var rng = new Rng(p.Seed);
		var origin = place(p.Along, p.Lanes[0], 0);
		var m = new ArtMesh();
		float step = (p.To - p.Along) / System.Math.Max(1, p.Count);
		foreach (float lane in p.Lanes)
			for (float a = p.Along + rng.Uniform(0, step); a < p.To; a += step * rng.Uniform(0.6f, 1.4f))
			{
				var at = place(a, lane + rng.Uniform(-0.8f, 0.8f), p.Up);
				Rocks.Rock(m.Surf("stone_ice"), p.Seed * 100 + (int)a, rng.Uniform(0.5, 1.2f), 0.28f,
					at: V(at - origin), sink: 0.2f,
					stretch: rng.Uniform(1f, 1.6f));
			}
		Add(m, origin);
	}

	// --- the second film's set pieces ---

	private void Ramp(FilmProp p, RoadPoint place)
	{
		var origin = place(p.Along, p.Lanes[0], 0);
		Vector3 P(float a, float w, float up) => V(place(a, w, up) - origin);
		var m = new ArtMesh();
		float l = p.Lanes[0], r = p.Lanes[1];
		var board = m.Surf("boards");
		for (int i = 0; i < 8; i++)
		{
			float f0 = i / 8f, f1 = (i + 1) / 8f;
			float a0 = Mathf.Lerp(p.Along, p.To, f0), a1 = Mathf.Lerp(p.Along, p.To, f1);
			// Height grows with the square of the fraction, so it is 1/4 of Up at the halfway
			// point and all of it at the end.
			float u0 = p.Up * f0 * f0, u1 = p.Up * f1 * f1; // the deck curves up, steeper toward its end
			// The deck, a facet per plank, alternately shaded.
			TorsaTec.Art.Geometry.Shapes.Facet(board, new[]
			{
				P(a0, l, u0), P(a0, r, u0), P(a1, r, u1), P(a1, l, u1),
			}, tone: 0.55f - 0.04f * (i % 2));
		}
		// The two rails along its edges, and the posts holding them.
		var wood = m.Surf("wood");
		foreach (float w in new[] { l, r })
		{
			for (int i = 0; i < 8; i++)
			{
				float f0 = i / 8f, f1 = (i + 1) / 8f;
				TorsaTec.Art.Geometry.Shapes.Beam(wood, P(Mathf.Lerp(p.Along, p.To, f0), w, p.Up * f0 * f0 + 0.12f),
					P(Mathf.Lerp(p.Along, p.To, f1), w, p.Up * f1 * f1 + 0.12f), 0.18f, 0.24f);
			}
			foreach (float h in new[] { 0.55f, 1f })
				TorsaTec.Art.Geometry.Shapes.Beam(wood, P(Mathf.Lerp(p.Along, p.To, h), w, -1.5f),
					P(Mathf.Lerp(p.Along, p.To, h), w, p.Up * h * h), 0.2f, 0.2f);
		}
		// The end cap.
		TorsaTec.Art.Geometry.Shapes.Beam(wood, P(p.To, l, p.Up), P(p.To, r, p.Up), 0.16f, 0.16f);
		// Two chevrons of yellow paint along the run.
		var paint = m.Surf("paint_yellow");
		float cu = (l + r) / 2f;
		foreach (float t in new[] { 0.35f, 0.65f })
		{
			float a = Mathf.Lerp(p.Along, p.To, t), u = p.Up * t * t + 0.03f;
			TorsaTec.Art.Geometry.Shapes.Beam(paint, P(a - 1.2f, l + 0.6f, u), P(a, cu, u + 0.1f), 0.2f, 0.02f);
			TorsaTec.Art.Geometry.Shapes.Beam(paint, P(a - 1.2f, r - 0.6f, u), P(a, cu, u + 0.1f), 0.2f, 0.02f);
		}
		Add(m, origin);
	}

	// The league on a far plateau, big against the eyeline.
	private void FarPlateau(FilmProp p, RoadPoint place)
	{
		var from = place(p.From[0], p.From[1], p.From[2]);
		var toward = place(p.Toward[0], p.Toward[1], p.Toward[2]) - from;
		var fwd = new Godot.Vector3(toward.X, 0, toward.Z).Normalized();
		var side = new Godot.Vector3(-fwd.Z, 0, fwd.X);
		// Ground height is taken at the viewpoint at no height above it, so the plateau stands on
		// the road's level, not the camera's.
		float hg = place(p.From[0], p.From[1], 0).Y;
		var at = from + fwd * p.Reach + side * p.Side;
		at.Y = hg;
		float s = p.Scale;
		var m = new ArtMesh();
		float top = 30f * s; // the plateau's own deck height
		var cliff = m.Surf("cliff");
		var widths = new[] { 1f, 0.93f, 0.8f, 0.72f };
		var heights = new[] { -90f * s, -20f * s, top * 0.7f, top };
		TorsaTec.Art.Geometry.Shapes.Tube(cliff, heights.Select(y => new Vector3(0, y, 0)).ToArray(),
			widths.Select(w => 95f * s * w).ToArray(), 11);
		TorsaTec.Art.Geometry.Shapes.Disc(m.Surf("turf"), new Vector3(0, top, 0), Vector3.UnitY, 95f * s * 0.72f, 11);
		// The back-to-back league pair on its deck, at four times the set's scale.
		float yaw = MathF.Atan2(-fwd.X, -fwd.Z);
		var league = new ArtMesh();
		Towers.IndigoLeague(league, Vector3.Zero, 12f, 9f, 0.4f);
		// The league is turned to face back along fwd, toward the viewpoint.
		m.Merge(league, new Vector3(0, top, 0), yaw, 4f * s);
		// A tower each side, and a dome between and in front of them.
		var side_ = new Vector3(side.X, 0, side.Z);
		var across = new Vector3(fwd.X, 0, fwd.Z);
		foreach (int k in new[] { -1, 1 })
		{
			var gate = new Vector3(0, top, 0) + side_ * (k * 34 * s) + across * (6f * s);
			TorsaTec.Art.Geometry.Shapes.Tube(m.Surf("wall_white"), new[] { gate, gate + new Vector3(0, 46f * s, 0) }, new[] { 4.5f * s, 3.6f * s }, 8);
			TorsaTec.Art.Geometry.Shapes.Tube(m.Surf("roof_red"), new[] { gate + new Vector3(0, 46f * s, 0), gate + new Vector3(0, 60f * s, 0) }, new[] { 5f * s, 0.2f * s }, 8);
		}
		TorsaTec.Art.Geometry.Shapes.Icosphere(m.Surf("roof_blue"), new Vector3(0, top + 30f * s, 0) + across * (22f * s), 16f * s, 0.6f, 0, 1, 0.8f, 0, null, flat: true);
		Add(m, at, shadows: false);
	}

	// The league on the summit: lit panels on its face, and two masts with a glowing head
	// each, off to either side.
	private void LeagueOnTheRidge(FilmProp p, RoadPoint place)
	{
		var at = place(p.Along, p.Lanes[0], p.Up);
		float s = p.Scale;
		var m = new ArtMesh();
		var league = new ArtMesh();
		Towers.IndigoLeague(league, Vector3.Zero, 12f, 9f, 0.4f);
		m.Merge(league, Vector3.Zero, -MathF.PI / 2, s);
		// Two rows of lit panels, the lower row broken by the lit doorway.
		var lit = m.Surf("film_glow");
		float front = -0.15f;
		for (int tier = 0; tier < 2; tier++)
			for (int i = -4; i <= 4; i++)
			{
				// The three middle panels of the lower row are left out to make room for the lit
				// doorway.
				if (tier == 0 && System.Math.Abs(i) <= 1) continue;
				float lane = i * 1.25f * s, y = (1f + tier * 1.6f) * s;
				TorsaTec.Art.Geometry.Shapes.Box(lit, new Vector3(front * s - 0.05f, y, lane), Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, 0.04f, 0.35f * s, 0.3f * s);
			}
		TorsaTec.Art.Geometry.Shapes.Box(lit, new Vector3(front * s - 0.05f, 0.75f * s, 0), Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, 0.04f, 0.75f * s, 1.1f * s);
		foreach (int k in new[] { -1, 1 })
		{
			var post = new Vector3(6f * s, 0, k * 11 * s);
			TorsaTec.Art.Geometry.Shapes.Tube(m.Surf("metal"), new[] { post, post + new Vector3(0, 13f * s, 0) }, new[] { 0.25f * s, 0.18f * s }, 6);
			TorsaTec.Art.Geometry.Shapes.Box(lit, post + new Vector3(0, 13.6f * s, 0), Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, 0.3f * s, 0.8f * s, 1.6f * s);
			// The lamp's glare spilling past it, on a quad of its own.
			var glare = new MeshInstance3D { Mesh = new QuadMesh { Size = new Godot.Vector2(8f * s, 8f * s) }, Position = at + new Godot.Vector3(5.4f * s, 13.6f * s, k * 11 * s) };
			glare.MaterialOverride = FilmEffects.Glare(); glare.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			AddChild(glare);
		}
		Add(m, at, shadows: false);
	}

	private void Flags(FilmProp p, RoadPoint place)
	{
		var rng = new Rng(p.Seed);
		string[] pal = { "awning_red", "paint_yellow", "awning_blue", "wall_white" };
		for (int i = 0; i < p.Count; i++)
		{
			float a = rng.Uniform(p.Along, p.To), r = rng.Uniform(p.Lanes[0], p.Lanes[1]);
			var at = place(a, r, 0);
			// Staffs further across from the first lane are taller, 0.3 per unit; with ±10%
			// randomness so the row is uneven.
			float h = (p.Up + 0.3f * MathF.Abs(r - p.Lanes[0])) * rng.Uniform(0.9f, 1.1f);
			// The flag rides its own node, so it can flutter where the staff stays.
			var staff = new ArtMesh();
			TorsaTec.Art.Geometry.Shapes.Tube(staff.Surf("wood"), new[] { new Vector3(0, -1.2f, 0), new Vector3(0, h, 0) }, new[] { 0.035f, 0.03f }, 5);
			Add(staff, at, shadows: false);
			var cloth = new ArtMesh();
			var mat = cloth.Surf(pal[i % pal.Length]);
			float wd = rng.Uniform(1.2f, 1.7f), ht = wd * 0.6f;
			var hoist = new Vector3(0, 0, 0);
			var fly = new Vector3(0, -ht, 0);
			var tip = new Vector3(wd, -ht / 2, 0);
			TorsaTec.Art.Geometry.Shapes.Facet(mat, new[] { hoist, fly, tip }, tone: 0.55f);
			// The same triangle is laid again with opposite winding, so the flag shows from both
			// sides.
			TorsaTec.Art.Geometry.Shapes.Facet(mat, new[] { fly, hoist, tip }, tone: 0.5f);
			var node = new Node3D { Position = at + new Godot.Vector3(0, h, 0) };
			AddChild(node);
			node.AddChild(new MeshInstance3D { Mesh = cloth.ToArrayMesh(Mat), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
			_flags.Add((node, rng.Uniform(0, 6.3f)));
		}
	}
}
