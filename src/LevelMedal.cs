using Godot;

namespace MirNext;

/// <summary>A carved stone medal: a gold ring on a dark stone disc with the level centred
/// on it. The medal art comes from HudArt.LevelMedal; when it is missing, a code-drawn ring
/// stands in.
/// </summary>
public partial class LevelMedal : Control
{
    private readonly Label label;
    private Texture2D art;
    private bool artTried;

    public Label Label => label;

    public LevelMedal()
    {
        // Stops mouse input here; the label ignores it so clicks on the number still reach the
        // medal.
        MouseFilter = MouseFilterEnum.Stop;
        label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            Text = "1",
        };

        label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        label.AddThemeFontSizeOverride("font_size", 13);
        label.AddThemeColorOverride("font_color", new Color(0.98f, 0.9f, 0.7f));
        label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        label.AddThemeConstantOverride("outline_size", 2);
        AddChild(label);
    }

    public override void _Draw()
    {
        // Loaded on first draw, not in the constructor; the flag means a missing texture is tried
        // only once.
        if (!artTried)
        {
            artTried = true;
            art = HudArt.LevelMedal();
        }

        float d = Mathf.Min(Size.X, Size.Y);
        // Below 8px the disc and rings would be smaller than their strokes, so nothing is drawn.
        if (d < 8f)
            return;

        var c = Size * 0.5f;
        // The disc is 31% of the shorter side, so it fits inside the square art; at d = 40 it is
        // 12.4px.
        float discRadius = d * 0.31f;

        // the round stone disc with its shadow, and a faint inner gold glint
        DrawCircle(c + new Vector2(0f, 1.5f), discRadius + 1.5f, new Color(0f, 0f, 0f, 0.5f));
        // Drawn before the art so the disc shows through any transparent centre in the texture.
        DrawCircle(c, discRadius, new Color(0.05f, 0.04f, 0.035f, 0.98f));
        DrawArc(c, discRadius - 1.5f, 0f, Mathf.Tau, 48, new Color(0.9f, 0.72f, 0.38f, 0.3f), 1f, true);

        // the medal art fills the square medal rect
        if (art != null)
            DrawTextureRect(art, new Rect2(c - new Vector2(d, d) * 0.5f, new Vector2(d, d)), false);
        else
        {
            // code-drawn fallback if HudArt.LevelMedal is missing: bronze ring + gold ring
            DrawArc(c, discRadius + 1, 0f, Mathf.Tau, 48, new Color(0.36f, 0.26f, 0.12f), 3f, true);
            // The gold line goes on the same radius after the wider bronze line so bronze shows on
            // both sides of it.
            DrawArc(c, discRadius + 1, 0f, Mathf.Tau, 48, new Color(0.88f, 0.70f, 0.36f), 1.2f, true);
        }
    }
}
