/*
 * Draws a quest marker: a dark disc with a coloured ring and an outlined glyph, "?" for "ready"
 * and "!" otherwise, blue for "daily" and yellow for the rest. Show treats null as empty, hides
 * the node for any unknown kind and requests a redraw only when the kind changes.
 */
using Godot;
using Godot.Collections;

namespace MirNext;

/// <summary>퀘스트 느낌표: available 노랑 ! / daily 파랑 ! / ready 노랑 ?.</summary>
public partial class QuestBang : Node2D
{
	private string kind = "";

	public QuestBang() { TextureFilter = TextureFilterEnum.Linear; }

	public void Show(string next)
	{
		string n = next ?? "";
		bool changed = n != kind;
		kind = n;
		Visible = kind is "available" or "daily" or "ready";
		if (changed) QueueRedraw();
	}

	public override void _Draw()
	{
		if (!Visible || string.IsNullOrEmpty(kind)) return;
		string glyph = kind == "ready" ? "?" : "!";
		Color col = kind == "daily"
			? new Color(0.45f, 0.82f, 1f)   // 일일 = 파랑
			: new Color(1f, 0.86f, 0.12f);  // 신규/보고 = 노랑
		Font font = UiSkin.RegularFont();
		if (font == null) return;
		float device = UiSkin.DeviceScale(this);
		// The black disc of radius 21 and the inner disc of 18 leave a rim, and the 3-wide ring at
		// radius 17 sits on their edge.
		DrawCircle(Vector2.Zero, 21f, new Color(0, 0, 0, 0.92f));
		DrawCircle(Vector2.Zero, 18f, new Color(0.08f, 0.06f, 0.03f, 1f));
		DrawArc(Vector2.Zero, 17f, 0f, Mathf.Tau, 28, col, 3f, true);
		const int fontSize = 32;  // 느낌표가 원을 채우도록 키움
		float gw = font.GetStringSize(glyph, HorizontalAlignment.Left, -1, fontSize).X;
		float asc = font.GetAscent(fontSize);
		// The glyph is centred horizontally by half its width, and dropping the baseline by 0.32
		// of the ascent brings its middle near the circle's centre.
		Vector2 baseline = UiSkin.SnapToDevice(new Vector2(-gw * 0.5f, asc * 0.32f), device);
		var outline = new Color(0, 0, 0, 1f);
		// Dividing by the device scale keeps the eight black outline copies about 1.5 device
		// pixels out at any scale.
		float outlineStep = 1.5f / device;
		for (int ox = -1; ox <= 1; ox++)
			for (int oy = -1; oy <= 1; oy++)
				if (ox != 0 || oy != 0)
					DrawString(font, baseline + new Vector2(ox * outlineStep, oy * outlineStep), glyph, HorizontalAlignment.Left, -1, fontSize, outline,
						TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction.Auto, TextServer.Orientation.Horizontal, device);
		DrawString(font, baseline, glyph, HorizontalAlignment.Left, -1, fontSize, col,
			TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction.Auto, TextServer.Orientation.Horizontal, device);
	}
}
