// The art kit's falling things (snow, blizzard, fog, leaves): cards dropping at
// speed from height, swaying, spinning, drifting across drift_span, shown in the
// weather they belong to.
shader_type spatial;
render_mode unshaded, cull_disabled, shadows_disabled;

global uniform vec3 art_sun;
uniform sampler2D ramp0 : source_color, filter_nearest;
uniform int steps0 = 1;
uniform sampler2D tone_tex : source_color;
uniform bool use_tone_tex = false;
uniform float alpha_cut = 0.5;
uniform float speed = 0.0;
uniform float height = 6.0;
uniform float sway = 0.4;
uniform float spin = 2.0;
uniform bool glow = false;
uniform float drift = 0.0;
uniform float drift_span = 16.0;
uniform int weather = -1;
uniform float opacity = 1.0;
uniform float step_dither = 0.6;

void vertex() {
	float t = TIME * speed + NODE_POSITION_WORLD.x * 0.13;
	VERTEX.y -= mod(t, 1.0) * height;
	VERTEX.x += sin(TIME * spin) * sway + mod(TIME * drift, drift_span);
}

void fragment() {
	vec4 c = texture(ramp0, vec2(0.5, 0.5));
	if (use_tone_tex) c.a *= texture(tone_tex, UV).a;
	ALBEDO = c.rgb;
	ALPHA = c.a * opacity;
	ALPHA_SCISSOR_THRESHOLD = alpha_cut;
}
