// A glowing core: the soft disc tinted by core_color, scaled by pulse, added to the scene.
shader_type canvas_item;
render_mode blend_add;

uniform vec3 core_color = vec3(1.0);
uniform float pulse = 1.0;

void fragment() {
	COLOR.rgb *= core_color * pulse;
}
