/*
 * Shows a pool value as a circle of shader-animated liquid, with the current amount and the
 * maximum as labels and an optional ring texture on top. The constructor builds the child nodes
 * once and shares one shader across every orb through a static field. SetPool pushes the fill
 * ratio and a low-level pulse strength into the material. SetRing swaps the bezel art, and Arrange
 * places each child whenever the control resizes or the ring changes. _Draw paints a shadow, a
 * dark backing disc and, without ring art, a plain drawn rim beneath the children.
 */
using Godot;

namespace MirNext;

/// <summary>
/// The client's HP and MP orbs: a liquid level settling inside the circle, with the
/// current amount and the maximum written over it, framed by a ring bezel.
/// </summary>
public partial class PoolOrb : Control
{
    /// <summary>
    /// Shared by every instance and compiled from LiquidCode by the first constructor that finds it
    /// null; each orb still gets its own ShaderMaterial, so parameters stay per orb.
    /// </summary>
    private static Shader liquidShader;
    private Color fill = UiSkin.Health;
    private float ratio = 1f;
    private int amount;
    private int cap;

    private HudArt.Ring ring;
    private ColorRect liquid;
    private ShaderMaterial liquidMaterial;
    private TextureRect bezel;
    private Label count;
    private Label maxLabel;

    public Color Fill
    {
        get => fill;
        set
        {
            fill = value;
            liquidMaterial?.SetShaderParameter("fill", fill);
            QueueRedraw();
        }
    }

    /// <summary>
    /// Read-only; only SetPool changes it.
    /// </summary>
    public float Ratio => ratio;

    public PoolOrb()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        if (liquidShader == null) liquidShader = new Shader { Code = LiquidCode };
        liquidMaterial = new ShaderMaterial { Shader = liquidShader };
        liquidMaterial.SetShaderParameter("fill", fill);
        liquidMaterial.SetShaderParameter("ratio", ratio);
        liquidMaterial.SetShaderParameter("low", 0f);

        // The shader assigns COLOR outright in both branches, so the white colour of the rect does
        // not tint the liquid.
        liquid = new ColorRect
        {
            Color = Colors.White,
            Material = liquidMaterial,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(liquid);

        // Children draw in the order they are added, so the bezel covers the liquid, the labels
        // sit over both, and all of them cover what _Draw paints.
        bezel = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(bezel);

        count = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        count.AddThemeFontSizeOverride("font_size", 16);
        count.AddThemeColorOverride("font_color", new Color(0.98f, 0.96f, 0.92f, 1f));
        count.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        count.AddThemeConstantOverride("outline_size", 3);
        AddChild(count);

        maxLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        maxLabel.AddThemeFontSizeOverride("font_size", 11);
        maxLabel.AddThemeColorOverride("font_color", new Color(0.86f, 0.82f, 0.76f, 0.9f));
        maxLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
        maxLabel.AddThemeConstantOverride("outline_size", 2);
        AddChild(maxLabel);

        // Until the first resize or SetRing call, the children keep their default positions and
        // sizes.
        Resized += Arrange;
    }

    public void SetRing(HudArt.Ring art)
    {
        ring = art;
        if (bezel != null) bezel.Texture = art?.Texture;
        Arrange();
        QueueRedraw();
    }

    public void SetPool(int value, int max)
    {
        amount = Mathf.Max(0, value);
        cap = Mathf.Max(0, max);
        // Negative inputs become 0, and a max of 0 gives ratio 0 with an empty max label. For
        // SetPool(45, 150), ratio is 0.3 and low is 0. At 10 of 150, ratio is about 0.067 and low
        // clamps to 1. So low ramps from 0 at 30% to full strength at 10% and below.
        ratio = cap <= 0 ? 0f : Mathf.Clamp((float)amount / cap, 0f, 1f);
        liquidMaterial.SetShaderParameter("ratio", ratio);
        liquidMaterial.SetShaderParameter("low",
            Mathf.Clamp((0.3f - ratio) / 0.2f, 0f, 1f));
        count.Text = amount.ToString();
        maxLabel.Text = cap > 0 ? cap.ToString() : "";
        QueueRedraw();
    }

    private float Diameter => Mathf.Min(Size.X, Size.Y);
    /// <summary>
    /// X reduces to the horizontal centre, and Y rests the circle on the bottom edge. A 100x140
    /// control gives diameter 100 and middle (50, 90).
    /// </summary>
    private Vector2 Middle => new(
        (Size.X - Diameter) * 0.5f + Diameter * 0.5f,
        Size.Y - Diameter * 0.5f);

    /// <summary>
    /// This value is in ring units; Arrange multiplies it by scale to get pixels.
    /// </summary>
    private float PoolRatio => ring == null ? 0.84f : ring.Inner + 0.012f;

    private void Arrange()
    {
        float d = Diameter;
        if (d < 8f || liquid == null) return;
        Vector2 mid = Middle;
        float outer = d * 0.5f - 1f;
        float renderOuter = ring?.Outer ?? 1f;
        // Scale maps one ring unit to pixels. Without ring art and at diameter 100: outer = 49,
        // scale = 49, the liquid radius is 0.84 * 49 + 1 = 42.16, and the bezel is 98 pixels
        // square.
        float scale = outer / renderOuter;
        // The fluid sits inside the bowl under the glass, sized off the art's own
        // inner ring so it fills the visible circle exactly.
        float pool = PoolRatio * scale + 1f;
        liquid.Position = mid - new Vector2(pool, pool);
        liquid.Size = new Vector2(pool * 2f, pool * 2f);
        bezel.Visible = ring?.Texture != null;
        bezel.Position = mid - new Vector2(scale, scale);
        bezel.Size = new Vector2(scale * 2f, scale * 2f);
        // The count label spans from half the liquid radius above the centre down to 4 pixels
        // above it, aligned to the bottom. The max label starts 1 pixel below the centre, aligned
        // to the top, so the two numbers straddle the middle.
        count.Position = new Vector2(mid.X - pool, mid.Y - pool * 0.5f - 4f);
        count.Size = new Vector2(pool * 2f, pool * 0.5f);
        maxLabel.Position = new Vector2(mid.X - pool, mid.Y + 1f);
        maxLabel.Size = new Vector2(pool * 2f, pool * 0.5f);
    }

    public override void _Draw()
    {
        float d = Diameter;
        if (d < 8f) return;
        Vector2 mid = Middle;
        float outer = d * 0.5f - 1f;
        // This repeats Arrange's geometry, so the backing disc lines up with the liquid rect.
        float scale = outer / (ring?.Outer ?? 1f);
        float pool = PoolRatio * scale + 1f;
        // A shadow 2 pixels larger and 2 pixels lower, painted first so it sits under the disc.
        DrawCircle(mid + new Vector2(0f, 2f), pool + 2f, new Color(0f, 0f, 0f, 0.45f));
        DrawCircle(mid, pool, new Color(0.02f, 0.016f, 0.014f, 0.98f));
        if (ring?.Texture == null)
        {
            // Fallback plain bezel when the art is missing.
            DrawArc(mid, outer - 2f, 0f, Mathf.Tau, 96,
                new Color(0.36f, 0.26f, 0.12f, 1f), 4f, true);
            DrawArc(mid, outer - 2f, 0f, Mathf.Tau, 96,
                new Color(0.88f, 0.7f, 0.36f, 1f), 1.4f, true);
        }
    }

    /// <summary>
    /// The shader clears pixels outside the unit circle and puts the surface at 1 - ratio from the
    /// top. Calm damps the waves and the surface highlight as the level nears empty or full. Six
    /// bubbles rise from near the bottom to the surface. The low parameter adds a fill-coloured
    /// pulse that cycles with TIME.
    /// </summary>
    private const string LiquidCode = @"shader_type canvas_item;
uniform vec4 fill : source_color = vec4(0.62, 0.14, 0.1, 1.0);
uniform float ratio = 1.0;
uniform float low = 0.0;

float hash(float n) {
    return fract(sin(n) * 43758.5453);
}

void fragment() {
    vec2 p = UV - vec2(0.5);
    float r = length(p) * 2.0;
    float edge = 1.0 - smoothstep(0.965, 1.0, r);
    if (edge <= 0.001) {
        COLOR = vec4(0.0);
    } else {
        float t = TIME;
        float level = clamp(ratio, 0.0, 1.0);
        float surf = 1.0 - level;
        float calm = smoothstep(0.0, 0.08, level) * smoothstep(0.0, 0.08, 1.0 - level);
        float wave = sin(UV.x * 12.0 + t * 1.6) * 0.010 + sin(UV.x * 21.0 - t * 2.4) * 0.006;
        surf += wave * calm;
        float inside = smoothstep(surf - 0.003, surf + 0.003, UV.y);
        vec3 glass = fill.rgb * 0.10 + vec3(0.012, 0.010, 0.010);
        float depth = clamp((UV.y - surf) / max(level, 0.05), 0.0, 1.0);
        vec3 liq = mix(fill.rgb * 1.5, fill.rgb * 0.55, depth);
        float shimmer = sin(UV.x * 18.0 + UV.y * 9.0 + t * 1.1) * sin(UV.y * 14.0 - t * 0.8);
        liq += fill.rgb * 0.16 * shimmer;
        float band = exp(-abs(UV.y - surf) * 55.0);
        liq += vec3(0.9, 0.85, 0.8) * band * 0.45 * calm;
        for (int i = 0; i < 6; i++) {
            float fi = float(i);
            float speed = 0.06 + hash(fi * 3.1) * 0.07;
            float phase = fract(t * speed + hash(fi * 7.7));
            float bx = 0.22 + hash(fi * 1.3) * 0.56 + sin(t * 1.3 + fi) * 0.02;
            float by = mix(0.95, surf + 0.02, phase);
            float size = 0.010 + hash(fi * 5.9) * 0.012;
            float d = length(UV - vec2(bx, by));
            float bub = smoothstep(size, size * 0.4, d) * (1.0 - phase) * 0.5;
            liq += vec3(bub) * step(surf, by) * step(by, 0.96);
        }
        vec3 col = mix(glass, liq, inside);
        // The outer rim sits under the bezel lip, so keep the colour
        // up to the visible edge rather than fading it to black.
        col *= 1.0 - 0.35 * pow(r, 4.0);
        float spec = exp(-length(p * 2.0 - vec2(-0.38, -0.46)) * 3.2) * 0.32;
        col += vec3(spec);
        col += vec3(0.14) * smoothstep(0.76, 0.88, r) * (1.0 - smoothstep(0.88, 0.96, r));
        float pulse = 0.5 + 0.5 * sin(t * 5.0);
        col += fill.rgb * low * pulse * 0.45;
        COLOR = vec4(col, edge);
    }
}";
}
