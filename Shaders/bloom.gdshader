// Full-screen glow: adds the blurred bright parts of the screen on top of it.
shader_type canvas_item;
render_mode blend_add;

uniform sampler2D screen : hint_screen_texture, filter_linear_mipmap;

void fragment() {
	vec3 c = textureLod(screen, SCREEN_UV, 3.0).rgb;
	COLOR = vec4(max(c - vec3(0.7), vec3(0.0)) * 0.8, 1.0);
}
