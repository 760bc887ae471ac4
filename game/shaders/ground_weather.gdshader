// The race's ground (TrackRenderer, OverlayRow): its own picture, darkened in rain,
// whitened by snow cover, warmed by sand and sun. RaceView sets the weather each frame.
shader_type canvas_item;

uniform float rain = 0.0;
uniform float snow = 0.0;
uniform float sand = 0.0;
uniform float sun = 0.0;
uniform float time = 0.0;
uniform float shadows = 0.0;
uniform sampler2D clouds : repeat_enable, filter_linear;

void fragment() {
	vec4 c = texture(TEXTURE, UV) * COLOR;
	c.rgb *= 1.0 - 0.25 * rain;
	c.rgb = mix(c.rgb, vec3(0.93, 0.95, 1.0), 0.6 * clamp(snow, 0.0, 1.0));
	c.rgb = mix(c.rgb, c.rgb * vec3(1.08, 1.0, 0.85), clamp(sand + 0.5 * sun, 0.0, 1.0));
	float shade = texture(clouds, SCREEN_UV * 0.5 + vec2(time * 0.01, 0.0)).a;
	c.rgb *= 1.0 - 0.2 * shadows * shade;
	COLOR = c;
}
