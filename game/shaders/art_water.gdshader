// The art kit's water: the ramp rippled by ripple_tex, foam at the light end.
shader_type spatial;
render_mode cull_disabled;

global uniform vec3 art_sun;
uniform sampler2D ramp0 : source_color, filter_nearest;
uniform int steps0 = 1;
uniform sampler2D ripple_tex : repeat_enable;
uniform vec3 foam_color : source_color = vec3(1.0);
uniform float step_dither = 0.6;

void fragment() {
	float r = texture(ripple_tex, UV + vec2(TIME * 0.02, 0.0)).r;
	vec3 c = texture(ramp0, vec2(r, 0.5)).rgb;
	ALBEDO = mix(c, foam_color, step(0.95, r)) * art_sun;
	ROUGHNESS = 0.3;
}
