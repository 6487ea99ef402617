// Draws only the alpha edge of the sprite, so a copy laid over the body shows as a ring.
shader_type canvas_item;

uniform vec4 outline_color : source_color = vec4(1.0, 0.9, 0.4, 0.9);
uniform float width = 1.0;

void fragment() {
	float a = texture(TEXTURE, UV).a;
	vec2 d = TEXTURE_PIXEL_SIZE * width;
	float near = max(max(texture(TEXTURE, UV + vec2(d.x, 0.0)).a, texture(TEXTURE, UV - vec2(d.x, 0.0)).a),
		max(texture(TEXTURE, UV + vec2(0.0, d.y)).a, texture(TEXTURE, UV - vec2(0.0, d.y)).a));
	COLOR = vec4(outline_color.rgb, outline_color.a * step(0.5, near) * (1.0 - step(0.5, a)));
}
