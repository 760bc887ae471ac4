// The flat sprite of a racer who stands as an art body (ArtRacers): it draws what
// lay beneath it (the backdrop copied first), so only the standing body shows.
shader_type canvas_item;

uniform sampler2D screen : hint_screen_texture, filter_nearest;

void fragment() {
	float a = texture(TEXTURE, UV).a;
	COLOR = vec4(texture(screen, SCREEN_UV).rgb, a);
}
