// HD-2D haze off the ground across the wider field (Hd2dTerrain.AddMist): thick at
// its densest, kept off the strip around the course; the vertex colour's red carries
// how far the mist sits above the ground.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

global uniform float hd2d_time;
uniform float thick = 0.5;
uniform float strip_far = 0.0;
uniform float strip_near = 0.0;
uniform float strip_x0 = 0.0;
uniform float strip_x1 = 0.0;
varying vec3 world;

void vertex() {
	world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}

void fragment() {
	bool strip = world.z > strip_far && world.z < strip_near && world.x > strip_x0 && world.x < strip_x1;
	ALBEDO = vec3(0.9, 0.93, 0.97);
	ALPHA = strip ? 0.0 : thick * COLOR.r * (0.8 + 0.2 * sin(hd2d_time * 0.3 + world.x * 0.05));
}
