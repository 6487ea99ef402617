using System.Collections.Generic;
using Godot;

namespace MirNext;

/// A classic Mir map, drawn the way the old client drew it: every cell decoded
/// from the .MAP, ground as stacked isometric strips, buildings and trees as
/// real sprites with their true baselines, and torches that burn at night.
///
/// The tile cache is refreshed as a camera window, not once per map: cells that
/// stay in view keep their sprites, cells that arrive are decoded, and cells that
/// leave are parked for reuse.
public partial class MapView : Node2D
{
    /// Terrain, borders and the strips drawn over them.
    public Node2D Sort { get; private set; }

    /// Screen-fixed pixel art: the cursor highlight, drawn after the scene so no
    /// tile can cover it.
    public Node2D Overlay { get; private set; }

    /// Other people's names, drawn in a layer of their own so nothing in the
    /// scene can sort over them.
    public Node2D ScreenNames { get; private set; }

    /// True while a generated cave is shown instead of a map.
    public bool InCave { get; private set; }

    /// A red full moon reddens the night, set by the host when the clock is on one.
    public bool RedMoon { get; set; }

    public string PlaceName { get; private set; } = "Greenfield";

    private string loadedPath = "";

    public int ExitX { get; private set; } = -1;
    public int ExitY { get; private set; } = -1;

    // ------------------------------------------------------------------ world

    private TileMapLayer ground;
    private TileSetAtlasSource atlas;
    private char[,] province;
    private byte[] cave;
    private int caveW, caveH;

    public int Width { get; private set; }
    public int Height { get; private set; }

    private MirMap mir;

    // --------------------------------------------------------------- overlays

    private Node2D floor, scenery, lights;
    private readonly Dictionary<(int x, int y, int layer), Placed> tiles = new();
    private readonly Dictionary<int, Node2D> floorRows = new();
    private readonly Dictionary<int, Node2D> sceneryRows = new();
    private readonly Stack<Sprite2D> floorPool = new(), sceneryPool = new();
    private int tilePass;
    private CanvasModulate night;
    private Texture2D glowTex;
    private TorchLight heldLight;
    private string heldTorch = "";
    private Vector2 heldAt;

    /// The tone of each map frame, by library and index, cached for the charts.
    private readonly Dictionary<(int library, int index), Color> tileSwatch = new();

    private static Texture2D SoftDisc(int size)
    {
        var img = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        float r = (size - 1) * 0.5f;
        var c = new Vector2(r, r);
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float d = c.DistanceTo(new Vector2(x, y)) / r;
            // Alpha falls off with a 1.7 power, zero at the rim and beyond. The corners of the
            // square stay clear.
            float a = d >= 1f ? 0f : Mathf.Pow(1f - d, 1.7f);
            img.SetPixel(x, y, new Color(1f, 1f, 1f, a));
        }
        return ImageTexture.CreateFromImage(img);
    }

    /// One lit torch or brazier. The flame is an additive core and a wider glow, each a
    /// texture, and a point light does the lighting; flickering is a few sines that stop
    /// the lamp sitting still.
    private sealed partial class TorchLight : Node2D
    {
        private readonly PointLight2D lamp;
        private readonly Sprite2D core, body;
        public float Desired { get; private set; }
        public int Row;
        public float Phase;
        public float Radius = 360f;
        public bool Carried;

        public TorchLight(Texture2D disc)
        {
            var add = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            core = Flame(disc, add, new Color(1.0f, 0.92f, 0.55f, 0.9f), 0.22f);
            body = Flame(disc, add, new Color(1.0f, 0.42f, 0.08f, 0.55f), 0.40f);
            AddChild(body);
            AddChild(core);

            lamp = new PointLight2D
            {
                Texture = disc,
                TextureFilter = CanvasItem.TextureFilterEnum.Linear,
                Color = new Color(1.0f, 0.62f, 0.22f, 1f),
                BlendMode = Light2D.BlendModeEnum.Add,
                ShadowEnabled = false,
                Energy = 0f,
                RangeZMin = -4096,
                RangeZMax = 4096,
            };
            AddChild(lamp);
        }

        public void Flicker(float time, float night)
        {
            float a = Mathf.Sin(time * 7.5f + Phase) * Mathf.Sin(time * 3.1f + Phase * 2.0f);
            // a runs from -1 to 1, so flick runs from 0 to 1 and bob from -1.6 to 1.6 pixels.
            float flick = 0.5f + 0.5f * a;
            float bob = (flick - 0.5f) * 3.2f;
            core.Visible = !Carried;
            body.Visible = !Carried;
            core.Position = new Vector2(0f, bob);
            body.Position = new Vector2(Mathf.Sin(time * 4.0f + Phase) * 1.2f, 3f + bob * 0.35f);
            core.Scale = new Vector2(0.18f, 0.26f) * (0.75f + 0.40f * flick);
            body.Scale = new Vector2(0.30f, 0.46f) * (0.72f + 0.40f * flick);
            // The disc is 128 pixels, so scale is radius/128. Example: 360 gives 2.81, plus up to
            // 3% of flicker.
            lamp.Scale = Vector2.One * (Radius / 128f) * (0.97f + 0.03f * flick);
            // A ground torch reads the day clock; a carried light keeps some glow
            // even by day.
            float level = Carried ? Mathf.Lerp(0.55f, 1.65f, night) : night;
            Desired = level * (1.28f + 0.08f * flick);
            SetEnergy(Desired);
            lamp.Color = new Color(1.0f, 0.56f + 0.03f * flick, 0.16f, 1f);
        }

        /// Dims the light and its flame together, so a halo dimmed to nothing
        /// does not leave its flame lit.
        public void SetEnergy(float energy)
        {
            lamp.Energy = energy;
            // With a near-zero Desired, the flame keeps full alpha instead of dividing by almost
            // nothing.
            float f = Desired <= 0.01f ? 1f : Mathf.Clamp(energy / Desired, 0f, 1f);
            core.Modulate = new Color(1.0f, 0.92f, 0.55f, 0.9f * f);
            body.Modulate = new Color(1.0f, 0.42f, 0.08f, 0.55f * f);
        }

        private static Sprite2D Flame(Texture2D disc, Material add, Color color, float scale) =>
            new()
            {
                Texture = disc,
                Centered = true,
                Material = add,
                Modulate = color,
                Scale = new Vector2(scale, scale * 1.35f),
                TextureFilter = CanvasItem.TextureFilterEnum.Linear,
            };
    }

    private sealed class Placed
    {
        public Sprite2D Sprite;
        public int Pass;
        public bool Flat;
        public int Row;
    }

    private struct Bowl
    {
        public Vector2 At;
        public int Row;
        public int X;
        public int Y;
    }

    private readonly List<TorchLight> torches = new();
    private readonly List<Vector2> flameAt = new();
    private readonly List<Bowl> bowls = new();
    private int torchUsed;
    private float nightAmount;

    /// The whole-map chart, built a band of rows per call so a large map never
    /// stalls a frame.
    private Texture2D chartTex;
    private string chartKey;
    private int chartSerial;
    private const int ChartRow = 192;
    private byte[] chartKind;
    private byte[] chartBytes;
    private int chartKindY, chartColorY;

    /// The local chart around the party and the window it was built for, so a
    /// repeat request or a one-step move reuses what is already built.
    private Texture2D localTex;
    /// <summary>
    /// Starting localX at int.MinValue makes the first request miss the cache.
    /// </summary>
    private int localX = int.MinValue, localY, localSerial = -1;
    private int localOriginX, localOriginY, localSpanX, localSpanY;
    private Color[] localGrid, localSwap;
    private byte[] localBytes;

    // ------------------------------------------------------------------- view

    private int viewX = int.MinValue, viewY = int.MinValue;

    public override void _Ready()
    {
        var set = new TileSet
        {
            TileShape = TileSet.TileShapeEnum.Isometric,
            TileLayout = TileSet.TileLayoutEnum.DiamondDown,
            TileSize = new Vector2I(64, 32),
        };

        atlas = new TileSetAtlasSource
        {
            Texture = GD.Load<Texture2D>("res://assets/tiles.png"),
            TextureRegionSize = new Vector2I(64, 32),
        };

        // one slot per province and cave tile
        for (int i = 0; i < 8; i++)
            atlas.CreateTile(new Vector2I(i, 0));

        set.AddSource(atlas, 0);

        // Ground and floor sit at -3000, below every row depth, so nothing sorted can fall under
        // them.
        ground = new TileMapLayer
        {
            Name = "Ground",
            TileSet = set,
            ZIndex = MirMap.DepthFloor,
        };
        AddChild(ground);

        floor = new Node2D { Name = "Floor", ZIndex = MirMap.DepthFloor };
        AddChild(floor);

        scenery = new Node2D { Name = "Scenery", YSortEnabled = false };
        AddChild(scenery);

        lights = new Node2D { Name = "Lights" };
        AddChild(lights);

        // Player, characters, monsters, NPCs, effects and canopy all live here,
        // sorted by their own depth. Anything that must stay above that belongs in
        // Overlay, a CanvasLayer of its own.
        Sort = new Node2D { Name = "Sort", YSortEnabled = true };
        AddChild(Sort);

        // The tint applies to this canvas only. The overlay and name layers are separate canvases
        // and stay untinted.
        night = new CanvasModulate { Color = Colors.White };
        AddChild(night);
        glowTex = SoftDisc(128);

        // Overlay lives in a layer of its own, so nothing in the scene below can
        // cover it.
        var overlayLayer = new CanvasLayer { Name = "HoverLayer", Layer = 1, FollowViewportEnabled = true };
        AddChild(overlayLayer);
        Overlay = new Node2D { Name = "HoverOverlay" };
        overlayLayer.AddChild(Overlay);

        // Names sit in a layer of their own, above everything the world can paint.
        var nameLayer = new CanvasLayer { Name = "NameLayer", Layer = 2, FollowViewportEnabled = false };
        AddChild(nameLayer);
        ScreenNames = new Node2D { Name = "ScreenNames" };
        nameLayer.AddChild(ScreenNames);
        ArtOptions.Changed += RefreshArt;
    }

    /// <summary>
    /// Unsubscribing keeps the static event from calling into a freed node.
    /// </summary>
    public override void _ExitTree() => ArtOptions.Changed -= RefreshArt;

    private void RefreshArt()
    {
        if (mir == null || InCave)
            return;
        ReleaseTiles();
        int x = viewX, y = viewY;
        // Clearing viewX stops Focus from treating the same cell as already shown. The current
        // depth origin is passed back in, so the split does not move.
        viewX = int.MinValue;
        if (x != int.MinValue)
            Focus(x, y, MirMap.DepthOrigin * MirMap.CellH);
    }

    /// Shows a numbered Mir map if its extracted bundle is present. The client stays
    /// loadable when a map has not been extracted.
    public bool ShowMirMap(string id = "0")
    {
        if (string.IsNullOrEmpty(id))
            id = "0";
        string path = MirMap.PathFor(id);
        // re-entering the map already shown must not rebuild its tiles
        if (!InCave && mir != null && loadedPath == path)
            return true;
        if (!System.IO.File.Exists(path))
            return false;
        var loaded = MirMap.Load(path, id == "0");
        if (loaded == null)
            return false;

        mir = loaded;
        loadedPath = path;
        InCave = false;
        ExitX = ExitY = -1;
        string title = LinkBook.Title(id);
        PlaceName = string.IsNullOrEmpty(title) ? id : title;
        Width = mir.Width;
        Height = mir.Height;
        // A new serial invalidates both the whole-map chart and the local chart.
        chartSerial++;
        chartTex = null;
        // A Mir map draws its ground as sprites, so the province tile layer is hidden.
        ground.Visible = false;
        viewX = viewY = int.MinValue;
        HideMirSprites();
        return true;
    }

    public override void _Process(double delta)
    {
        // Only a Mir map darkens at night; provinces and caves stay lit.
        float target = (mir != null && !InCave) ? NightDarkness() : 0f;
        // Exponential easing toward the target, so the fade speed does not depend on frame rate.
        // At 60 frames a second each frame closes about 2.6% of the gap (1 - e^(-1.6/60)).
        // Reaching most of the way takes a couple of seconds.
        nightAmount = Mathf.Lerp(nightAmount, target, 1f - Mathf.Exp(-(float)delta * 1.6f));
        if (night != null)
        {
            var c = Colors.White.Lerp(new Color(0.13f, 0.12f, 0.18f, 1f), nightAmount);
            if (RedMoon && mir != null && !InCave)
                c = c.Lerp(new Color(1f, 0.55f, 0.48f, 1f), 0.22f);
            night.Color = c;
        }
        float time = Time.GetTicksMsec() / 1000f;
        for (int i = 0; i < torchUsed; i++)
            torches[i].Flicker(time, nightAmount);
        TickHeldLight(time);
        CapLights();
    }

    /// The light the player carries: where it is held and the name of the item
    /// that burns, which decides how far it reaches.
    public void SetHeldLight(Vector2 globalAt, string torchName)
    {
        heldAt = globalAt;
        heldTorch = torchName ?? "";
    }

    private void TickHeldLight(float time)
    {
        float radius = HeldRadius(heldTorch);
        if (radius <= 0f || glowTex == null)
        {
            if (heldLight != null) heldLight.Visible = false;
            return;
        }
        if (heldLight == null)
        {
            heldLight = new TorchLight(glowTex) { Carried = true };
            AddChild(heldLight);
        }
        heldLight.Visible = true;
        heldLight.GlobalPosition = heldAt;
        // The burning item's own circle, held at it.
        heldLight.Radius = radius;
        heldLight.Flicker(time, nightAmount);
    }

    /// Lamps whose halos overlap would add up to a white blaze. The brightest
    /// single lamp sets a ceiling, and each lamp whose own energy plus the share
    /// of its overlapping neighbours passes it is scaled back to that ceiling.
    private void CapLights()
    {
        // The held light, when visible, takes index torchUsed in the loops below. So every index
        // below 'used' maps to exactly one lamp.
        int used = torchUsed + (heldLight != null && heldLight.Visible ? 1 : 0);
        if (used == 0) return;
        const float DimEnergy = 0.2f;
        // The ceiling never drops below DimEnergy. Lamps that are all dim by day are therefore
        // never scaled down against one another.
        float ceiling = DimEnergy;
        for (int i = 0; i < torchUsed; i++)
            if (torches[i].Visible)
                ceiling = Mathf.Max(ceiling, torches[i].Desired);
        if (heldLight != null && heldLight.Visible)
            ceiling = Mathf.Max(ceiling, heldLight.Desired);

        for (int i = 0; i < used; i++)
        {
            var lamp = i < torchUsed ? torches[i] : heldLight;
            if (lamp == null || !lamp.Visible) continue;
            float shared = 0f;
            var at = lamp.GlobalPosition;
            for (int j = 0; j < used; j++)
            {
                if (i == j) continue;
                var other = j < torchUsed ? torches[j] : heldLight;
                if (other == null || !other.Visible) continue;
                // Halos only count as overlapping within 38% of their combined radii. Two
                // 860-pixel braziers interact within about 654 pixels of each other.
                float reach = (lamp.Radius + other.Radius) * 0.38f;
                if (reach < 1f) continue;
                float apart = at.DistanceTo(other.GlobalPosition);
                if (apart >= reach) continue;
                shared += other.Desired * (1f - apart / reach);
            }
            float summed = lamp.Desired + shared;
            // Worked example: two lamps, each with Desired 1.3, sit half their reach apart. Each
            // one's shared is 0.65 and summed is 1.95. With the ceiling at 1.3, each is set to 1.3
            // * 1.3 / 1.95 ≈ 0.87.
            lamp.SetEnergy(summed <= ceiling ? lamp.Desired : lamp.Desired * ceiling / summed);
        }
    }

    /// How far a burning item carries its light in the world, keyed on its own
    /// name. No name means no light.
    public static float HeldRadius(string name)
    {
        // Spaces and hyphens are removed and case is ignored. "Dragon-Lantern" and "dragonlantern"
        // match alike.
        string n = (name ?? "").Replace(" ", "").Replace("-", "").ToLowerInvariant();
        if (n.Length == 0) return 0f;
        // The order decides overlaps: a name containing both "dragon" and "lantern" gets 1200, not
        // 640.
        if (n.Contains("candle")) return 360f;
        if (n.Contains("peddler")) return 1100f;
        if (n.Contains("dragon")) return 1200f;
        if (n.Contains("lantern")) return 640f;
        // Any other non-empty name gets the default reach.
        return 820f;
    }

    /// True when this level carries authored Mir art. The host consults it
    /// before drawing a character, so a live player steps behind a house or
    /// a tree row instead of always painting over the level.
    public bool UsesRowDepth => mir != null && !InCave;

    /// True when a placed sprite covers the body and is far enough forward to
    /// hide it. Trees, houses and ruins all qualify; floor art never hides a body.
    public bool Hides(Rect2 body, int row)
    {
        if (!UsesRowDepth)
            return false;
        int far = MirMap.DepthAt(row, 8);
        foreach (var placed in tiles.Values)
        {
            var sprite = placed.Sprite;
            if (placed.Flat || !sprite.Visible || sprite.Texture == null)
                continue;
            // A sprite's effective depth adds its row node's z, because the sprite's own z is only
            // 0 to 7.
            int z = sprite.ZIndex + (sprite.GetParent() is Node2D parent ? parent.ZIndex : 0);
            // Only sprites deeper than the body's row, plus 8, can hide it.
            if (z <= far)
                continue;
            // The on-screen rectangle of the sprite, built in the same local space as the body
            // rectangle.
            var size = sprite.RegionEnabled ? sprite.RegionRect.Size : sprite.Texture.GetSize();
            var at = sprite.Position + sprite.Offset;
            if (sprite.Centered)
                at -= size * 0.5f;
            if (new Rect2(at, size).Intersects(body))
                return true;
        }
        return false;
    }

    /// Slide the window to (x, y) when a camera stops. Every cell the old window
    /// holds and the new one keeps stays put; only cells that arrive are decoded.
    public void Focus(int x, int y, float seenY)
    {
        // The depth split is the row under the seen point. Example: seenY 700 gives row 21, since
        // 700/32 = 21.9 floored.
        int origin = Mathf.FloorToInt(seenY / MirMap.CellH);
        bool shifted = origin != MirMap.DepthOrigin;
        MirMap.SetDepthOrigin(origin);
        // An unchanged window decodes nothing. Only the row depths move when the split shifts.
        if (mir == null || InCave || (x == viewX && y == viewY))
        {
            // The rows and torches still take the new split.
            if (shifted)
                SeatRows();
            return;
        }

        viewX = x;
        viewY = y;
        DrawMirView();
    }

    public void ShowProvince(ProvinceFile provinceFile)
    {
        mir = null;
        ground.Visible = true;
        HideMirSprites();
        InCave = false;
        ExitX = ExitY = -1;
        PlaceName = string.IsNullOrEmpty(provinceFile.Name) ? "Greenfield" : provinceFile.Name;
        chartSerial++;
        chartTex = null;

        var rows = provinceFile.Rows;
        Height = rows.Count;
        // Width comes from the first row. Shorter rows leave their missing cells as '\0', which
        // counts as walkable ground.
        Width = rows.Count == 0 ? 0 : rows[0].Length;
        province = new char[Width, Height];

        ground.Clear();
        for (int y = 0; y < Height; y++)
        {
            string row = rows[y];
            for (int x = 0; x < Width && x < row.Length; x++)
            {
                char c = row[x];
                province[x, y] = c;
                ground.SetCell(new Vector2I(x, y), 0, new Vector2I(ProvinceTile(c), 0));
            }
        }
    }

    public void ShowCave(int width, int height, byte[] rle, int exitX, int exitY)
    {
        // If the decoded run total differs from width*height, the call changes nothing and the
        // current place stays shown.
        byte[] tiles = DecodeRle(rle, width * height);
        if (tiles.Length != width * height)
            return;

        ground.Visible = true;
        HideMirSprites();
        InCave = true;
        PlaceName = "Cave";
        chartSerial++;
        chartTex = null;
        caveW = Width = width;
        caveH = Height = height;
        cave = tiles;
        ExitX = exitX;
        ExitY = exitY;

        ground.Clear();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                ground.SetCell(
                    new Vector2I(x, y),
                    0,
                    new Vector2I(CaveTile(tiles[y * width + x]), 0));
    }

    /// <summary>
    /// A Mir map uses a plain 48x32 grid. Provinces and caves go through the isometric tile layer
    /// instead.
    /// </summary>
    public Vector2 CellToWorld(int x, int y) =>
        mir != null && !InCave
            ? new Vector2(x * MirMap.CellW, y * MirMap.CellH)
            : ground.MapToLocal(new Vector2I(x, y));

    public Vector2I WorldToCell(Vector2 local) =>
        mir != null && !InCave
            ? new Vector2I(
                Mathf.FloorToInt(local.X / MirMap.CellW),
                Mathf.FloorToInt(local.Y / MirMap.CellH))
            : ground.LocalToMap(local);

    public bool InBounds(int x, int y) =>
        x >= 0 && y >= 0 && x < Width && y < Height;

    public bool Walkable(int x, int y)
    {
        if (!InBounds(x, y)) return false;
        // In a cave any nonzero tile is walkable; 0 is wall.
        if (InCave) return cave != null && cave[y * caveW + x] != 0;
        if (mir != null) return mir.Walkable(x, y);
        return province[x, y] != '#';
    }

    public bool Safe(int x, int y)
    {
        if (InCave || !InBounds(x, y)) return false;
        if (mir != null) return mir.Safe(x, y);
        char c = province[x, y];
        return c == 'S' || c == 'P';
    }

    /// Whether footsteps sound on hard ground: always in a cave, on safe cells
    /// of a map, and on paths, stone and trees in a province.
    public bool HardGround(int x, int y)
    {
        if (InCave) return true;
        if (!InBounds(x, y)) return false;
        if (mir != null)
            return mir.Safe(x, y);
        char c = province[x, y];
        return c == 'S' || c == 'P' || c == '#';
    }

    /// The chart of this whole place: blocked, open, safe and cave-mouth cells,
    /// read out of the map's own cell flags. Returns null until it is finished.
    public Texture2D Chart()
    {
        // The serial changes on every place switch. A new key therefore restarts the band-by-band
        // build even when the size and kind stay the same.
        string key = $"{chartSerial}:{(InCave ? "cave" : "world")}:{Width}x{Height}";
        if (chartTex != null && chartKey == key) return chartTex;
        if (Width < 1 || Height < 1) return null;
        // A partly built chart for the same key continues where it stopped rather than starting
        // over.
        if (chartKey != key || chartKind == null)
        {
            chartKey = key;
            chartTex = null;
            chartKindY = 0;
            chartColorY = 0;
            chartKind = new byte[Width * Height];
            chartBytes = null;
        }

        if (chartKindY < Height)
        {
            int to = System.Math.Min(Height, chartKindY + ChartRow);
            FillChartKind(chartKindY, to);
            chartKindY = to;
            // Each call fills at most ChartRow rows and then returns null. All kinds must exist
            // before any colour is computed, because the colour pass reads the rows above and
            // below. A 1000-row map takes six kind calls and then six colour calls.
            return null;
        }
        if (chartBytes == null) chartBytes = new byte[Width * Height * 4];
        if (chartColorY < Height)
        {
            int to = System.Math.Min(Height, chartColorY + ChartRow);
            FillChartColor(chartColorY, to);
            chartColorY = to;
            // The texture is built only once the last colour band is written. The scratch arrays
            // are then dropped, so a finished chart holds only its texture.
            if (chartColorY < Height) return null;
            var image = Image.CreateFromData(Width, Height, false, Image.Format.Rgba8, chartBytes);
            chartTex = ImageTexture.CreateFromImage(image);
            chartKind = null;
            chartBytes = null;
        }
        return chartTex;
    }

    public static Texture2D PaintChart(MirMap map)
    {
        if (map == null || map.Width < 1 || map.Height < 1 || map.Flags == null) return null;
        int w = map.Width, h = map.Height;
        var kind = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                byte v = map.Flags[row + x];
                // Flag 0 is blocked, 2 or 5 is safe, and any other value is open. The map's cave
                // cell overrides all three.
                byte k = (byte)(v == 0 ? 0 : (v == 2 || v == 5) ? 2 : 1);
                if (x == map.CaveX && y == map.CaveY) k = 3;
                kind[row + x] = k;
            }
        }
        var bytes = new byte[w * h * 4];
        int put = 0;
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                byte k = kind[row + x];
                byte r, g, b;
                if (k == 1) { r = 158; g = 133; b = 82; }
                else if (k == 2) { r = 97; g = 140; b = 87; }
                else if (k == 3) { r = 140; g = 97; b = 51; }
                else if (BlockedAround(kind, w, h, x, y) < 5) { r = 119; g = 100; b = 64; }
                else { r = 46; g = 38; b = 31; }
                bytes[put++] = r; bytes[put++] = g; bytes[put++] = b; bytes[put++] = 255;
            }
        }
        var image = Image.CreateFromData(w, h, false, Image.Format.Rgba8, bytes);
        return ImageTexture.CreateFromImage(image);
    }

    private void FillChartKind(int y0, int y1)
    {
        int w = Width;
        var flags = (mir != null && !InCave) ? mir.Flags : null;
        int caveX = mir != null ? mir.CaveX : -1;
        int caveY = mir != null ? mir.CaveY : -1;
        for (int y = y0; y < y1; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                byte k;
                if (flags != null)
                {
                    byte v = flags[row + x];
                    k = (byte)(v == 0 ? 0 : (v == 2 || v == 5) ? 2 : 1);
                    if (x == caveX && y == caveY) k = 3;
                }
                else
                {
                    k = 0;
                    if (Walkable(x, y)) k = Safe(x, y) ? (byte)2 : (byte)1;
                    if (CaveMouth(x, y)) k = 3;
                }
                chartKind[row + x] = k;
            }
        }
    }

    private void FillChartColor(int y0, int y1)
    {
        int w = Width, h = Height;
        var kind = chartKind;
        var bytes = chartBytes;
        for (int y = y0; y < y1; y++)
        {
            int row = y * w;
            int put = row * 4;
            for (int x = 0; x < w; x++)
            {
                byte k = kind[row + x];
                byte r, g, b;
                if (k == 1) { r = 158; g = 133; b = 82; }
                else if (k == 2) { r = 97; g = 140; b = 87; }
                else if (k == 3) { r = 140; g = 97; b = 51; }
                else if (BlockedAround(kind, w, h, x, y) < 5) { r = 119; g = 100; b = 64; }
                else { r = 46; g = 38; b = 31; }
                bytes[put++] = r; bytes[put++] = g; bytes[put++] = b; bytes[put++] = 255;
            }
        }
    }

    /// Counts the blocked cells in the 3x3 block around (x, y); cells off the
    /// map count as blocked.
    private static int BlockedAround(byte[] kind, int w, int h, int x, int y)
    {
        int blocked = 0;
        for (int yy = y - 1; yy <= y + 1; yy++)
        {
            // The unsigned cast folds the negative and the too-large cases into one compare: -1
            // becomes a huge value, which is >= h.
            bool rowOut = (uint)yy >= (uint)h;
            int row = yy * w;
            for (int xx = x - 1; xx <= x + 1; xx++)
                if (rowOut || (uint)xx >= (uint)w || kind[row + xx] == 0) blocked++;
        }
        return blocked;
    }

    /// The window around where the party stands, the same one the local chart
    /// is built over.
    public void LocalFrame(int cx, int cy, out int x0, out int y0, out int spanX, out int spanY) =>
        LocalSpan(cx, cy, out x0, out y0, out spanX, out spanY);

    /// A window of grid cells sized from the visible screen, centred on (cx, cy).
    private void LocalSpan(int cx, int cy, out int x0, out int y0, out int spanX, out int spanY)
    {
        // Without a viewport the window is sized as if for 1280x720.
        var view = GetViewport()?.GetVisibleRect().Size ?? new Vector2(1280, 720);
        // Example: a 1280x720 view gives spanX ceil(1280/1.25/48)*2 = 44 and spanY
        // ceil(720/1.25/32)*2 = 36.
        spanX = Mathf.Max(16, Mathf.CeilToInt(view.X / 1.25f / MirMap.CellW) * 2);
        spanY = Mathf.Max(12, Mathf.CeilToInt(view.Y / 1.25f / MirMap.CellH) * 2);
        x0 = cx - spanX / 2;
        y0 = cy - spanY / 2;
    }

    /// The area around the party, read out of the same cell records the world is
    /// drawn from, as one texture with a pixel per cell.
    public Texture2D LocalChart(int cx, int cy)
    {
        LocalSpan(cx, cy, out int x0, out int y0, out int spanX, out int spanY);
        if (localTex != null && localX == cx && localY == cy
            && localSerial == chartSerial && localSpanX == spanX && localSpanY == spanY)
            return localTex;

        Color outside = new(0.07f, 0.06f, 0.05f, 1f);
        int n = spanX * spanY;
        bool whole = localGrid != null && localGrid.Length == n
            && localSerial == chartSerial && localSpanX == spanX && localSpanY == spanY;
        if (!whole)
        {
            // A new place or a new window size: build the grid from scratch.
            if (localGrid == null || localGrid.Length != n)
                localGrid = new Color[n];
            FillGrid(localGrid, x0, y0, spanX, spanY, outside);
        }
        else
        {
            // The same place, moved: what is already built is read out of where
            // it sits, and only the cells that slid in are looked up.
            int shiftX = x0 - localOriginX, shiftY = y0 - localOriginY;
            // A shift of a full span or more leaves nothing to reuse, so the grid is rebuilt
            // instead.
            if (System.Math.Abs(shiftX) < spanX && System.Math.Abs(shiftY) < spanY)
                ShiftGrid(shiftX, shiftY, x0, y0, spanX, spanY, outside);
            else
                FillGrid(localGrid, x0, y0, spanX, spanY, outside);
        }

        PublishLocal(spanX, spanY);
        localX = cx;
        localY = cy;
        localOriginX = x0;
        localOriginY = y0;
        localSpanX = spanX;
        localSpanY = spanY;
        localSerial = chartSerial;
        return localTex;
    }

    private void FillGrid(Color[] grid, int x0, int y0, int spanX, int spanY, Color outside)
    {
        for (int vy = 0; vy < spanY; vy++)
        {
            int row = vy * spanX, y = y0 + vy;
            for (int vx = 0; vx < spanX; vx++)
                grid[row + vx] = CellColor(x0 + vx, y, outside);
        }
    }

    private void ShiftGrid(int dx, int dy, int x0, int y0, int spanX, int spanY, Color outside)
    {
        if (localSwap == null || localSwap.Length != localGrid.Length)
            localSwap = new Color[localGrid.Length];
        var grid = localGrid;
        var next = localSwap;
        for (int vy = 0; vy < spanY; vy++)
        {
            // New cell vy reads old cell vy+dy. Example: moving one row down (dy=1) takes old row
            // 1 into new row 0, and the last row is looked up fresh.
            int sy = vy + dy, row = vy * spanX;
            bool inside = (uint)sy < (uint)spanY;
            for (int vx = 0; vx < spanX; vx++)
            {
                int sx = vx + dx;
                next[row + vx] = inside && (uint)sx < (uint)spanX
                    ? grid[sy * spanX + sx]
                    : CellColor(x0 + vx, y0 + vy, outside);
            }
        }
        // The two buffers trade places, so no array is allocated after the first shift.
        localSwap = grid;
        localGrid = next;
    }

    private void PublishLocal(int spanX, int spanY)
    {
        int n = spanX * spanY;
        if (localBytes == null || localBytes.Length != n * 4)
            localBytes = new byte[n * 4];
        var grid = localGrid;
        var bytes = localBytes;
        for (int i = 0; i < n; i++)
        {
            var c = grid[i];
            int p = i * 4;
            // Channels are truncated, not rounded: 0.42 gives 107.
            bytes[p] = (byte)(c.R * 255);
            bytes[p + 1] = (byte)(c.G * 255);
            bytes[p + 2] = (byte)(c.B * 255);
            bytes[p + 3] = 255;
        }
        var image = Image.CreateFromData(spanX, spanY, false, Image.Format.Rgba8, bytes);
        // A frame is written into the texture already there when the size is the
        // same, which it always is unless the chart size changes.
        if (localTex is ImageTexture current
            && current.GetWidth() == spanX && current.GetHeight() == spanY)
        {
            // Rewriting the existing texture keeps any reference the host holds to it valid.
            current.Update(image);
            return;
        }
        localTex = ImageTexture.CreateFromImage(image);
    }

    /// What one cell looks like on the local chart. A province or cave uses plain
    /// terrain colours; a Mir map is read out of its own layers and flags.
    private Color CellColor(int x, int y, Color outside)
    {
        if (!InBounds(x, y))
            return outside;
        if (mir == null || InCave)
        {
            if (!Walkable(x, y)) return new Color(0.16f, 0.14f, 0.11f, 1f);
            return Safe(x, y)
                ? new Color(0.34f, 0.50f, 0.30f, 1f)
                : new Color(0.48f, 0.42f, 0.28f, 1f);
        }

        var cell = mir.Cells[y * mir.Width + x];
        var color = Walkable(x, y)
            ? new Color(0.42f, 0.36f, 0.24f, 1f)
            : new Color(0.16f, 0.14f, 0.11f, 1f);
        int back = (cell.BackImage & 0x1FFFFFFF) - 1;
        // Only opaque tones count, so a layer shows through where its frame is
        // mostly empty.
        if (back >= 0) color = Cover(Swatch(cell.BackIndex, back), color);
        int middle = cell.MiddleImage - 1;
        if (middle >= 0) color = Cover(Swatch(cell.MiddleIndex, middle), color);
        int front = (cell.FrontImage & 0x7FFF) - 1;
        bool moving = (cell.FrontAnimationFrame & 0x80) != 0;
        if (front >= 0 && cell.FrontIndex != 200 && !moving)
            color = Cover(Swatch(cell.FrontIndex, front), color);
        // Safe cells are pulled 28% toward green over whatever art they carry.
        if (Safe(x, y)) color = color.Lerp(new Color(0.36f, 0.58f, 0.32f, 1f), 0.28f);
        return color;
    }

    private static Color Cover(Color over, Color under) =>
        over.A > 0.2f ? over : under;

    private Color Swatch(int library, int index)
    {
        var key = (library, index);
        if (tileSwatch.TryGetValue(key, out var cached))
            return cached;
        string name = MirLib.MapLibrary(library);
        var frame = name == null ? null : MirLib.Open(name)?.Frame(index);
        // A frame that cannot be found is cached too, so it is not looked up again.
        var color = frame == null ? new Color(0, 0, 0, 0) : frame.Tone;
        tileSwatch[key] = color;
        return color;
    }

    public bool CaveMouth(int x, int y)
    {
        if (mir != null)
            return !InCave && mir.Cave(x, y);
        return !InCave && InBounds(x, y) && province[x, y] == 'C';
    }

    public bool AtExit(int x, int y) =>
        InCave && x == ExitX && y == ExitY;

    public static byte[] DecodeRle(byte[] rle, int count)
    {
        var tiles = new List<byte>(count);
        if (rle == null) return tiles.ToArray();
        // A trailing odd byte has no run length and is ignored. A run of 0 adds nothing.
        for (int i = 0; i + 1 < rle.Length; i += 2)
        {
            byte value = rle[i];
            int run = rle[i + 1];
            for (int j = 0; j < run; j++)
                tiles.Add(value);
        }
        return tiles.ToArray();
    }

    /// Lay out the window of cells around the view: back tiles on every other
    /// cell, middle and front layers on each, and a torch wherever a cell is lit.
    private void DrawMirView()
    {
        torchUsed = 0;

        // cover what the camera can see, in cells, with a margin so a step of
        // one cell has nothing new to decode
        int spanX = 18, spanY = 14;
        var viewport = GetViewport();
        if (viewport != null)
        {
            var view = viewport.GetVisibleRect().Size;
            // Each span is a half-width in cells, since the window reaches both sides of viewX.
            // Example: a 1280x720 view gives spanX 14+6 = 20 and spanY 12+10 = 22.
            spanX = Mathf.CeilToInt(view.X / 96f) + 6;
            spanY = Mathf.CeilToInt(view.Y / 64f) + 10;
        }
        int from = Mathf.Max(0, viewX - spanX);
        // The window is clamped to the map, so a camera near an edge decodes fewer cells.
        int to = Mathf.Min(mir.Width - 1, viewX + spanX);
        int top = Mathf.Max(0, viewY - spanY);
        // tall objects stand on rows below the view and reach up into it, so
        // extra rows under the window are decoded too
        int bottom = Mathf.Min(mir.Height - 1, viewY + spanY + 12);
        flameAt.Clear();
        bowls.Clear();
        tilePass++;
        bool soften = ArtOptions.SmoothMap;
        for (int y = top; y <= bottom; y++)
        for (int x = from; x <= to; x++)
        {
            var cell = mir.Cells[y * mir.Width + x];
            // Back tiles sit only on even columns and even rows. They are also skipped on the
            // extra rows below the window, which are decoded only for tall objects.
            if ((y & 1) == 0 && (x & 1) == 0 && y <= viewY + spanY)
                PlaceTile(cell.BackIndex, (cell.BackImage & 0x1FFFFFFF) - 1, x, y, 0, soften);
            int middle = cell.MiddleImage - 1;
            if (middle >= 0) PlaceTile(cell.MiddleIndex, middle, x, y, 1, soften);
            int front = (cell.FrontImage & 0x7FFF) - 1;
            bool moving = (cell.FrontAnimationFrame & 0x80) != 0;
            // Animated front frames are left out of the sweep. Front art from library 200 is left
            // out as well.
            if (front >= 0 && cell.FrontIndex != 200 && !moving)
            {
                PlaceTile(cell.FrontIndex, front, x, y, 2, soften);
                NoteBowl(cell.FrontIndex, front + 1, x, y);
            }
            // Only light values 1 to 9 place a torch. Zero and values of 10 or more do not.
            if (cell.Light > 0 && cell.Light < 10)
                PlaceTorch(x, y, cell.Light);
        }
        // Braziers are lit after the whole sweep. A lit cell anywhere in the window then
        // suppresses a duplicate flame on a bowl it already covers.
        FillBowls();
        // Anything not touched this pass has left the window and is parked. This must run before
        // SeatRows so dropped rows are not reseated.
        RetireTiles();
        SeatRows();

        // Torches from the pool that this pass did not seat are hidden rather than freed, for
        // reuse on a later pass.
        for (int i = torchUsed; i < torches.Count; i++) torches[i].Visible = false;
    }

    /// Gives every scenery row and torch the depth of its own row under the
    /// current depth split.
    private void SeatRows()
    {
        foreach (var pair in sceneryRows)
        {
            // Scenery rows take offset 0 and torches take 8, so a torch on a row draws above that
            // row's standing art.
            pair.Value.ZIndex = MirMap.DepthAt(pair.Key, 0);
        }
        for (int i = 0; i < torchUsed; i++)
            torches[i].ZIndex = MirMap.DepthAt(torches[i].Row, 8);
    }

    /// Ground strips, one node per row, kept in row order under the floor node.
    private Node2D FloorRow(int y)
    {
        if (floorRows.TryGetValue(y, out var row))
            return row;
        row = new Node2D { YSortEnabled = false };
        int at = 0;
        // The new row's index is the number of existing rows above it. Floor rows therefore stay
        // in top-to-bottom draw order.
        foreach (int key in floorRows.Keys)
        {
            if (key < y) at++;
        }
        floor.AddChild(row);
        if (row.GetIndex() != at)
            floor.MoveChild(row, at);
        floorRows[y] = row;
        return row;
    }

    private void PlaceTile(int library, int index, int x, int y, int layer, bool soften)
    {
        if (index < 0) return;
        var key = (x, y, layer);
        // A tile already placed is only stamped with this pass, so it survives RetireTiles without
        // being decoded again.
        if (tiles.TryGetValue(key, out var existing))
        {
            existing.Pass = tilePass;
            return;
        }

        string name = MirLib.MapLibrary(library);
        if (name == null) return;
        var art = MirLib.Open(name);
        var frame = art?.Shown(index, soften);
        if (frame == null) return;

        // A frame exactly one or two cells big is lay-flat ground; anything else
        // stands in the world.
        bool cellSized = (frame.Width == MirMap.CellW && frame.Height == MirMap.CellH)
            || (frame.Width == 96 && frame.Height == 64);
        bool flat = layer == 0 || cellSized;
        // Flat layers keep their layer index as z, so back, middle and front stack in that order
        // within a row. Standing art all shares 7.
        int z = flat ? layer : MirMap.DepthObject;
        var sprite = Rent(flat);
        sprite.Texture = frame.Texture;
        // What the art looks like is ArtOptions.SmoothMap.
        sprite.TextureFilter = soften ? CanvasItem.TextureFilterEnum.Linear : CanvasItem.TextureFilterEnum.Nearest;
        sprite.Position = new Vector2(x * MirMap.CellW, y * MirMap.CellH);
        sprite.Visible = true;
        var row = flat ? FloorRow(y) : Row(y);
        if (flat)
        {
            sprite.Offset = Vector2.Zero;
            sprite.ZIndex = z;
            // grown by one pixel each way so neighbouring strips overlap and no
            // seam shows between them
            sprite.Scale = new Vector2((frame.Width + 1f) / frame.Width, (frame.Height + 1f) / frame.Height);
        }
        else
        {
            // The frame's bottom edge sits on the cell's bottom edge. Example: a 100-pixel-tall
            // tree gets an offset of -68, so it rises above its cell.
            sprite.Offset = new Vector2(0, MirMap.CellH - frame.Height);
            sprite.ZIndex = MirMap.DepthObject;
            sprite.Scale = Vector2.One;
        }

        Insert(row, sprite, x, layer);
        // The row is stored so Park can find and drop the row node once it empties.
        tiles[key] = new Placed { Sprite = sprite, Pass = tilePass, Flat = flat, Row = y };
    }

    /// Adds a sprite to its row in cell order, then layer order within a cell.
    private void Insert(Node2D row, Sprite2D sprite, int x, int layer)
    {
        // Counts the tiles already in this row that come before the new one. This is a full scan
        // of every placed tile, done per insert.
        int at = 0;
        foreach (var item in tiles)
        {
            if (item.Value.Sprite.GetParent() != row)
                continue;
            if (item.Key.x < x || (item.Key.x == x && item.Key.layer < layer))
                at++;
        }
        row.AddChild(sprite);
        if (sprite.GetIndex() != at)
            row.MoveChild(sprite, at);
    }

    private Node2D Row(int y)
    {
        if (!sceneryRows.TryGetValue(y, out var row))
        {
            row = new Node2D { YSortEnabled = false };
            // Scenery rows keep no child order. Their ZIndex, set by SeatRows from the row number,
            // decides what draws on top.
            scenery.AddChild(row);
            sceneryRows[y] = row;
        }
        return row;
    }

    private Sprite2D Rent(bool flat) =>
        (flat ? floorPool : sceneryPool).Count > 0
            ? (flat ? floorPool : sceneryPool).Pop()
            : new Sprite2D { Centered = false };

    private void Park(Placed placed)
    {
        var sprite = placed.Sprite;
        sprite.Visible = false;
        var parent = sprite.GetParent();
        // The sprite is detached as well as hidden, so its old row can empty and be freed below.
        parent?.RemoveChild(sprite);
        (placed.Flat ? floorPool : sceneryPool).Push(sprite);
        // An empty row is dead weight: the engine still walks its children while
        // sorting the parent's, and empty nodes only ever grow.
        if (parent is Node2D rowNode && rowNode.GetChildCount() == 0)
        {
            // The row is freed only if the dictionary still maps this row number to this exact
            // node.
            if (placed.Flat && floorRows.TryGetValue(placed.Row, out var floorRow) && floorRow == rowNode)
            {
                floor.RemoveChild(rowNode);
                rowNode.QueueFree();
                floorRows.Remove(placed.Row);
            }
            else if (!placed.Flat && sceneryRows.TryGetValue(placed.Row, out var row) && row == rowNode)
            {
                scenery.RemoveChild(rowNode);
                rowNode.QueueFree();
                sceneryRows.Remove(placed.Row);
            }
        }
    }

    /// Parks every tile the last pass did not touch.
    private void RetireTiles()
    {
        // The keys are gathered first, because a dictionary cannot be changed while it is being
        // enumerated.
        List<(int x, int y, int layer)> stale = null;
        foreach (var item in tiles)
        {
            if (item.Value.Pass == tilePass)
                continue;
            // The list is allocated only if something is stale, so a still camera allocates
            // nothing.
            stale ??= new List<(int x, int y, int layer)>();
            stale.Add(item.Key);
        }
        if (stale == null) return;
        foreach (var key in stale)
        {
            Park(tiles[key]);
            tiles.Remove(key);
        }
    }

    private void ReleaseTiles()
    {
        foreach (var placed in tiles.Values) Park(placed);
        tiles.Clear();
    }

    private void HideMirSprites()
    {
        // A reset viewX makes the next Focus redraw in full, even on the same cell.
        viewX = int.MinValue;
        ReleaseTiles();
        HideTorches();
    }

    // ----------------------------------------------------------- map contents
    //
    // Torches, lamps and their flames.

    private void PlaceTorch(int x, int y, int size)
    {
        // A light standing on a town post or a brazier burns at its flame and
        // reaches far; a bare lit cell burns above itself, sized by its light.
        bool mounted = TorchCap(x, y, out var at, out int row);
        // An unmounted light grows with the cell's light value: 1 gives 456 and 9 gives 744.
        // Mounted lights always reach 860.
        Seat(at, row, mounted ? 860f : 420f + size * 36f, x, y);
    }

    /// Seat a light on a flame: lights are reused from the pool rather than
    /// re-made on every pass.
    private void Seat(Vector2 at, int row, float radius, int x, int y)
    {
        var torch = TakeTorch();
        torch.Visible = true;
        torch.Position = at;
        torch.Row = row;
        torch.ZIndex = MirMap.DepthAt(row, 8);
        // The phase comes from the cell, so neighbouring torches flicker out of step. It stays the
        // same across redraws.
        torch.Phase = x * 0.37f + y * 0.21f;
        torch.Radius = radius;
        torch.Flicker(Time.GetTicksMsec() / 1000f, nightAmount);
        // Recorded so FillBowls can tell which braziers already have a flame.
        flameAt.Add(at);
    }

    /// The frames of a standing brazier.
    private static bool BrazierImage(int image) =>
        image is 196 or 205 or 206 or 209 or 217 or 218
            or 557 or 558 or 566 or 569 or 570 or 579;

    /// A brazier the map draws gets a flame of its own if no light stands at it.
    /// It goes in afterwards rather than here, so a torch standing right beside
    /// one is seen as the light already there.
    private void NoteBowl(int library, int image, int x, int y)
    {
        if (!BrazierImage(image) || !BowlAt(library, image, x, y, out var at))
            return;
        bowls.Add(new Bowl { At = at, Row = y, X = x, Y = y });
    }

    private bool BowlAt(int library, int image, int x, int y, out Vector2 at)
    {
        at = default;
        var frame = MirLib.Open(MirLib.MapLibrary(library))?.Frame(image - 1);
        if (frame == null || !frame.HasFlame)
            return false;
        float left = x * MirMap.CellW;
        float bottom = (y + 1) * MirMap.CellH - frame.Height;
        at = new Vector2(left + frame.FlameX, bottom + frame.OpaqueY + 8f);
        return true;
    }

    /// Light every brazier the sweep noted that has no flame near it yet.
    private void FillBowls()
    {
        foreach (var bowl in bowls)
        {
            bool lit = false;
            for (int i = 0; i < flameAt.Count; i++)
                if (flameAt[i].DistanceTo(bowl.At) <= 24f) { lit = true; break; }
            if (!lit)
                Seat(bowl.At, bowl.Row, 860f, bowl.X, bowl.Y);
        }
    }

    /// Where a lit cell's flame burns: on a town post close by, else on the
    /// nearest brazier, else just above the cell itself.
    private bool TorchCap(int x, int y, out Vector2 at, out int row)
    {
        // A town post is searched for only in the 5x5 block around the cell. Braziers are searched
        // further: 13 columns by 29 rows.
        if (FindPost(x, y, 2, 2, true, out at, out row))
            return true;
        if (FindPost(x, y, 6, 14, false, out at, out row))
            return true;
        // With no fixture found, the flame sits centred on the cell, 28 pixels above its top.
        at = new Vector2(x * MirMap.CellW + 24f, y * MirMap.CellH - 28f);
        row = y;
        return false;
    }

    /// Searches the cells around (x, y) for a town post (the first one found
    /// wins) or a brazier (the nearest one to the cell within a cell's width).
    private bool FindPost(int x, int y, int reachX, int reachY, bool townPost,
        out Vector2 at, out int row)
    {
        at = default;
        row = y;
        bool found = false;
        // Braziers farther than 48 pixels, one cell's width, from the cell centre are never taken.
        float best = MirMap.CellW;
        var cellCentre = new Vector2(x * MirMap.CellW + 24f, y * MirMap.CellH + 16f);
        for (int dy = -reachY; dy <= reachY; dy++)
        for (int dx = -reachX; dx <= reachX; dx++)
        {
            int xx = x + dx, yy = y + dy;
            if (!InBounds(xx, yy)) continue;
            var tile = mir.Cells[yy * mir.Width + xx];
            int image = tile.FrontImage & 0x7FFF;
            // an animated front layer is not a lamp
            if ((tile.FrontAnimationFrame & 0x80) != 0) continue;
            if (townPost) { if (image != 2734) continue; }
            else if (!BrazierImage(image)) continue;

            var frame = MirLib.Open(MirLib.MapLibrary(tile.FrontIndex))?.Frame(image - 1);
            // Frames shorter than 8 pixels, or with fewer than 8 opaque rows, are passed over.
            if (frame == null || frame.Height < 8 || frame.OpaqueH < 8) continue;

            float left = xx * MirMap.CellW;
            float bottom = (yy + 1) * MirMap.CellH - frame.Height;
            var candidate = !townPost && frame.HasFlame
                ? new Vector2(left + frame.FlameX, bottom + frame.OpaqueY + 8f)
                : new Vector2(left + frame.OpaqueX + frame.OpaqueW * 0.5f, bottom + frame.OpaqueY + 8f);

            // A town post returns at once: the first one in scan order wins, not the nearest.
            if (townPost) { at = candidate; row = yy; return true; }
            float dist = candidate.DistanceTo(cellCentre);
            // On a tie, the later brazier in scan order replaces the earlier one.
            if (dist > best) continue;
            best = dist;
            at = candidate;
            row = yy;
            found = true;
        }
        return found;
    }

    /// 0 is full day and 1 is full night. The game day runs twice as fast as the
    /// real clock: day from 08:00 to 15:59 game time, dawn through 06:00, dusk
    /// through 16:00, and night otherwise.
    private static float NightDarkness()
    {
        // Game hours advance two per real hour, so this value is always even. The day therefore
        // covers 8 to 14, and 6 and 16 are the only fade hours. Example: real 11:30 gives game
        // hour 22, which is full night.
        int hour = (System.DateTime.Now.Hour * 2) % 24;
        // The fade runs across the real hour's minutes, so one dawn or dusk lasts a full real
        // hour.
        float f = System.DateTime.Now.Minute / 60f;
        if (hour >= 8 && hour <= 15) return 0f;
        if (hour == 6) return Mathf.Lerp(1f, 0f, f);
        if (hour == 16) return Mathf.Lerp(0f, 1f, f);
        return 1f;
    }

    private TorchLight TakeTorch()
    {
        TorchLight torch;
        if (torchUsed < torches.Count)
        {
            torch = torches[torchUsed];
        }
        else
        {
            torch = new TorchLight(glowTex);
            lights.AddChild(torch);
            torches.Add(torch);
        }
        torchUsed++;
        return torch;
    }

    private void HideTorches()
    {
        torchUsed = 0;
        foreach (var torch in torches) torch.Visible = false;
    }

    // ------------------------------------------------------------ the places

    private static int ProvinceTile(char cell) => cell switch
    {
        '#' => 1, // dense trees
        'P' or 'S' => 2, // safe-zone path/stone
        'C' => 3, // cave mouth
        'A' => 4, // abyss/lake
        _ => 0, // walkable ground
    };

    private static int CaveTile(byte tile) => tile switch
    {
        1 => 5, // exit
        2 => 3, // floor
        3 => 7, // mine
        _ => 6, // wall
    };
}
