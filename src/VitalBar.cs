/*
 * Draws a rounded horizontal fill bar with an optional centered "value / max" caption. The
 * constructor fixes the size and caption style, Show stores the fill ratio and color and queues a
 * redraw, and _Draw paints a bordered background and then the scaled fill.
 */
using System;
using Godot;

namespace MirNext
{
    public sealed partial class VitalBar : Control
    {
        private readonly Label caption;
        private float ratio;
        private Color ink;

        public VitalBar(Color color, float width, int height)
        {
            ink = color;
            CustomMinimumSize = new Vector2(width, height);
            MouseFilter = MouseFilterEnum.Ignore;
            caption = new Label { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
            caption.SetAnchorsPreset(LayoutPreset.FullRect);
            caption.AddThemeFontSizeOverride("font_size", Math.Max(9, height - 4));
            caption.AddThemeColorOverride("font_color", Colors.White);
            caption.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, .85f));
            caption.AddThemeConstantOverride("shadow_offset_x", 1);
            caption.AddThemeConstantOverride("shadow_offset_y", 1);
            // Bars under 10 pixels tall hide the caption, and Show then leaves its text empty.
            caption.Visible = height >= 10;
            AddChild(caption);
        }

        public void Show(int value, int max, Color color)
        {
            ink = color;
            // Clamped to 0..1; value 30 with max 120 gives 0.25, and a max of zero or less gives
            // 0.
            ratio = max <= 0 ? 0 : Mathf.Clamp(value / (float)Math.Max(1, max), 0, 1);
            caption.Text = caption.Visible && max > 0 ? Math.Max(0, value) + " / " + max : "";
            QueueRedraw();
        }

        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            // Half the height, clamped to 2..7, so a 12-pixel bar gets 6.
            int radius = Mathf.Clamp(Mathf.RoundToInt(Size.Y * .5f), 2, 7);
            var back = new StyleBoxFlat { BgColor = new Color(.08f, .07f, .06f, .94f), BorderColor = new Color(.45f, .36f, .22f, .75f) };
            back.SetBorderWidthAll(1); back.SetCornerRadiusAll(radius);
            back.Draw(GetCanvasItem(), rect);
            // Near-empty ratios draw no fill at all.
            if (ratio <= .001f) return;
            var fore = new StyleBoxFlat { BgColor = ink }; fore.SetCornerRadiusAll(Mathf.Max(1, radius - 1));
            // The fill sits one pixel inside the border and is at least 2 pixels wide.
            fore.Draw(GetCanvasItem(), new Rect2(1, 1, Mathf.Max(2, (Size.X - 2) * ratio), Mathf.Max(1, Size.Y - 2)));
        }
    }
}
