// The art kit's palette surfaces (ArtMaterials.Make): light stepped through the ramp
// (ramp0, steps0; ramp1 for a second band), toned by texture, lit by the kit's sun,
// air and sky globals and by the lamp pool, pushed aside by racers.
shader_type spatial;
render_mode cull_disabled;

global uniform vec3 art_sun;
global uniform vec3 art_air;
global uniform vec3 art_sky;
global uniform sampler2D art_fades;
global uniform vec3 art_view_right;
global uniform vec3 art_view_up;
uniform sampler2D ramp0 : source_color, filter_nearest;
uniform int steps0 = 1;
uniform sampler2D ramp1 : source_color, filter_nearest;
uniform int steps1 = 0;
uniform float step_dither = 0.6;
uniform bool pools = false;
uniform sampler2D tone_tex : source_color, repeat_enable;
uniform bool use_tone_tex = false;
uniform sampler2D tone_tex1 : source_color, repeat_enable;
uniform bool use_tone_tex1 = false;
uniform float tex_tone = 1.0;
uniform float alpha_cut = 0.5;
uniform float band_gain = 2.4;
uniform float shade_floor = 0.3;
uniform float wind = 0.0;
uniform float rim = 0.0;
uniform float light_ref = 0.55;
uniform float mat_noise = 0.0;
uniform float tex1_scale = 1.0;
uniform float lamp_gain = 3.0;
uniform bool foliage = false;
uniform bool billboard = false;
uniform bool steady_cards = false;
uniform vec4 lamp_pos[16];
uniform vec4 lamp_col[16];
uniform int lamp_count = 0;
uniform vec4 push_pos[8];
uniform int push_count = 0;
varying vec3 world;

void vertex() {
	world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}

void fragment() {
	float shade = clamp(dot(NORMAL, normalize(vec3(0.3, 1.0, 0.4))) * band_gain * 0.5, shade_floor, 1.0);
	vec3 c = texture(ramp0, vec2(shade, 0.5)).rgb;
	if (use_tone_tex) c *= mix(vec3(1.0), texture(tone_tex, UV).rgb, tex_tone);
	vec3 lamps = vec3(0.0);
	for (int i = 0; i < lamp_count; i++) {
		float d = distance(world, lamp_pos[i].xyz);
		lamps += lamp_col[i].rgb * lamp_gain / (1.0 + d * d);
	}
	ALBEDO = c * art_sun + art_air * 0.1 + lamps * 0.1;
	ROUGHNESS = 1.0;
}
