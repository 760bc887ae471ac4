// The pixel canvas's blit (PixelCanvas, SpeedFx): its chunky drawing shown as it is.
shader_type canvas_item;

void fragment() {
	COLOR = texture(TEXTURE, UV) * COLOR;
}
