using System;
using System.Collections.Generic;
using Godot;
using HProto = MirNext.Protocol;

namespace MirNext;

/// <summary>3D-aware HUD. Status/chat/action bars, target + party frames, cooldown
/// sweeps, and the window suite: character sheet, inventory, spell book, group,
/// guild, friends list, quest log, map, chat tabs and rankings.</summary>
public partial class Hud : CanvasLayer
{
    /// <summary>What we have put on the map.</summary>
    readonly List<MapPin> pins = new();
    readonly List<MapPin> foreign = new();
    /// <summary>Rows in the pin list, so clicking a pin can slide to its entry.</summary>
    readonly Dictionary<ulong, Button> markRows = new();
    readonly MapFilter mapFilter = new();
    /// <summary>Next free pin number.</summary>
    ulong nextPinId = 1;
    /// <summary>Monster template armed to track on the map, "" when none.</summary>
    string armedSpawnId = "";
    int armedSpawnCount = 1;


    /// <summary>The items in the item window right now, in the order its rows show them.</summary>
    readonly List<HProto.Item> shownItems = new();
    /// <summary>
    /// The item the hover card was last built for, "" when no card is showing.
    /// </summary>
    string itemCardKey = "";
    readonly List<ItemCard> compareCards = new();
    readonly List<ItemCard> groundCards = new();
    int playerLevel = 1;
    string playerClass = "";
    readonly List<ItemBaseRow> itemShown = new();


    /// <summary>Quest names the reader folded shut.</summary>
    readonly HashSet<string> foldedQuests = new();

    /// <summary>Whose kit the staff has armed to give away.</summary>
    string staffClassId = "warrior";
    string playerGender = "male";
    readonly List<MonsterRow> spawnBook = new();
    /// <summary>What the box is showing now, as the server counted it.</summary>
    readonly List<MonsterRow> spawnShown = new();
    /// <summary>Map ids by row, the same indexing the player's own map picker uses.</summary>
    readonly List<string> staffMapIds = new();


    readonly List<string> libCatalog = new();
    /// <summary>What the library is showing now.</summary>
    readonly List<string> libShown = new();
    /// <summary>Which library tile was clicked, an index into <see cref="libShown"/>.</summary>
    int libSelected = -1;
    /// <summary>The clickable face of each library card, for clearing its ring.</summary>
    readonly List<Button> libCells = new();
    readonly List<Button> petModeButtons = new();
    readonly Dictionary<int, HProto.SkillState> spellSkills = new();
    readonly Dictionary<int, Texture2D> ghostIcons = new();
    readonly Dictionary<(int group, int index), Texture2D> socketGems = new();
    /// <summary>
    /// One cropped frame per source texture, so each icon is cut only once.
    /// </summary>
    readonly Dictionary<Texture2D, MirFrame> croppedSpellIcons = new();


    string rankFilter = "";
    string rankSelf = "";
    readonly List<HProto.RankRow> rankRows = new();
    string goldAsk = "";
    readonly List<HProto.Item> storageShown = new();
    string homeName = "Border Village";

    /// <summary>Every class, by id.</summary>
    static readonly string[] EveryClass = { "warrior", "wizard", "taoist", "assassin", "archer" };

    /// <summary>
    /// The empty value stands for no enchant and is listed first so "None" leads the picker.
    /// </summary>
    static readonly (string Value, string Label)[] EnchantChoices =
    {
        ("", "None"), ("fire", "Fire"), ("ice", "Ice"), ("lightning", "Lightning"),
        ("wind", "Wind"), ("holy", "Holy"), ("poison", "Poison"),
    };
    /// <summary>Every kind the channel radio button can hold. "all" means the tab
    /// does not narrow by kind.</summary>
    static readonly string[] ChatKinds =
    {
        "all", "say", "shout", "whisper", "party", "guild",
        "combat", "loot", "system",
    };

    /// <summary>
    /// Slot n sits 6 + 48n pixels in, so slot 0 is at 6 and slot 2 at 102; the 48-pixel step is
    /// shared by both axes.
    /// </summary>
    internal static float SlotLeft(int index) => 6f + index * 48f;
    internal static float SlotTop(int index) => 6f + index * 48f;

    sealed class AuraClock
    {
        public string Key = "";
        public int Seconds;
        /// <summary>
        /// The moment Seconds was last read, so the remaining time can count down from it between
        /// updates.
        /// </summary>
        public double Seen;
        public Label? Time;
        public bool Permanent;
        /// <summary>
        /// Unix seconds when the aura runs out; a Permanent aura shows no countdown.
        /// </summary>
        public long UntilUnix;
    }

    /// <summary>
    /// Joined aura keys from the last draw; when the new set gives the same string the clocks are
    /// kept instead of rebuilt.
    /// </summary>
    string auraSignature = "";
    readonly List<AuraClock> auraClocks = new();

    public string PartyAimMap { get; private set; } = "";

    sealed class AimSpot
    {
        public string Map = "";
        public int X;
        public int Y;
        public ulong Id;
    }

    /// <summary>The state that lets one live unit repaint instead of rebuild.</summary>
    sealed class LiveBar
    {
        public ulong Id;
        public Label Title = null!;
        public VitalBar Hp = null!;
        public VitalBar Mp = null!;
        /// <summary>
        /// Null when the unit has no spot to aim at.
        /// </summary>
        public AimSpot? Aim;
        public HBoxContainer Icons = null!;
        public StyleBoxFlat? Plate;
        public Control? Host;
        public string AuraSig = "";
        public string Tip = "";
    }

    public sealed class QuestLine
    {
        public bool Done;
        public bool Highlight;
        public string Text = "";
    }

    public sealed class QuestNote
    {
        public string Id = "";
        public string Title = "";
        public Color TitleColor = UiSkin.Gold;
        public List<QuestLine> Lines = new();
    }

    sealed class ActionBind
    {
        public int SpellId;
        public int Mod;
        public Button Button = null!;
        public Key Key = Key.None;
    }

    sealed class UnitCard
    {
        public Control Root = null!;
        public Label Name = null!;
        public Label Level = null!;
        public Label Life = null!;
        public HBoxContainer Title = null!;
        public PanelContainer TitlePlate = null!;
        public PanelContainer AuraPlate = null!;
        public VitalBar HpFill = null!;
        public VitalBar MpFill = null!;
        public Control MpRow = null!;
        public VBoxContainer Leans = null!;
        public HFlowContainer Auras = null!;
        public PanelContainer Portrait = null!;
        public StyleBoxFlat PortraitPlate = null!;
        public Label Letter = null!;
        /// <summary>
        /// These signatures hold what each part last drew, so a part repaints only when its
        /// signature changes.
        /// </summary>
        public string AuraSig = "";
        public string LeanSig = "";
        public string FitSig = "";
        public string ChromeSig = "";
    }

    readonly List<LiveBar> liveBars = new();

    /// <summary>
    /// Last signature of the unit frames; a matching signature skips the rebuild.
    /// </summary>
    string frameSig = "";

    readonly List<ulong> guildSelected = new();

    string shownGlow = "";

    /// <summary>Per spell: the tick the cooldown began and the server-sent tick it ends.</summary>
    readonly Dictionary<int, (ulong start, ulong end)> cooldowns = new();

    // ------------------------------------------------------------ bars

    readonly List<(string Kind, Label Value)> statRows = new();
    readonly List<(string Kind, Label Value)> inspectStatRows = new();
    readonly List<(string, string, Label, Label)> elementRows = new();
    readonly List<(string, string, Label, Label)> inspectElementRows = new();
    /// <summary>
    /// Friend names match regardless of letter case, so a name typed in a different case still
    /// counts as a friend.
    /// </summary>
    readonly HashSet<string> friendNames = new(StringComparer.OrdinalIgnoreCase);
    int barsShown = 1;
    string chatFilter = "all";
    /// <summary>
    /// Kinds listed here stay out of the "all" tab.
    /// </summary>
    readonly HashSet<string> chatHiddenFromAll = new();
    readonly Dictionary<string, Button> chatTabs = new();
    /// <summary>
    /// Every line keeps its kind so that switching tabs can filter what is already held.
    /// </summary>
    readonly List<(string Kind, string Text)> chatLines = new();

    readonly List<SpellRow> spellBook = new();

    /// <summary>
    /// Holds 27 action binds; a bind index outside 0 to 26 has no slot here.
    /// </summary>
    readonly ActionBind[] actions = new ActionBind[27];
    /// <summary>
    /// Six belt slots, indexed 0 to 5.
    /// </summary>
    readonly string[] belt = new string[6];
    readonly Dictionary<string, UiWindow> windows = new();
    /// <summary>
    /// -1 means no action slot is waiting for a key to be captured.
    /// </summary>
    int captureSlot = -1;
    string captureWindow = "";
    /// <summary>
    /// Keys that open each window; a window missing from this map has no hotkey.
    /// </summary>
    readonly Dictionary<string, Key> windowKeys = new()
    {
        ["character"] = Key.C, ["inventory"] = Key.I, ["spells"] = Key.S,
        ["group"] = Key.P, ["guild"] = Key.G, ["friends"] = Key.F, ["quests"] = Key.Q,
    };
    string voicedNote = "";
    /// <summary>
    /// Lists the same five class ids as EveryClass in the same order; a class added to one list
    /// also belongs in the other.
    /// </summary>
    string[] ClassIds = { "warrior", "wizard", "taoist", "assassin", "archer" };
    string goldFrom = "";
    string radarMap = "world";
    /// <summary>Which chart the board is propped on, "" when none.</summary>
    string chartMap = "";

    string browseId = "";

    /// <summary>The map the board was last fitted for, "" before the first fit.</summary>
    string fittedMap = "";

    /// <summary>Loaded charts, one per name, keeping the picture with its size.</summary>
    readonly Dictionary<string, (Texture2D Texture, int W, int H)> charts = new();
    /// <summary>
    /// Starts at int.MinValue so the first stamp the radar compares against never matches and
    /// forces a draw.
    /// </summary>
    int radarStamp = int.MinValue;
    /// <summary>
    /// Held at 1 rather than 0 so the radar size is never zero before a chart is loaded.
    /// </summary>
    int radarW = 1, radarH = 1;
}
