// A racer's standing body in the art kit's 3D scene (ArtRacers): its sprite frame
// (region of sprite, flipped by flip, tinted by modulate) on a unit quad facing the
// camera, unshaded, tone-mapped back to the 2D look (filmic, exposure, white,
// contrast, saturation copied from the environment).
shader_type spatial;
render_mode unshaded, cull_disabled, depth_prepass_alpha, shadows_disabled;

uniform sampler2D sprite : source_color, filter_nearest;
uniform vec4 region = vec4(0.0, 0.0, 1.0, 1.0);
uniform vec2 flip = vec2(0.0);
uniform vec4 modulate : source_color = vec4(1.0);
uniform bool filmic = false;
uniform float exposure = 1.0;
uniform float white = 1.0;
uniform float contrast = 1.0;
uniform float saturation = 1.0;

void fragment() {
	vec2 uv = vec2(UV.x, UV.y);
	uv = mix(uv, 1.0 - uv, flip);
	vec4 c = texture(sprite, region.xy + uv * region.zw) * modulate;
	vec3 rgb = c.rgb;
	if (filmic) rgb /= max(exposure, 0.001);
	rgb = mix(vec3(0.5), rgb, 1.0 / max(contrast, 0.001));
	rgb = mix(vec3(dot(rgb, vec3(0.299, 0.587, 0.114))), rgb, 1.0 / max(saturation, 0.001));
	ALBEDO = rgb;
	ALPHA = c.a;
	ALPHA_SCISSOR_THRESHOLD = 0.5;
}
