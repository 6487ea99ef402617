using System;
using Godot;

namespace MirNext;

/// <summary>
/// The lobby's look, shared by the HUD and every window: text colours, the style boxes of frames,
/// slots and fields, the painters that dress plain controls, and the device-pixel helpers for
/// world text.
/// </summary>
public static class UiSkin
{
    public static readonly Color Gold = PlateArt.BrightGold;
    public static readonly Color Ink = new(0.93f, 0.9f, 0.8f);
    public static readonly Color Dim = new(0.66f, 0.6f, 0.5f);
    public static readonly Color Health = new(0.78f, 0.12f, 0.1f);
    public static readonly Color Mana = new(0.18f, 0.36f, 0.88f);
    public static readonly Color Blocked = new(0.92f, 0.38f, 0.3f);

    /// <summary>Raised when the window's stretch, and so the device scale of world text, changes.</summary>
    public static event Action? TextScaleChanged;

    private static float textScale = 1f;
    private static Font? regular;
    private static Font? bold;

    /// <summary>The engine's own default font (no font file ships).</summary>
    public static Font RegularFont() => regular ??= new FontVariation();

    public static Font BoldFont() => bold ??= new FontVariation { VariationEmbolden = 0.6f };

    /// <summary>Bronze-edged inset; a fresh box each call, so callers may edit it. The fill follows
    /// the user's panel opacity.</summary>
    public static StyleBoxFlat Frame() => Box(new Color(0.12f, 0.09f, 0.05f, UiLook.PanelOpacity), PlateArt.Bronze, 4, 6);

    /// <summary>Gold-edged card standing on its own over the play surface.</summary>
    public static StyleBoxFlat Panel() => Box(new Color(0.08f, 0.06f, 0.04f, UiLook.PanelOpacity), Gold, 6, 14);

    public static StyleBoxFlat Slot() => Box(new Color(0.1f, 0.08f, 0.05f, 0.85f), PlateArt.Bronze, 3, 4);

    public static StyleBoxFlat SlotHover() => Box(new Color(0.16f, 0.12f, 0.07f, 0.9f), Gold, 3, 4);

    /// <summary>A slot holding something its wearer cannot use.</summary>
    public static StyleBoxFlat BlockedSlot() => Box(new Color(0.22f, 0.06f, 0.05f, 0.85f), Blocked, 3, 4);

    /// <summary>The item card, edged in the item's grade colour.</summary>
    public static StyleBox ItemPlate(Color edge) => Box(new Color(0.06f, 0.045f, 0.03f, 0.96f), edge, 4, 10);

    /// <summary>Only the content margins: the carved plate itself is drawn by the panel.</summary>
    public static StyleBox PlateMargins(int margin)
    {
        var box = new StyleBoxEmpty();
        box.SetContentMarginAll(margin);
        return box;
    }

    /// <summary>A square slot button: slot frame in every state, gold edge on hover, icon kept inside.</summary>
    public static void PaintSlot(Button button, int size = 40)
    {
        button.CustomMinimumSize = new Vector2(size, size);
        var slot = Slot();
        foreach (string state in new[] { "normal", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, slot);
        button.AddThemeStyleboxOverride("hover", SlotHover());
        FitIcon(button, size - 8);
    }

    public static void PaintField(LineEdit field)
    {
        field.AddThemeStyleboxOverride("normal", Box(new Color(0.05f, 0.04f, 0.03f, 0.9f), PlateArt.Bronze, 3, 6));
        // The focus box is drawn over the normal one, so it only adds the gold edge.
        field.AddThemeStyleboxOverride("focus", Box(new Color(0, 0, 0, 0), Gold, 3, 6));
        field.AddThemeFontOverride("font", RegularFont());
        field.AddThemeColorOverride("font_color", Ink);
        field.AddThemeColorOverride("font_placeholder_color", Dim);
    }

    /// <summary>Chat tabs are flat buttons: only the text colour marks the active one.</summary>
    public static void PaintChatTab(Button tab, bool active)
    {
        tab.AddThemeColorOverride("font_color", active ? Gold : Dim);
        tab.AddThemeColorOverride("font_hover_color", active ? Gold : Ink);
    }

    /// <summary>Tabs as slots; the page itself stays clear over the window's plate.</summary>
    public static void PaintTabs(TabContainer tabs)
    {
        tabs.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        tabs.AddThemeStyleboxOverride("tab_selected", SlotHover());
        tabs.AddThemeStyleboxOverride("tab_hovered", SlotHover());
        tabs.AddThemeStyleboxOverride("tab_unselected", Slot());
        tabs.AddThemeFontOverride("font", RegularFont());
        tabs.AddThemeColorOverride("font_selected_color", Gold);
        tabs.AddThemeColorOverride("font_hovered_color", Ink);
        tabs.AddThemeColorOverride("font_unselected_color", Dim);
    }

    /// <summary>Caps the button's icon at <paramref name="iconPx"/> wide; larger art scales down.</summary>
    public static void FitIcon(Button button, int iconPx) => button.AddThemeConstantOverride("icon_max_width", iconPx);

    /// <summary>
    /// The small outlined label named <paramref name="kind"/> over a slot, made on the first call
    /// and returned again after: "Stack" counts sit right, "Key" names left, "Index" numbers
    /// centred; on the top edge when <paramref name="onTop"/>, else on the bottom.
    /// </summary>
    public static Label Badge(Button button, string kind, bool onTop = false)
    {
        var label = button.GetNodeOrNull<Label>(kind);
        if (label != null) return label;
        label = new Label
        {
            Name = kind,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = kind == "Stack" ? HorizontalAlignment.Right
                : kind == "Key" ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            VerticalAlignment = onTop ? VerticalAlignment.Top : VerticalAlignment.Bottom,
        };
        label.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, margin: 2);
        label.AddThemeFontSizeOverride("font_size", 11);
        label.AddThemeColorOverride("font_color", Ink);
        label.AddThemeColorOverride("font_outline_color", Colors.Black);
        label.AddThemeConstantOverride("outline_size", 3);
        button.AddChild(label);
        return label;
    }

    /// <summary>
    /// Shows <paramref name="texture"/> (null clears it) in the button's "Picture", inset by
    /// <paramref name="pad"/> and kept behind the badges and overlays. It keeps its aspect unless
    /// <paramref name="stretch"/>; <paramref name="soft"/> filters it linearly rather than as crisp
    /// pixels; <paramref name="cover"/> fills the slot and crops the overflow instead of fitting.
    /// </summary>
    public static void SetPicture(Button button, Texture2D? texture, int pad = 3, bool stretch = false,
        bool soft = true, bool cover = false)
    {
        var picture = button.GetNodeOrNull<TextureRect>("Picture");
        if (picture == null)
        {
            picture = new TextureRect { Name = "Picture", MouseFilter = Control.MouseFilterEnum.Ignore,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize };
            button.AddChild(picture);
            button.MoveChild(picture, 0);
        }

        picture.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, margin: pad);
        picture.StretchMode = stretch ? TextureRect.StretchModeEnum.Scale
            : cover ? TextureRect.StretchModeEnum.KeepAspectCovered : TextureRect.StretchModeEnum.KeepAspectCentered;
        picture.TextureFilter = soft ? CanvasItem.TextureFilterEnum.Linear : CanvasItem.TextureFilterEnum.Nearest;
        picture.Texture = texture;
    }

    /// <summary>A copy whose clear pixels take their neighbours' colour, so linear filtering draws
    /// soft edges with no dark fringe.</summary>
    public static Texture2D? Soften(Texture2D? texture)
    {
        if (texture?.GetImage()?.Duplicate() is not Image image) return texture;
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        image.FixAlphaEdges();
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>Tooltips under <paramref name="root"/> get the dark card with the gold edge.</summary>
    public static void ApplyTipTheme(Control root)
    {
        var theme = new Theme();
        theme.SetStylebox("panel", "TooltipPanel", Box(new Color(0.1f, 0.07f, 0.04f, 0.98f), Gold, 4, 8));
        theme.SetColor("font_color", "TooltipLabel", Ink);
        root.Theme = theme;
    }

    /// <summary>Device pixels per canvas unit at <paramref name="item"/>: its canvas scale times the window's stretch.</summary>
    public static float DeviceScale(CanvasItem item) => item.GetGlobalTransformWithCanvas().Scale.Y * textScale;

    /// <summary>Rounds a canvas point or size to whole device pixels.</summary>
    public static Vector2 SnapToDevice(Vector2 at, float scale)
        => new(Mathf.Round(at.X * scale) / scale, Mathf.Round(at.Y * scale) / scale);

    /// <summary>Reads the window's stretch and tells world text to redraw when it changed.</summary>
    public static void SyncTextScale(Window window)
    {
        float scale = Mathf.Min((float)window.Size.X / window.ContentScaleSize.X,
            (float)window.Size.Y / window.ContentScaleSize.Y);
        if (Mathf.IsEqualApprox(scale, textScale)) return;
        textScale = scale;
        TextScaleChanged?.Invoke();
    }

    private static StyleBoxFlat Box(Color fill, Color edge, int radius, float margin)
    {
        var box = new StyleBoxFlat { BgColor = fill, BorderColor = edge };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(radius);
        box.SetContentMarginAll(margin);
        return box;
    }
}
