using System.Collections.Generic;
using Godot;
using MirNext.Protocol;

namespace MirNext;

public partial class Main : Node2D
{
    // who is who on the cell-quest boards; refilled with each quest list
    private readonly Dictionary<string, string> questByName = new();
    private readonly List<QuestMark> questMarks = new();
    private readonly Dictionary<ulong, ActorView> actors = new();
    // floor actors (carcasses), drawn beneath the living; instant on arrival
    private readonly Dictionary<ulong, Node2D> camps = new();
    private readonly Dictionary<string, MapBeacon> beacons = new();
    private readonly Dictionary<int, SkillState> skills = new();
    private readonly List<Item> items = new();
    private readonly List<Item> storageItems = new();
    private readonly List<Item> guildItems = new();
    private string lastPartyInvite = "";
    private string lastGuildInvite = "";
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
    /// <summary>
    /// -1 means no belt slot is being dragged. Any value of 0 or more is the slot the held item
    /// left.
    /// </summary>
    private int heldBeltFrom = -1;
    /// <summary>
    /// Facing before the server's first position arrives.
    /// </summary>
    private int selfDir = (int)Direction.Down;
    private string mapId = "0";
    private int level = 1;
    /// <summary>
    /// Starting threshold for level 1, used until stats arrive.
    /// </summary>
    private int xpNext = 50;
    private string classId = "";
    private string charName = "";

    /// <summary>
    /// -1 means no slot is charging. chargeFrom has meaning only while this is 0 or more.
    /// </summary>
    private int chargeSlot = -1;
    // the bar slot whose spell is held and armed, so a newly held slot locks its aim
    // afresh (-1: no spell key held)
    private int armedSlot = -1;
    // the bar slot a click casts, which aims as a held key would (-1: none)
    private int clickedSlot = -1;
    // the worn spine's sprite sheets - the torso follows the model, not the hero
    private string armourId = "00";
    // the torch in hand
    private string heldTorch = "";
    // the worn gear: a change inside the owner's stream restamps him whole
    private string gearSig = "";

    // a pending move's origin in cells and the step along x and y; the
    // sign of the step along x picks the sole when the beat lands
    private int stepX = 1;

    private string lastNote = "";
    private string voicedNote = "";
    private readonly List<MapBlip> radarBlips = new();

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

/// The eight headings in the order of Main's Deltas.
public enum Direction { Up, UpRight, Right, DownRight, Down, DownLeft, Left, UpLeft }
