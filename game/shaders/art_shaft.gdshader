// The art kit's light shafts: the ramp, see-through toward the ends.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform sampler2D ramp0 : source_color, filter_nearest;
uniform int steps0 = 1;
uniform float step_dither = 0.6;

void fragment() {
	ALBEDO = texture(ramp0, vec2(UV.y, 0.5)).rgb;
	ALPHA = 0.35 * (1.0 - UV.y);
}
