// HD-2D track ground and water (Hd2dTerrain.Ground): the floor tiles blended with a
// second set by cover, flowing by flow, worn along the track band, glowing and
// glinting; weather from the hd2d globals.
shader_type spatial;

global uniform float hd2d_time;
global uniform vec4 hd2d_weather;
global uniform float hd2d_shadows;
global uniform sampler2D hd2d_clouds;
uniform sampler2D tex : source_color, filter_nearest, repeat_enable;
uniform int variants = 1;
uniform int flips = 0;
uniform sampler2D second_tex : source_color, filter_nearest, repeat_enable;
uniform float cover = 0.0;
uniform float flow = 0.0;
uniform float wear = 0.0;
uniform vec3 worn = vec3(0.6, 0.5, 0.4);
uniform float track_v = 0.0;
uniform float ledges = 0.0;
uniform float glow = 0.0;
uniform float glints = 0.0;
uniform float streak = 2.0;
uniform vec3 tint = vec3(1.0);
uniform float snap = 0.0;
varying vec3 world;

void vertex() {
	world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}

void fragment() {
	vec2 uv = fract(world.xz);
	uv.x = uv.x / float(max(variants, 1));
	vec2 moving = fract(world.xz + vec2(hd2d_time * flow, 0.0));
	vec3 c = mix(texture(tex, uv).rgb, texture(second_tex, moving).rgb, clamp(cover, 0.0, 1.0)) * tint;
	c = mix(c, worn, wear * 0.5 * step(track_v, UV.y));
	c *= 1.0 - 0.2 * hd2d_weather.x;
	c = mix(c, vec3(0.95), 0.6 * clamp(hd2d_weather.w, 0.0, 1.0));
	ALBEDO = c;
	EMISSION = c * glow;
	ROUGHNESS = 1.0 - glints;
}
