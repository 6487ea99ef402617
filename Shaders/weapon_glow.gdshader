// The weapon sprite, plus an element-coloured glow that grows toward the blade tip.
shader_type canvas_item;

uniform vec3 element_color = vec3(1.0);
uniform float amount = 0.0;
uniform float pulse = 1.0;
uniform vec2 tip_uv = vec2(0.5);

void fragment() {
	float tip = clamp(1.0 - distance(UV, tip_uv) * 2.0, 0.0, 1.0);
	COLOR.rgb += element_color * amount * pulse * tip * 0.6 * COLOR.a;
}
