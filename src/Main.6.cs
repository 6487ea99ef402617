using System.Collections.Generic;
using Godot;
using MirNext.Protocol;

namespace MirNext;

public partial class Main : Node2D
{
    private NetGame net = null!;
    private MapView map = null!;
    private VfxPlayer vfx = null!;
    private Hud hud = null!;
    private NpcDialog talk = null!;
    private QuestDialog questDialog = null!;
    // who is who on the cell-quest boards; refilled with each quest list
    private readonly Dictionary<string, string> questByName = new();
    private readonly List<QuestMark> questMarks = new();
    private Camera2D camera = null!;
    private readonly Dictionary<ulong, ActorView> actors = new();
    // floor actors (carcasses), drawn beneath the living; instant on arrival
    private readonly Dictionary<ulong, Node2D> camps = new();
    private readonly Dictionary<string, MapBeacon> beacons = new();
    private readonly Dictionary<int, SkillState> skills = new();
    private readonly List<Item> items = new();
    private readonly List<Item> storageItems = new();
    private readonly List<Item> guildItems = new();
    private Texture2D soft = null!;
    private Shader campShader = null!;
    private string lastPartyInvite = "";
    private string lastGuildInvite = "";
    private int groundIndex;
    /// <summary>
    /// The ids lying on groundCellX and groundCellY. groundIndex picks which one the next pickup
    /// aims at, so it needs resetting whenever the cell changes.
    /// </summary>
    private readonly List<ulong> groundStack = new();
    /// <summary>
    /// int.MinValue is a cell no map reaches, so the first ground click never counts as the same
    /// cell as before. That first click starts a fresh groundStack and groundIndex.
    /// </summary>
    private int groundCellX = int.MinValue;
    private int groundCellY = int.MinValue;
    private ulong heldId;
    private bool heldFromStorage;
    /// <summary>
    /// These two say where the held item came from: the bank, the guild store, or the bag when both
    /// are false.
    /// </summary>
    private bool heldFromGuild;
    private bool pairedUi;
    // the banker held open while the belt renders paired with the bag
    private ulong storageNpc;
    private int bankGold;
    private ulong pendingHold;
    private bool gatherBusy;
    private ulong gatherSentAt;
    private ulong lastClickAt;
    private int lastClickX;
    private int lastClickY;
    private ulong holdPickupAt;
    /// <summary>
    /// -1 means no belt slot is being dragged. Any value of 0 or more is the slot the held item
    /// left.
    /// </summary>
    private int heldBeltFrom = -1;
    private string heldBeltName = "";
    private ulong selfId;
    private ulong partyGlowId;
    private int selfX;
    private int selfY;
    /// <summary>
    /// Facing before the server's first position arrives.
    /// </summary>
    private int selfDir = (int)Direction.Down;
    private int hp;
    private bool waitingRespawn;
    private bool revealRespawn;
    private int maxHp;
    private int mp;
    private int maxMp;
    private int gold;
    private string mapId = "0";
    private int level = 1;
    private int xp;
    /// <summary>
    /// Starting threshold for level 1, used until stats arrive.
    /// </summary>
    private int xpNext = 50;
    private string classId = "";
    private bool admin;
    private string charName = "";
    private bool playing;
    private bool movePending;
    private ulong moveSentAt;

    // adventuring directives: hold poses the cast, release fires it; the
    // backswing lockout paces casts, and a latch paces them while held
    private bool castHold;
    private bool castGrace;
    private float castHoldLeft;
    private ulong nextCastAt;
    /// <summary>
    /// -1 means no slot is charging. chargeFrom has meaning only while this is 0 or more.
    /// </summary>
    private int chargeSlot = -1;
    private ulong chargeFrom;
    private bool castLatch;
    private bool twinCharged;
    private ulong hoverId;
    // who the cursor rests on the instant a cast begins: the aim even when the
    // pointer has just left them, and not for one moment longer
    private ActorView? cursorTarget;
    // a quit target who is about to drop shows his plate through the gleam
    private ulong plateLingerId;
    private ulong plateLingerUntil;
    // the cast's target and the click's cell and which quick-select key cast
    // (-1 = number key), held until the release
    private ulong castLockId;
    private int castLockX;
    private int castLockY;
    private int armedSpell = -1;
    // held left = swing; one swing per backswing, and a latch paces them while held
    private ulong swingLockId;
    private bool swingDown;
    // right button acts: held is a manual move, a brief click is a smart act
    private bool rightDown;
    // held right and steering over live ground: the cursor is the guide, so the
    // heading tracks the pointer and a swing aims where the player looks
    private bool steerMove;
    private bool steerAimed;
    private ulong rightDownAt;
    private ulong nextSwing;
    // a finished natural stand while the stop walk plays, so the body lands on foot
    private ulong standDropAt;
    // the stop walk's two legs before the final plant of the feet
    private int gaitWalks;
    private bool pacedMove;
    // the worn spine's sprite sheets - the torso follows the model, not the hero
    private bool female;
    private bool dressOn;
    private string weaponId = "";
    private int weaponImage;
    private int armourImage;
    private string armourId = "00";
    // the torch in hand
    private string heldTorch = "";
    // the worn gear: a change inside the owner's stream restamps him whole
    private string gearSig = "";

    // a pending move's origin in cells and the step along x and y; the
    // sign of the step along x picks the sole when the beat lands
    private int pendingFromX;
    private int pendingFromY;
    private int stepX = 1;
    private int stepY;
    private bool footRight;

    private int slot;
    private int socketSpellId;
    private string lastNote = "";
    private string voicedNote = "";
    private readonly List<MapBlip> radarBlips = new();

    private bool patchHolding;
    private bool relaunching;
    private bool newsApplied;

    /// <summary>
    /// Eight headings in clockwise order, starting at (0, -1), which is up because screen y grows
    /// downward. Each diagonal changes both axes by one, so every step reaches one of the eight
    /// touching cells.
    /// </summary>
    private static readonly (int X, int Y)[] Deltas =
    {
        (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1),
    };

    // picking up from a cell: the stood cell first, then the ring around it
    private static readonly (int X, int Y)[] GatherOrder =
    {
        (0, 0), (-1, -1), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0),
    };
}
