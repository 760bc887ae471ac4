using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;

namespace TorsaTec.Game;

/// <summary>
/// One wearer's worn colour effects, ready to paint. The body shader layers
/// the skin's cycle, aurora, holo and sheen in their turn. It then applies
/// the shimmer, ghost and glitch warps, each at the strength the wearer's
/// moments give it.
/// </summary>
public sealed class SkinFx
{
	public readonly Skin Skin;
	public readonly SkinParts Parts;
	public readonly bool Reduced;
	public readonly SkinEffect[] Particles;
	public readonly SkinEffect[] Effects;

	private readonly SkinEffect _cycle, _aurora, _holo, _sheen, _shimmer, _ghost, _glitch;
	private readonly int _cycleParts, _auroraParts;
	private readonly Color[] _cycleTable;
	private readonly float _cycleScale;
	private readonly Dictionary<string, int> _turn;
	private ImageTexture _cycleTexture;

	public SkinMoments Moments { get; set; }

	/// <summary>The pose being shown, where a worn skin is putting on a show.
	/// An effect `during` a pose plays only in that pose. Null outside a
	/// show.</summary>
	public string Pose { get; set; }

	/// <summary>The scale for a show-beat effect this moment. 1 means
	/// unscaled.</summary>
	public float Beat { get; set; } = 1f;

	public SkinFx(Skin skin, SkinParts parts, bool reduced, SkinEffect[] effects)
	{
		Skin = skin;
		Parts = parts;
		Reduced = reduced;

		Particles = effects;
		Effects = effects.Where(e => !e.Body).ToArray();
		// A worn skin's own effects, by kind.
		SkinEffect EffectOf(string kind) => effects.FirstOrDefault(e => e.Kind == kind);
		_cycle = EffectOf("cycle");
		_aurora = EffectOf("aurora");
		_holo = EffectOf("holo");
		_sheen = EffectOf("sheen");
		_shimmer = EffectOf("shimmer");
		_ghost = EffectOf("ghost");
		_glitch = EffectOf("glitch");

		_cycleParts = _cycle == null ? 0 : Mask(_cycle.From);
		_auroraParts = _aurora == null ? 0 : Mask(_aurora.From);
		float wave = (float)(_cycle?.Wave ?? 0);
		// A wave below 0.01 counts as unset, and the shader's own band scale (0.5) stands instead;
		// a wave runs ten bands to one, so the default wave of 0.05 gives that same 0.5.
		_cycleScale = wave >= 0.01f ? wave * 10f : 0.5f;
		var ramp = _cycle?.Ramp;
		// A ramp with fewer than two colours has nothing to blend, so the table stays empty and
		// LoopTable is never called with it.
		_cycleTable = ramp?.Length >= 2 ? LoopTable(ramp) : [];

		_turn = new Dictionary<string, int>();
		// An effect kind's slot in SkinEffect.Blends is its turn in the shader's layering loop. A
		// kind not in Blends gets -1 from Turn and never plays.
		for (int slot = 0; slot < SkinEffect.Blends.Length; slot++)
		{
			_turn[SkinEffect.Blends[slot]] = slot;
		}
	}

	public bool Reacts => Effects.Any(e => e.Changes);

	/// <summary>The gentle setting. It turns the warps off and softens the
	/// other effects.</summary>
	public bool Gentle { get; set; }

	/// <summary>How strong an effect is this moment. It is 0 for no effect,
	/// for a warp in gentle mode, or outside the effect's `during` pose.
	/// Otherwise it is the effect's live value, scaled by the show beat and
	/// softened in gentle mode.</summary>
	public float Live(SkinEffect e) => e != null && !(Gentle && e.Kind is "shimmer" or "ghost" or "glitch") && (e.During == null || Pose == null || e.During == Pose)
		? (float)e.Live(Moments) * (e.Beat && !Reduced ? Beat : 1f) * (Gentle && e.Kind != "aura" ? 0.6f : 1f)
		: 0f;

	/// <summary>Overrides the enabled and reduced settings, for a preview;
	/// null to follow them.</summary>
	public static (bool, bool)? Preview { get; set; }
	/// <summary>
	/// While Preview is set, it takes the place of the SpeedFx settings for both values.
	/// </summary>
	private static bool Enabled => Preview?.Item1 ?? SpeedFx.Enabled;
	private static bool ReducedNow => Preview?.Item2 ?? SpeedFx.Reduced;

	/// <summary>A sprite's colour effects for a picture. It is null where
	/// none play.</summary>
	public static SkinFx For(Skin skin, string sprite, string picture = "race")
	{
		// A skin with no part map for this sprite has nothing to mask its effects with, so it gets
		// no effects object at all.
		if (skin == null || !Enabled || (SkinArt.Parts(sprite) is not { } parts))
		{
			return null;
		}
		var effects = skin.Effects
			.Where(e => e.Where.Length == 0 || e.Where.Contains(picture))
			.ToArray();
		return effects.Length > 0 ? new SkinFx(skin, parts, ReducedNow, effects) : null;
	}

	public bool HasBody =>
		_cycleParts != 0 || _auroraParts != 0 || _holo != null || _sheen != null
		|| _shimmer != null || _ghost != null || _glitch != null;

	private int Turn(string kind) => _turn.TryGetValue(kind, out int turn) ? turn : -1;

	/// <summary>
	/// An unknown or missing blend name gives index -1, which is raised to 0, the first blend mode.
	/// </summary>
	private static int BlendMode(SkinEffect e) => Math.Max(0, Array.IndexOf(SkinEffect.BlendModes, e?.Blend));

	// A bit for each of the sprite's parts that is named, or for every part
	// when no names are given.
	private int Mask(string[] names)
	{
		int mask = 0;
		foreach (var part in Parts.Parts)
		{
			// Parts at index 31 and above get no bit, since 1 << 31 would set the sign bit. The
			// shader's in_parts keeps the same 31-part limit.
			if (part.Index < 31 && (names.Length == 0 || names.Contains(part.Name)))
			{
				mask |= 1 << part.Index;
			}
		}
		return mask;
	}

	/// <summary>A colour layer's red, read as its part slot.</summary>
	private static bool InParts(int mask, byte red) => red > 0 && red <= 31 && ((mask >> (red - 1)) & 1) == 1;

	// A loop table, built once. The ramp's colours are blended in Lab, and
	// the last one blends back to the first so the cycle never jumps. The
	// shader samples it with repeat on.
	private const int Width = 64;

	private static Color[] LoopTable(uint[] ramp)
	{
		var lab = ramp.Select(SkinColour.Lab).ToArray();
		var table = new Color[Width];
		for (int i = 0; i < Width; i++)
		{
			// t spreads the ramp's entries evenly over the table: with 4 colours and Width 64, i =
			// 16 gives t = 1.0, so entry 16 is exactly the second colour, and i = 8 is halfway
			// between the first two.
			double t = (double)i / Width * lab.Length;
			double f = t - Math.Floor(t);
			var a = lab[(int)t];
			// Wrapping to entry 0 after the last colour closes the loop, so the table ends heading
			// back to where it starts and a repeating sample never jumps.
			var b = lab[((int)t + 1) % lab.Length];
			var s = (a.Item1 + (b.Item1 - a.Item1) * f, a.Item2 + (b.Item2 - a.Item2) * f, a.Item3 + (b.Item3 - a.Item3) * f);
			table[i] = ColorOf(SkinColour.FromLab(s.Item1, s.Item2, s.Item3));
		}
		return table;
	}

	public static Color ColorOf(uint rgb) => Color.Color8((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

	// One shared shader for the whole body, compiled once. The picture's fx
	// map, the cycle's table and the aurora's hue pair are its parameters.
	private static Shader _shader;

	/// <summary>
	/// The shader is built on first use and shared by every material. Each material keeps its own
	/// parameter values.
	/// </summary>
	private static Shader BodyShader => _shader ??= new Shader
	{
		Code = """
			shader_type canvas_item;
			uniform sampler2D fx_map : filter_nearest;
			uniform sampler2D cycle_table : filter_nearest, repeat_enable;
			uniform vec2 origin;
			uniform vec2 frame_size = vec2(32.0);
			uniform float time;
			uniform int cycle_parts = 0;
			uniform float cycle_speed = 0.45;
			uniform float cycle_wave = 0.05;
			uniform float cycle_scale = 0.5;
			uniform int aurora_parts = 0;
			uniform vec2 aurora_hues = vec2(150.0, 300.0);
			uniform vec3 sheen_color = vec3(1.0);
			// The colour effects' turns (-1 off), strengths, blends (mix, add, multiply, screen) and paces.
			uniform ivec4 turn = ivec4(-1);
			uniform vec4 strength = vec4(1.0);
			uniform ivec4 blend = ivec4(0);
			uniform vec4 pace = vec4(1.0);
			// Shimmer, ghost and glitch: strength (0 off) and pace.
			uniform vec3 warp_strength = vec3(0.0);
			uniform vec3 warp_pace = vec3(1.0);

			const float BAYER[16] = float[](0., 8., 2., 10., 12., 4., 14., 6., 3., 11., 1., 9., 15., 7., 13., 5.);

			float lin(float c) { return c > 0.04045 ? pow((c + 0.055) / 1.055, 2.4) : c / 12.92; }
			float gam(float c) { c = clamp(c, 0.0, 1.0); return c > 0.0031308 ? 1.055 * pow(c, 1.0 / 2.4) - 0.055 : 12.92 * c; }
			vec3 to_lch(vec3 c) {
				vec3 l = vec3(lin(c.r), lin(c.g), lin(c.b));
				vec3 m = pow(max(vec3(
					0.4122214708 * l.r + 0.5363325363 * l.g + 0.0514459929 * l.b,
					0.2119034982 * l.r + 0.6806995451 * l.g + 0.1073969566 * l.b,
					0.0883024619 * l.r + 0.2817188376 * l.g + 0.6299787005 * l.b), vec3(0.0)), vec3(1.0 / 3.0));
				float A = 1.9779984951 * m.x - 2.4285922050 * m.y + 0.4505937099 * m.z;
				float B = 0.0259040371 * m.x + 0.7827717662 * m.y - 0.8086757660 * m.z;
				return vec3(0.2104542553 * m.x + 0.7936177850 * m.y - 0.0040720468 * m.z, length(vec2(A, B)), degrees(atan(B, A)));
			}
			vec3 from_lch(float L, float C, float h) {
				vec3 rgb = vec3(0.0);
				for (int i = 0; i < 12; i++) {
					float A = C * cos(radians(h)), B = C * sin(radians(h));
					vec3 m = vec3(L + 0.3963377774 * A + 0.2158037573 * B, L - 0.1055613458 * A - 0.0638541728 * B, L - 0.0894841775 * A - 1.2914855480 * B);
					m = m * m * m;
					rgb = vec3(4.0767416621 * m.x - 3.3077115913 * m.y + 0.2309699292 * m.z,
					           -1.2684380046 * m.x + 2.6097574011 * m.y - 0.3413193965 * m.z,
					           -0.0041960863 * m.x - 0.7034186147 * m.y + 1.7076147010 * m.z);
					if (all(greaterThanEqual(rgb, vec3(-0.001))) && all(lessThanEqual(rgb, vec3(1.001)))) break;
					C *= 0.8;
				}
				return vec3(gam(rgb.r), gam(rgb.g), gam(rgb.b));
			}
			float hash(float n) { return fract(sin(n * 12.9898) * 43758.5453); }
			bool in_parts(int mask, float red) { int i = int(red * 255.0 + 0.5) - 1; return i >= 0 && i < 31 && ((mask >> i) & 1) == 1; }
			vec3 lay(vec3 base, vec3 over, int mode, float amount) {
				vec3 b = mode == 1 ? min(base + over, vec3(1.0)) : mode == 2 ? base * over : mode == 3 ? 1.0 - (1.0 - base) * (1.0 - over) : over;
				return mix(base, b, amount);
			}

			void fragment() {
				vec2 px = TEXTURE_PIXEL_SIZE;
				vec2 texel = floor(UV / px);
				vec2 local = texel - origin;
				float shift = 0.0;
				bool swap = false;
				if (warp_strength.x > 0.0 && hash(local.y * 1.7 + 3.1) < warp_strength.x) shift += round(sin(local.y * 0.7 + time * warp_pace.x * 8.0) * 0.6);
				if (warp_strength.z > 0.0) {
					float tick = floor(time * warp_pace.z * 10.0);
					if (hash(tick * 7.919 + 1.3) < 0.32 * warp_strength.z) {
						float bands = 1.0 + floor(hash(tick + 0.5) * 3.0);
						for (int j = 0; j < 3; j++) {
							float f = float(j);
							if (f >= bands) break;
							float y0 = floor(hash(tick * 3.1 + f) * frame_size.y), n = 1.0 + floor(hash(tick * 5.7 + f) * 4.0);
							if (local.y >= y0 && local.y < y0 + n) {
								shift += round((hash(tick * 9.3 + f) - 0.5) * 8.0);
								swap = hash(tick * 2.2 + f) < 0.5;
							}
						}
					}
				}
				vec2 from = texel - vec2(shift, 0.0);
				vec4 c = vec4(0.0), fx = vec4(0.0);
				if (from.x >= origin.x && from.x < origin.x + frame_size.x) {
					vec2 uv = (from + 0.5) * px;
					c = texture(TEXTURE, uv);
					fx = texture(fx_map, uv);
				}
				vec2 at = from - origin;
				if (c.a > 0.5 && fx.a > 0.5) {
					bool line = mod(floor(fx.b * 255.0 + 0.5), 2.0) > 0.5;
					for (int slot = 0; slot < 4; slot++) {
						if (slot == turn.x && cycle_parts != 0 && in_parts(cycle_parts, fx.r)) {
							float u = fx.g * cycle_scale + time * cycle_speed + (at.x * 0.6 + at.y) * cycle_wave;
							c.rgb = lay(c.rgb, texture(cycle_table, vec2(fract(u), 0.5)).rgb, blend.x, strength.x);
						}
						if (slot == turn.y && aurora_parts != 0 && in_parts(aurora_parts, fx.r)) {
							vec3 l = to_lch(c.rgb);
							float ph = 0.5 + 0.5 * sin(at.x * 0.28 + at.y * 0.11 - time * pace.y * 1.4);
							c.rgb = lay(c.rgb, from_lch(l.x, max(l.y, 0.08), mix(aurora_hues.x, aurora_hues.y, ph)), blend.y, strength.y);
						}
						if (slot == turn.z && !line) {
							float L = to_lch(c.rgb).x;
							c.rgb = lay(c.rgb, from_lch(L, L > 0.93 ? 0.03 : 0.085, (at.x * 0.55 + at.y * 0.85) * 9.0 - time * pace.z * 120.0), blend.z, strength.z);
						}
						if (slot == turn.w && !line) {
							float s0 = (mod(time * pace.w, 2.6) / 0.7) * (frame_size.x + frame_size.y) - frame_size.y;
							float d = at.x + at.y * 0.6 - s0;
							if (d > -1.5 && d < 1.5) c.rgb = lay(c.rgb, sheen_color, blend.w, strength.w * (d > -0.5 && d < 0.5 ? 1.0 : 0.5));
						}
					}
					if (swap) c.rgb = c.brg;
					if (warp_strength.y > 0.0) {
						float gl = (3.0 + round(2.0 * sin(time * warp_pace.y * 2.3))) * warp_strength.y, go = mod(floor(time * warp_pace.y * 6.0), 4.0);
						if (BAYER[int(mod(at.y + go, 4.0)) * 4 + int(mod(at.x + go, 4.0))] < gl) c.a = 0.0;
					}
				}
				COLOR = c * COLOR;
			}
			"""
	};

	public ShaderMaterial Material()
	{
		if (!HasBody)
		{
			return null;
		}

		var material = new ShaderMaterial { Shader = BodyShader };
		// A cycle that names no parts on this sprite sets none of its parameters, so cycle_parts
		// keeps its shader default of 0 and the cycle layer is skipped.
		if (_cycle != null && _cycleParts != 0 && _cycleTable.Length > 0)
		{
			// The table texture is built on the first call and reused by every later material made
			// from this object.
			if (_cycleTexture == null)
			{
				var image = Image.CreateEmpty(_cycleTable.Length, 1, false, Image.Format.Rgba8);
				for (int c = 0; c < _cycleTable.Length; c++)
				{
					image.SetPixel(c, 0, _cycleTable[c]);
				}
				_cycleTexture = ImageTexture.CreateFromImage(image);
			}
			material.SetShaderParameter("cycle_table", (GodotObject)_cycleTexture);
			material.SetShaderParameter("cycle_parts", _cycleParts);
			material.SetShaderParameter("cycle_speed", (float)_cycle.Speed);
			material.SetShaderParameter("cycle_wave", (float)_cycle.Wave);
			material.SetShaderParameter("cycle_scale", _cycleScale);
		}
		if (_aurora != null)
		{
			material.SetShaderParameter("aurora_parts", _auroraParts);
			// Only the first and last hues are passed; the shader sweeps between those two.
			material.SetShaderParameter("aurora_hues", new Vector2((float)_aurora.Hues[0], (float)_aurora.Hues[^1]));
		}
		if (_sheen != null)
		{
			material.SetShaderParameter("sheen_color", ColorOf(_sheen.Color ?? 0xffffff));
		}
		var used = new[] { _cycle, _aurora, _holo, _sheen };
		// The turns go out before the strengths, and ShowMoments then sets the strengths and warps
		// from the current moments.
		material.SetShaderParameter("turn", new Vector4I(Turn("cycle"), Turn("aurora"), Turn("holo"), Turn("sheen")));
		ShowMoments(material);
		material.SetShaderParameter("blend", new Vector4I(BlendMode(_cycle), BlendMode(_aurora), BlendMode(_holo), BlendMode(_sheen)));
		// A missing effect gets pace 1, the same as the shader default.
		material.SetShaderParameter("pace", ToVector4([.. used.Select(e => (float)(e?.Speed ?? 1))]));
		material.SetShaderParameter("warp_pace", new Vector3((float)(_shimmer?.Speed ?? 1), (float)(_ghost?.Speed ?? 1), (float)(_glitch?.Speed ?? 1)));
		return material;
	}

	// The four strengths and the three warps, by the wearer's now.
	public void ShowMoments(ShaderMaterial m)
	{
		// An absent colour effect gets strength 1, but its turn of -1 already keeps it from
		// drawing. Warps use 0 instead, because in the shader 0 turns a warp off.
		m.SetShaderParameter("strength", new Vector4(
			_cycle == null ? 1f : Live(_cycle), _aurora == null ? 1f : Live(_aurora),
			_holo == null ? 1f : Live(_holo), _sheen == null ? 1f : Live(_sheen)));
		m.SetShaderParameter("warp_strength", new Vector3(Live(_shimmer), Live(_ghost), Live(_glitch)));
	}

	/// <summary>Uploads a picture's fx map to a material, with the frame
	/// where the sheet places this picture and the time.</summary>
	public static void Show(ShaderMaterial material, Texture2D sheet, Rect2 frame, float time)
	{
		// A sheet with no painting keeps whatever fx map the material already had.
		if (SkinArt.Of(sheet) is { } painting)
		{
			material.SetShaderParameter("fx_map", (GodotObject)painting.FxTexture);
		}
		// The origin places the picture within its sheet, so the shader works out frame-local
		// pixels, the glitch band rows and the sheen sweep from it.
		material.SetShaderParameter("origin", frame.Position);
		material.SetShaderParameter("frame_size", frame.Size);
		material.SetShaderParameter("time", time);
	}

	/// <summary>
	/// Expects at least four values; only the first four are read.
	/// </summary>
	internal static Vector4 ToVector4(float[] v) => new(v[0], v[1], v[2], v[3]);
}
