// HD-2D trackside furniture (Hd2dTerrain): its painted atlas, faded and weathered
// where open to the sky when weather is on.
shader_type spatial;
render_mode cull_disabled;

global uniform vec4 hd2d_weather;
uniform sampler2D picture : source_color, filter_nearest;
uniform sampler2D faded : source_color, filter_nearest;
uniform bool weather = false;
uniform sampler2D open_sky : filter_nearest;

void fragment() {
	vec4 c = texture(picture, UV);
	if (weather) {
		float open = texture(open_sky, UV).r;
		c.rgb = mix(c.rgb, vec3(0.95), open * 0.6 * clamp(hd2d_weather.w, 0.0, 1.0));
		c.rgb *= 1.0 - open * 0.2 * hd2d_weather.x;
	}
	ALBEDO = c.rgb;
	ALPHA = c.a;
	ALPHA_SCISSOR_THRESHOLD = 0.5;
	ROUGHNESS = 1.0;
}
