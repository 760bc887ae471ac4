// HD-2D heavens (Hd2dStage.MakeHeavens): a far quad behind the land, the sky
// graded zenith to horizon, the sun disc, cloud cover, stars and moon, the horizon
// ranges (m_shape, m_look, m_col, far to near) and the land's light and murk.
shader_type spatial;
render_mode unshaded, cull_disabled, shadows_disabled, fog_disabled;

global uniform float hd2d_time;
uniform vec4 m_shape[3];
uniform vec4 m_look[3];
uniform vec3 m_col[3];
uniform vec3 zenith : source_color = vec3(0.06, 0.5, 0.96);
uniform vec3 high : source_color = vec3(0.32, 0.68, 0.95);
uniform vec3 horizon : source_color = vec3(0.77, 0.89, 0.96);
uniform vec3 cloud_lit : source_color = vec3(1.0);
uniform vec3 cloud_body : source_color = vec3(0.9);
uniform vec3 cloud_dark : source_color = vec3(0.7);
uniform vec3 sun_col : source_color = vec3(1.0, 0.95, 0.8);
uniform float sun_size = 1.0;
uniform float cover = 0.5;
uniform float stars = 0.0;
uniform float moon = 0.0;
uniform vec3 land_lit : source_color = vec3(0.5);
uniform vec3 land_shade : source_color = vec3(0.3);
uniform float murk = 0.0;
uniform vec3 sun_dir = vec3(0.0, 1.0, 0.0);
uniform float horizon_el = 0.0;
uniform float drift = 0.0;
uniform float moon_size = 1.0;
uniform float meteors = 0.0;
uniform float flash = 0.0;
uniform float view_az = 0.0;
uniform vec2 moon_at = vec2(0.0, 0.5);

void fragment() {
	float h = 1.0 - UV.y;
	vec3 c = mix(horizon, high, smoothstep(0.45, 0.7, h));
	c = mix(c, zenith, smoothstep(0.7, 1.0, h));
	float cloud = step(1.0 - cover, 0.5 + 0.5 * sin(UV.x * 40.0 + drift * 0.01 + hd2d_time * 0.02) * sin(UV.y * 23.0));
	c = mix(c, cloud_body, cloud * 0.5);
	// The horizon ranges, far to near: each a ridge m_shape.x tall (in the quad's pixels) rising
	// and falling along x, its colour lit by the land light as m_look.x says and hazed by murk.
	for (int i = 0; i < 3; i++) {
		float ridge = 0.5 + m_shape[i].x / 2400.0 * (0.6 + 0.4 * sin(UV.x * 6.2832 * (4.0 + m_shape[i].y * 0.05) + float(i) * 1.7 + drift * 0.001));
		if (h < ridge) c = mix(m_col[i] * mix(land_shade, land_lit, m_look[i].x) * 2.0, horizon, clamp(murk + m_look[i].y * 0.3, 0.0, 1.0));
	}
	c += flash;
	ALBEDO = c;
}
