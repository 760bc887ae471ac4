// The race's speed pass (SpeedFx): the copied picture, smeared along dir by streak,
// blown out from source by burst, with shake, impact, the photo-finish freeze and a
// vignette; the runners' box (keep) and the clear zone stay sharp.
shader_type canvas_item;

uniform int taps = 12;
uniform vec2 focus = vec2(0.5);
uniform vec2 source = vec2(0.5);
uniform vec4 keep = vec4(0.5, 0.5, 0.5, 0.5);
uniform vec2 clear = vec2(0.09, 0.13);
uniform float streak = 0.0;
uniform float burst = 0.0;
uniform float punch = 0.0;
uniform float fringe = 0.0;
uniform vec2 shake = vec2(0.0);
uniform float impact = 0.0;
uniform float photo = 0.0;
uniform float vignette = 0.0;
uniform vec2 dir = vec2(1.0, 0.0);
uniform sampler2D screen : hint_screen_texture, filter_linear;

void fragment() {
	vec2 uv = SCREEN_UV + shake * SCREEN_PIXEL_SIZE;
	uv = mix(uv, focus, punch * 0.1);
	bool kept = uv.x >= keep.x && uv.x <= keep.z && uv.y >= keep.y && uv.y <= keep.w;
	float away = length((uv - focus) / max(clear, vec2(0.001)));
	float amount = kept ? 0.0 : clamp(away - 1.0, 0.0, 1.0);
	vec2 step_uv = (dir * streak * SCREEN_PIXEL_SIZE + (uv - source) * burst * 0.02) * amount;
	vec4 sum = vec4(0.0);
	for (int i = 0; i < taps; i++) {
		float f = float(i) / float(max(taps, 1));
		sum += texture(screen, uv - step_uv * f);
	}
	vec4 c = sum / float(max(taps, 1));
	c.r = mix(c.r, texture(screen, uv + vec2(fringe * SCREEN_PIXEL_SIZE.x, 0.0)).r, amount);
	c.rgb = mix(c.rgb, vec3(dot(c.rgb, vec3(0.3, 0.59, 0.11))), clamp(photo, 0.0, 1.0) * 0.6);
	c.rgb += impact * 0.3;
	c.rgb *= 1.0 - vignette * smoothstep(0.4, 0.9, length(SCREEN_UV - 0.5));
	COLOR = vec4(c.rgb, 1.0);
}
