// The colour-vision view (RaceView): the screen through a 3x3 colour matrix given
// a row at a time.
shader_type canvas_item;

uniform vec3 row0 = vec3(1.0, 0.0, 0.0);
uniform vec3 row1 = vec3(0.0, 1.0, 0.0);
uniform vec3 row2 = vec3(0.0, 0.0, 1.0);
uniform sampler2D screen : hint_screen_texture, filter_nearest;

void fragment() {
	vec3 c = texture(screen, SCREEN_UV).rgb;
	COLOR = vec4(dot(row0, c), dot(row1, c), dot(row2, c), 1.0);
}
