// The art kit's glowing surfaces (crystal, ember, candle, glass): the ramp lit
// from within, stepped by step_dither.
shader_type spatial;
render_mode unshaded;

global uniform vec3 art_sun;
uniform sampler2D ramp0 : source_color, filter_nearest;
uniform int steps0 = 1;
uniform float dither = 0.5;

void fragment() {
	float f = clamp(0.5 + 0.5 * dot(NORMAL, vec3(0.0, 0.0, 1.0)), 0.0, 1.0);
	ALBEDO = texture(ramp0, vec2(f, 0.5)).rgb;
}
