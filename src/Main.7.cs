using Godot;
using MirNext.Net;

namespace MirNext;

public partial class Main : Node2D
{
    private Net.Client? net;
    private MapView? map;
    private Vfx? vfx;
    private Hud? hud;
    private TalkOverlay? talk;
    private QuestDialog? questDialog;
    private Camera? camera;
    private Soft? soft;
    private ShaderMaterial? campShader;
    private ulong lastPartyInvite;
    private ulong lastGuildInvite;
    /// <summary>
    /// Index into the ground pile at the anchored cell, so repeated pickups step through stacked
    /// drops one at a time instead of always taking the top one.
    /// </summary>
    private int groundIndex;           // which drop of the pile a cycling pickup is on
    /// <summary>
    /// -1 means no cycle is anchored; a pickup on any other cell should restart the index.
    /// </summary>
    private int groundCellX = -1, groundCellY = -1; // the cell that cycle is anchored
    private ulong heldId;              // drop id our cursor carries
    private bool heldFromStorage;
    private bool heldFromGuild;
    private ulong pairedUi;
    private ulong storageNpc;
    private ulong bankGold;            // banked gold the client has seen
    private double pendingHold;
    private bool gatherBusy;           // a pickup is awaiting its acknowledgement
    /// <summary>
    /// Read together with gatherBusy, so a pickup whose acknowledgement never comes can be timed
    /// out rather than blocking further pickups.
    /// </summary>
    private long gatherSentAt;         // msec when it was sent
    private long lastClickAt;          // double-click detection on the world
    private int lastClickX, lastClickY;
    private long holdPickupAt;
    private int heldBeltFrom;          // belt slot a cursor hold came from
    private string? heldBeltName;

    private ulong selfId;
    private ulong partyGlowId;
    private int selfX, selfY, selfDir;
    private int hp, waitingRespawn, revealRespawn;
    private int maxHp, mp, maxMp, gold;
    private string mapId = "";
    private int level, xp, xpNext, classId;
    private bool admin;
    private string charName = "";
    private bool playing;

    private bool movePending;
    private long moveSentAt;

    private bool castHold;
    private bool castGrace;
    private double castHoldLeft;
    private long nextCastAt;            // msec before which a held cast waits
    /// <summary>
    /// -1 is kept distinct from quickslot 0, which is a valid slot.
    /// </summary>
    private int chargeSlot = -1;        // quickslot the current charge began on, -1 if none
    private int chargeFrom;
    private bool castLatch;
    private bool twinCharged;
    /// <summary>
    /// 0 means nothing is hovered, so no actor may use id 0.
    /// </summary>
    private ulong hoverId;              // actor id the cursor rests on, 0 if none
    private bool cursorTarget;
    private ulong plateLingerId;
    private double plateLingerUntil;
    private ulong castLockId;
    private int castLockX;
    private int castLockY;
    private int armedSpell;
    private long nextSwing;             // msec before which an Attack swing is withheld
    private ulong swingLockId;
    private bool swingDown;
    private bool rightDown;
    private bool steerMove;
    private bool steerAimed;
    private long rightDownAt;
    private double standDropAt;
    private int pendingFromX, pendingFromY;
    private bool gaitWalks;

    private bool pacedMove;

    private bool female;
    private bool dressOn = true;
    /// <summary>
    /// 0 is the bare-handed value, so a real weapon never has id 0.
    /// </summary>
    private uint weaponId;                            // worn weapon, 0 bare-handed
    private uint armourId;                            // worn armour, 0 if none
    private Color weaponImage = new(0x55, 0x73, 0x93);
    private Color armourImage = new(0x4D, 0x57, 0x63);
    private bool heldTorch;
    private string? gearSig;

    private bool footRight;
    /// <summary>
    /// Only updated for steps actually made, so it can differ from selfX/selfY while a move awaits
    /// confirmation.
    /// </summary>
    private int stepX, stepY;           // tile of the last step actually made

    /// <summary>
    /// -1 means no character is chosen; any valid slot is 0 or more.
    /// </summary>
    private int slot = -1;              // which character we play, -1 if none
    /// <summary>
    /// 0 means no socketing is in progress, so no spell uses id 0.
    /// </summary>
    private int socketSpellId;          // spell we are socketing a gem into, 0 = none
    private int lastNote = -1;
    private int voicedNote = -1;
    private bool patchHolding;
    private bool relaunching;
    private sbyte newsApplied;
}

/// <summary>A map note of yours: a word and a colour, where you made it.</summary>
public sealed class MapPin
{
    public ulong Id;
    public ulong Owner;
    public bool Foreign;
    public string Map;
    public int X, Y;
    public string Label;
    public int Icon;
    public int Color;
    public int Privacy;
    public bool Shared;
}

public sealed class MapBlip
{
    public int X, Y;
    public int Rank;
}
