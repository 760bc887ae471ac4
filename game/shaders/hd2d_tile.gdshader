// HD-2D tiles (Hd2dTerrain.Mat): a tileset atlas of variants side by side, one picked
// per world cell, flipped where flips allows, tinted; the far floor may draw fields.
shader_type spatial;

global uniform float hd2d_shadows;
uniform sampler2D tex : source_color, filter_nearest, repeat_enable;
uniform int variants = 1;
uniform int flips = 0;
uniform vec3 tint = vec3(1.0);
uniform float fields_on = 0.0;
uniform float far_z = 0.0;
uniform bool plains = false;
varying vec3 world;

void vertex() {
	world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}

void fragment() {
	vec2 cell = floor(world.xz);
	float pick = floor(fract(sin(dot(cell, vec2(12.9898, 78.233))) * 43758.5453) * float(max(variants, 1)));
	vec2 uv = fract(world.xz);
	if (flips > 0 && fract(pick * 0.5) > 0.25) uv.x = 1.0 - uv.x;
	uv.x = (uv.x + pick) / float(max(variants, 1));
	vec3 c = texture(tex, uv).rgb * tint;
	if (fields_on > 0.5 && world.z < far_z) c *= 0.95 + 0.05 * step(0.5, fract(world.x * 0.1));
	ALBEDO = c;
	ROUGHNESS = 1.0;
}
