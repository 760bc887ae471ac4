// HD-2D painted scenery (Hd2dTerrain.SceneryMaterial): one picture, varied per
// placement, swaying by sway; rows snaps the sway to whole pixel rows.
shader_type spatial;
render_mode cull_disabled;

global uniform float hd2d_time;
uniform sampler2D picture : source_color, filter_nearest;
uniform bool vary = false;
uniform float sway = 0.0;
uniform float rows = 0.0;

void vertex() {
	float bend = sin(hd2d_time * 1.7 + (vary ? NODE_POSITION_WORLD.x : 0.0)) * sway * max(VERTEX.y + 0.5, 0.0);
	if (rows > 0.0) bend = floor(bend * rows) / rows;
	VERTEX.x += bend;
}

void fragment() {
	vec4 c = texture(picture, UV);
	ALBEDO = c.rgb;
	ALPHA = c.a;
	ALPHA_SCISSOR_THRESHOLD = 0.5;
	ROUGHNESS = 1.0;
}
