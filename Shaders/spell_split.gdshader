// One half of an orbit clip: the upper (back) half when front is 0, the lower (front) half when 1.
shader_type canvas_item;
render_mode blend_add;

uniform int front = 0;

void fragment() {
	if ((UV.y >= 0.5) != (front == 1)) discard;
}
