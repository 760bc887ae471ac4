// HD-2D steam from vents (Hd2dTerrain): soft white puffs rising and fading over
// their quad; each instance's custom data carries its turn and frame.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

global uniform float hd2d_time;

void vertex() {
	VERTEX.y += fract(hd2d_time * 0.4 + INSTANCE_CUSTOM.y) * 1.5;
}

void fragment() {
	float d = length(UV - 0.5) * 2.0;
	ALBEDO = vec3(0.95);
	ALPHA = (1.0 - smoothstep(0.3, 1.0, d)) * 0.5 * COLOR.a;
}
