// The race's camera tilt over the flat view: the picture behind is leaned back by
// strength, lifted, rolled on a bank, with the horizon at horizon_y (RaceView).
shader_type canvas_item;

uniform float strength = 0.0;
uniform float lift = 0.0;
uniform float roll = 0.0;
uniform float horizon_y = 0.0;
uniform sampler2D screen : hint_screen_texture, filter_linear;

void fragment() {
	vec2 uv = SCREEN_UV - vec2(0.5, horizon_y);
	float s = sin(roll), c = cos(roll);
	uv = vec2(c * uv.x - s * uv.y, s * uv.x + c * uv.y);
	uv.x /= 1.0 + strength * max(uv.y, 0.0);
	uv += vec2(0.5, horizon_y - lift);
	COLOR = texture(screen, clamp(uv, vec2(0.0), vec2(1.0)));
}
