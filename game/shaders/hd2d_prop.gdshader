// HD-2D props (Hd2dTerrain): a painted body from its atlas, swaying in the wind by
// sway, varied per placement, hung from a pin (berries), rounded by its map.
shader_type spatial;
render_mode cull_disabled, depth_prepass_alpha;

global uniform float hd2d_time;
uniform sampler2D atlas : source_color, filter_nearest;
uniform bool painted = false;
uniform vec2 size = vec2(1.0);
uniform bool vary = false;
uniform float sway = 0.0;
uniform bool stepped = false;
uniform int rounded = 0;
uniform sampler2D round_map : filter_nearest;
uniform bool alike_round = false;
uniform vec3 canopy_mid = vec3(0.0);
uniform vec3 canopy_radii = vec3(1.0);
uniform float core_at = 0.0;
uniform bool hung = false;
uniform vec4 hung_on = vec4(0.0);
uniform vec3 round_axis = vec3(0.0, 1.0, 0.0);
uniform vec3 outline = vec3(0.0);
uniform float outline_edge = 0.0;

void vertex() {
	float t = stepped ? floor(hd2d_time * 8.0) / 8.0 : hd2d_time;
	float seed = vary ? NODE_POSITION_WORLD.x * 0.37 + NODE_POSITION_WORLD.z * 0.11 : 0.0;
	VERTEX.x += sin(t * 1.7 + seed) * sway * max(VERTEX.y + 0.5, 0.0);
}

void fragment() {
	vec4 c = texture(atlas, UV);
	ALBEDO = c.rgb;
	ALPHA = c.a;
	ALPHA_SCISSOR_THRESHOLD = 0.5;
	ROUGHNESS = 1.0;
}
