// The art kit's swirls: the ramp turning slowly about the surface's middle.
shader_type spatial;
render_mode unshaded, cull_disabled;

uniform sampler2D ramp0 : source_color, filter_nearest;
uniform int steps0 = 1;
uniform float step_dither = 0.6;

void fragment() {
	vec2 p = UV - 0.5;
	float a = atan(p.y, p.x) + TIME * 0.5;
	ALBEDO = texture(ramp0, vec2(0.5 + 0.5 * sin(a * 3.0 + length(p) * 10.0), 0.5)).rgb;
}
