using System.Linq;
using Godot;

namespace MirNext;

/// <summary>
/// The simple dressed character for menus/crafting. It owns the figure textures
/// and always draws them on top of the panel art.
/// </summary>
public partial class StateDoll : Node2D
{
    Sprite2D armour;
    Sprite2D weapon;
    Sprite2D hair;
    Sprite2D pants;
    Sprite2D body;
    MirLib stateItems, pages;
    bool female, assassin;
    bool pageArt;

    public const int WoodenImage = 30;
    public const int DragonImage = 57;
    public const int DressImage = 60;

    ShaderMaterial glowMat;
    BladeSparks sparks;
    string glowElement = "fire";
    float glowAmount = 1f;

    public override void _Ready()
    {
        stateItems = MirLib.Open("Stateitem.mir");
        pages = MirLib.Open("Prguse.mir");
        body = new Sprite2D { Centered = false, Name = "Body", ZIndex = -3, Visible = true,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
            Texture = UiSkin.Soften(GD.Load<Texture2D>("res://assets/ui/body.png")) };
        pants = new Sprite2D { Centered = false, Name = "Pants", ZIndex = -2,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear };
        // The legs art is optional. Without it the pants keep no texture and are only shown as a
        // fallback.
        var legs = MirLib.Open("CArmour/00.mir")?.Frame(17);
        if (legs != null)
        {
            pants.Texture = UiSkin.Soften(legs.Texture);
            pants.Position = new Vector2(108, 36);
        }
        armour = new Sprite2D { Centered = false, Name = "Armour",
            TextureFilter = CanvasItem.TextureFilterEnum.Linear };
        weapon = new Sprite2D { Centered = false, Name = "Weapon", ZIndex = 1,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear };
        hair = new Sprite2D { Centered = false, Name = "Hair", ZIndex = 2,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear };
        AddChild(body); AddChild(pants); AddChild(armour); AddChild(weapon); AddChild(hair);
        ApplyFigure();
        // ApplyFigure never touches the pants, and UsePageArt may run before the sprites exist, so
        // the stored flag is applied here.
        if (pageArt) pants.Visible = false;
        EnsureGlow();
    }

    public void UsePageArt()
    {
        pageArt = true;
        if (pants != null) pants.Visible = false;
    }

    public override void _Process(double delta) => TickGlow();

    /// <summary>Element tint for the equipped weapon's edge. An empty element
    /// leaves the blade unlit.</summary>
    public void SetGlow(string element)
    {
        glowElement = element ?? "";
        // An empty element gives amount 0, which turns the glow off without clearing the shader
        // colour.
        glowAmount = glowElement.Length == 0 ? 0f : 1f;
        TickGlow();
    }

    public void SetFigure(bool female, bool assassin)
    {
        this.female = female; this.assassin = assassin;
        // Before _Ready the sprites are null; the stored sex and class are applied when _Ready
        // calls ApplyFigure.
        if (body == null) return;
        ApplyFigure();
    }

    void ApplyFigure()
    {
        if (body != null)
        {
            // 'body-f.png' is the female picture, 'body.png' the male one.
            string path = female ? "res://assets/ui/body-f.png" : "res://assets/ui/body.png";
            body.Texture = UiSkin.Soften(GD.Load<Texture2D>(path));
            body.Position = Vector2.Zero;       // the full shell draws itself
            body.Visible = body.Texture != null;
        }
        if (hair == null) return;
        // Hair base 441, +20 with the assassin hair, +40 for female.
        // File slot 1 past that holds the picture.
        int image = 441 + (assassin ? 20 : 0) + (female ? 40 : 0);
        var hairFrame = pages?.Frame(image + 1);
        if (hairFrame == null) { hair.Visible = false; return; }
        // The assassin hair sits high and left of the spot the other art
        // draws by — nudge right and down to match.
        int offX = assassin ? (female ? 4 : 6) : 0, offY = assassin ? (female ? 18 : 25) : 0;
        hair.Texture = UiSkin.Soften(hairFrame.Texture);
        // Uses the same (8,90) anchor as Place, so the hair lines up with the gear frames.
        hair.Position = new Vector2(hairFrame.X - 8 + offX, hairFrame.Y - 90 + offY);
        hair.Visible = true;
    }

    /// <summary>Dresses the figure the way the game shows it — armour, or the
    /// default robe, then the equipped weapon.</summary>
    public void ShowGear(bool dress, string weaponId, int weaponImage = 0, int armourImage = 0)
    {
        // Armour draws the set item's own Stateitem.mir frame, else the robe
        // when dressed. The caller resolves the image from its page table.
        int armourIndex = armourImage > 0 ? armourImage : (dress ? DressImage : 0);
        // Weapon frames live in Stateitem.mir (30 = wooden, 57 = dragon).
        int weaponIndex = weaponImage > 0 ? weaponImage : WeaponImage(weaponId);
        // Armour and weapon each hide themselves when their image resolves to 0.
        Place(this.armour, Picture(armourIndex));
        AimGlow(Place(this.weapon, Picture(weaponIndex)));
        // The legs only stand in when the body art is missing.
        if (body != null) body.Visible = body.Texture != null;
        // The pants show only when there is no body art, so the legs never draw over the body
        // picture.
        if (pants != null) pants.Visible = body == null || body.Texture == null;
        Present(fitted);
    }

    /// <summary>The margin the page art leaves around the body view, used when
    /// the doll free-fits inside the window without a panel.</summary>
    public Vector2 PagePad { get; set; }
    Vector2 fitted = new(264, 340);  // body view

    /// <summary>Free-fit: the window is about the doll's size — centre it on
    /// the window instead of leaving it at the panel's middle.</summary>
    public void FitInto(Vector2 view)
    {
        // A view narrower than 8 keeps the previous fit, which starts at 264x340.
        if (view.X >= 8) fitted = view;   // narrower views keep the last fit
        Present(fitted);
    }

    void Present(Vector2 view)
    {
        // Centre the scaled doll on the body view. Scaled pair, so the
        // unscaled placement constants hold.
        const float s = 1.18f;
        var gear = new Vector2(121.5f, 158.5f);   // armour/doll gear span (stable pivot)
        Scale = new Vector2(s, s);
        // Position is the window centre minus the scaled gear pivot, so the doll's pivot lands
        // mid-view. With PagePad zero and the default 264x340 view: 132 - 121.5*1.18 ≈ -11.4 and
        // 170 - 158.5*1.18 ≈ -17.0.
        Position = PagePad + view * 0.5f - gear * s;
    }

    // Item picture = the weapon or dress frame plus one.
    public static int IconFor(bool dress, string weaponId, bool weapon)
    {
        int image = weapon ? WeaponImage(weaponId) : (dress ? DressImage : 0);
        return Picture(image);
    }

    // Wooden = 30, dragon = 57, else 0 (weapon ids "00"/"29").
    static int WeaponImage(string weaponId) =>
        weaponId == "29" ? DragonImage : weaponId == "00" ? WoodenImage : 0;
    /// <summary>
    /// Zero stays zero, so Place sees no image and hides the sprite. For example, 57 gives frame
    /// 58.
    /// </summary>
    static int Picture(int image) => image > 0 ? image + 1 : 0;

    /// <summary>Places a Stateitem.mir gear piece in the doll and shows it
    /// only when the item is worn. The sprite is anchored at the frame
    /// offsets minus (8,90). Returns the placed frame so the caller can
    /// re-aim the glow.</summary>
    MirFrame Place(Sprite2D sprite, int image)
    {
        var frame = image > 0 ? stateItems?.Frame(image) : null;
        // A missing sprite or frame hides the piece and returns null, so AimGlow leaves the sparks
        // and tip where they were.
        if (sprite == null || frame == null) { if (sprite != null) sprite.Visible = false; return null; }
        sprite.Texture = UiSkin.Soften(frame.Texture);
        sprite.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
        sprite.Position = new Vector2(frame.X - 8, frame.Y - 90);
        sprite.Visible = true;
        return frame;
    }

    // Weapon-only element glow: a shader on the blade sprite plus sparks
    // riding the weapon sprite along the aimed edge.
    void EnsureGlow()
    {
        var shader = GD.Load<Shader>("res://Shaders/weapon_glow.gdshader");
        // Without the shader or the weapon sprite, glowMat and sparks stay null, and every glow
        // call skips them.
        if (shader == null || weapon == null) return;
        glowMat = new ShaderMaterial { Shader = shader };
        weapon.Material = glowMat;
        sparks = BladeSparks.Make(true);
        // Parenting the sparks to the weapon makes them move, scale and hide together with the
        // blade.
        weapon.AddChild(sparks);
    }

    void AimGlow(MirFrame frame)
    {
        if (frame == null) return;
        var (tip, outward) = BladeSparks.End(frame, new Vector2(0f, -1f));
        if (sparks != null) { sparks.Position = tip; sparks.SetOutward(outward); }
        // The size check avoids dividing by zero. Adding 0.5 aims at the centre of the tip pixel.
        if (glowMat != null && frame.Width > 0 && frame.Height > 0)
            glowMat.SetShaderParameter("tip_uv",
                new Vector2((tip.X + 0.5f) / frame.Width, (tip.Y + 0.5f) / frame.Height));
    }

    void TickGlow()
    {
        if (glowMat != null)
        {
            // Even when the glow is off, the shader still gets a real colour, so an empty element
            // falls back to the fire tint.
            var c = VfxPlayer.ElementColor(glowElement.Length == 0 ? "fire" : glowElement);
            glowMat.SetShaderParameter("element_color", new Vector3(c.R, c.G, c.B));
            glowMat.SetShaderParameter("amount", glowAmount);
            glowMat.SetShaderParameter("pulse", 1f);
        }
        // Sparks only play while the glow amount is above zero and the weapon is actually shown.
        sparks?.Apply(glowElement, glowAmount > 0f && weapon != null && weapon.Visible);
    }
}
