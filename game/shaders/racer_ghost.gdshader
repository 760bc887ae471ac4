// The ghost racer (RacerNode): the body drawn pale and see-through; with body off,
// only its outline.
shader_type canvas_item;

uniform bool body = true;

void fragment() {
	vec4 c = texture(TEXTURE, UV);
	if (body) {
		COLOR = vec4(mix(c.rgb, vec3(0.8, 0.9, 1.0), 0.5), c.a * 0.55);
	} else {
		float edge = 0.0;
		edge = max(edge, texture(TEXTURE, UV + vec2(TEXTURE_PIXEL_SIZE.x, 0.0)).a);
		edge = max(edge, texture(TEXTURE, UV - vec2(TEXTURE_PIXEL_SIZE.x, 0.0)).a);
		edge = max(edge, texture(TEXTURE, UV + vec2(0.0, TEXTURE_PIXEL_SIZE.y)).a);
		edge = max(edge, texture(TEXTURE, UV - vec2(0.0, TEXTURE_PIXEL_SIZE.y)).a);
		COLOR = vec4(0.85, 0.95, 1.0, edge * (1.0 - c.a));
	}
}
