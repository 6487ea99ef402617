// Hard-edged draw: alpha snapped to fully on or off.
shader_type canvas_item;

void fragment() {
	COLOR.a = step(0.5, COLOR.a);
}
