/*
 * Builds and updates two parts of the heads-up display: a strip of buff and debuff chips with live
 * countdowns, and the group panel with its invite, answer, roster and leave controls. Aura text
 * goes through SetAuras, which adds the red-moon and overburdened entries the client tracks
 * itself. A signature comparison then picks between rebuilding every chip and only retiming the
 * existing clocks, and TickAuraClocks repaints the countdown text between updates. Party data goes
 * through ShowParty into PaintParty, which works out alone, grouped or invited and pushes the
 * member ids to SocialView and PartyRoster. BuildAuraStrip and BuildGroup must run first, since
 * the painters skip or depend on the controls they create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using MirNext.Protocol;
using static Godot.HorizontalAlignment;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Stays null until BuildAuraStrip runs, and SetAuras does nothing while it is null, so aura
    /// updates that arrive before the HUD is built are dropped.
    /// </summary>
    private Control auraStrip;
    private HBoxContainer auraList;
    /// <summary>
    /// Whether the client shows the red-moon buff; SetAuras adds it to every aura list while this
    /// is set.
    /// </summary>
    private bool redMoonOn;
    /// <summary>
    /// End of the red moon in Unix seconds, or 0 when the moon is off or has no end time, in which
    /// case no countdown is shown.
    /// </summary>
    private long redMoonUntil;
    private HBoxContainer moonBuff;
    private Label moonTime;
    private VBoxContainer groupColumn;
    private VBoxContainer groupList;
    private LineEdit groupInvite;
    private Label groupNote;
    private Button groupAccept;
    private Button groupDecline;
    private CheckButton groupInviteToggle;
    /// <summary>
    /// Last party state passed to ShowParty, kept so RepaintParty can redraw without new data; it
    /// may be null.
    /// </summary>
    private PartyState shownParty;
    /// <summary>
    /// Id of the local character, compared with member and leader ids to tell the player apart from
    /// the others; 0 means not known, and nobody then counts as leader.
    /// </summary>
    private ulong partySelf;
    private Control aimHover;
    private Label guildHead;
    private Label guildNote;
    private RichTextLabel guildChat;
    private LineEdit guildChatInput;
    private VBoxContainer guildRoster;
    private VBoxContainer guildBoard;
    private VBoxContainer guildLog;
    private GridContainer guildGrid;
    private Label guildGold;
    private LineEdit guildNameEdit;
    private UiWindow guildNameWindow;
    private UiWindow guildGate;
    private Label guildGateInvite;
    private Control guildGatePending;
    private CheckButton guildInviteToggle;
    private Label guildLevelLabel;
    private ExpMeter guildXpBar;
    private Label guildXpText;
    private Label guildTaxLabel;
    private LineEdit guildTaxInput;
    private Button guildTaxSet;
    private VBoxContainer guildBlessings;
    private VBoxContainer guildAllies;
    private VBoxContainer guildWars;
    private LineEdit guildDiplomacyName;
    private Button guildWithdrawGold;
    private Control guildInviteRow;
    private Control guildPending;
    private GuildState shownGuild;
    private bool rankMenuOpen;
    private int guildTab;
    private Control login;
    private Control loginShell;
    private Control play;
    private ColorRect loginBackdrop;
    private LineEdit accountEdit;
    private LineEdit passwordEdit;
    private CheckBox rememberLogin;
    private LineEdit characterEdit;
    private Control accountPage;
    private Control rosterPage;
    private VBoxContainer rosterList;
    private Label rosterStatus;
    private Label rosterTitle;
    private Label debugReadout;
    private Button libraryButton;
    private Button itemButton;
    private bool adminAccount;
    private double debugWait;
    private LineEdit hostEdit;
    private OptionButton classPick;
    private OptionButton sexPick;
    private OptionButton resolutionLogin;
    private OptionButton resolutionPlay;
    private bool fillingResolution;
    private Label loginStatus;
    private Control patchBox;
    private Label patchFileLabel;
    private ProgressBar patchFile;
    private Label patchAllLabel;
    private ProgressBar patchAll;
    private Button signInButton;
    private Button registerButton;
    private VBoxContainer newsItems;
    private Label skillInfo;
    private OptionButton skillPick;
    private VBoxContainer gems;
    private HBoxContainer hotbar;
    private Button resurrect;
    private ColorRect deathShade;
    private ColorRect respawnCurtain;
    private PanelContainer deathCard;
    private Button dressButton;
    private Button swordButton;
    private Button ringButton;
    private Button necklaceButton;
    private Button braceletButton;
    private Button helmetButton;
    private StateDoll stateDoll;
    private Label nameLabel;
    private Control equipPage;
    private Control statusPage;
    private Control statePage;
    private Control skillPage;
    private MirLib itemIcons;
    private PoolOrb healthOrb;
    private PoolOrb manaOrb;
    private Label statusLabel;
    private Label sheetLabel;
    private Label goldLabel;
    private Label buffLabel;
    private Label levelLabel;
    private LevelMedal levelMedal;
    private ExpMeter expMeter;
    private ExpMeter weightMeter;
    private ExpMeter characterCarry;
    private ExpMeter characterWear;
    private ExpMeter characterHand;
    private Label bagFreeLabel;
    private Label barGold;
    private PanelContainer statsDrawer;
    private VBoxContainer statsColumn;
    private Label avgLevelLabel;
    private bool statsOpen;
    private float statsFloor;
    private Vector2 dollSize;
    private int sheetHp;
    private int sheetMp;
    private CheckButton bar2Toggle;
    private CheckButton bar3Toggle;
    private HBoxContainer[] barRows;
    private VBoxContainer skillBox;
    private Control caseSlotHost;
    private ActionWell actionWell;
    private Control actionLeft;
    private Control actionRight;
    private VBoxContainer keyList;
    private PopupMenu chatAllMenu;
    private Label spellHint;
    private OptionButton spellClassPick;
    private RichTextLabel chatLog;
    private LineEdit chatInput;
    private Label bannerLabel;
    private ulong bannerHold;
    private ulong bannerFade;
    private GridContainer bagGrid;
    private Button[] bagCells;
    private int armedSpellId;
    private int selectedSlot;
    private bool barReady;
    private TextureRect heldCursor;
    private Label heldCaption;
    private ulong heldItemId;
    private bool beltHold;
    private bool holdingGold;
    private Control radar;
    private TextureRect radarImage;
    private Label radarTitle;
    private Label mapHint;
    private Label radarCoords;
    private RadarPlayer radarDot;
    private RadarMarks radarMarks;
    private TextureRect mapImage;
    private MapChartView mapChart;
    private Control mapBoard;
    private MapMarks mapMarks;
    private LineEdit pinName;
    private int fittedW;
    private int fittedH;
    private bool radarCave;
    private int radarX;
    private int radarY;
    private Button placeButton;
    private Button warpButton;
    private UiWindow mapFrame;
    private Button removeButton;
    private OptionButton privacyPick;
    private bool fillingPrivacy;
    private LineEdit markName;
    private VBoxContainer markList;
    private VBoxContainer editor;
    private Tween editorTween;
    private int draftPrivacy;
    private int draftIcon;
    private int draftColor;
    private ulong selectedPin;
    private MapArm armedTool;
    public Action<MapMark> SendMark;
    private GameData shownData;
    private string[] bagStamp;
    private string wornStamp;
    private ItemCard itemCard;
    private HBoxContainer compareRow;
    private HBoxContainer groundRow;
    private CheckButton minimapToggle;
    private const int ActionSlotSize = 48;
    private const int ActionGap = 4;
    private const int ActionOrb = 150;
    private const int ActionInset = 8;
    private const int ActionBottomPad = 12;
    private const int ActionSeat = 10;
    private const int ActionStatDrop = 1;
    private const int ActionRail = 26;
    private const int ActionMedal = 44;
    public Func<ulong, string> SaleOf;
    private OptionButton itemKind;
    private ItemList itemChoices;
    private TextureRect itemPreview;
    private Label itemDetail;
    private Button enchantButton;
    private int enchantIndex;
    private bool fillingItems;
    private VBoxContainer questRows;
    private Label questEmpty;
    private UiWindow questTrack;
    private VBoxContainer questTrackRows;
    private QuestLog shownLog;
    private Button staffButton;
    private OptionButton staffClass;
    private SpinBox staffLevel;
    private Label staffStatus;
    private OptionButton staffSex;
    private OptionButton staffMap;
    private LineEdit staffMapFind;
    private Label warpStatus;
    private CheckBox staffSuperman;
    private CheckBox staffHidden;
    private Label modeStatus;
    private bool fillingModes;
    private bool modeSuperman;
    private bool modeHidden;
    private VBoxContainer bossTable;
    private ItemList spawnChoices;
    private SpinBox spawnCount;
    private Label spawnStatus;
    private Timer bossTimer;
    private OptionButton libFolder;
    private OptionButton libPick;
    private bool fillingLibs;
    private ScrollContainer libScroll;
    private Control libCanvas;
    private Label libStatus;
    private MirLib browsedLib;
    private PanelContainer libPreview;
    private TextureRect libPreviewPic;
    private Label libPreviewText;
    private bool libPreviewOpen;
    private float libSlide;
    private const int LibColumns = 8;
    private const int LibCellW = 82;
    private const int LibCellH = 74;
    private HBoxContainer petRow;
    private Control petTray;
    private bool capturing;
    private ulong suppressHeld;
    private const int SocketSize = 26;
    private MirLib spellIcons;
    private bool barOwned;
    private UiWindow inspectWindow;
    private Label inspectHead;
    private Label inspectAvg;
    private Control inspectPage;
    private StateDoll inspectDoll;
    private VBoxContainer friendsBox;
    private VBoxContainer rankList;
    private bool rankWaiting;
    private Button[] storageCells;
    private Button[] storageBagCells;
    private string[] storageBagStamp;
    private Label storageBagGold;
    private HBoxContainer storageTabRow;
    private Label bankGoldLabel;
    private Label storageNote;
    private Button buySlotsButton;
    private Button buyTabButton;
    private VBoxContainer goldPrompt;
    private Label goldPromptTitle;
    private LineEdit goldAmount;
    private VBoxContainer inventoryGoldPrompt;
    private Label inventoryGoldTitle;
    private LineEdit inventoryGoldAmount;
    private bool promptDeposit;
    private int storageTab;
    private StorageState storageState;
    private Button homeButton;
    private long homeReadyUnix;
    private const float BarWidth = 118f;
    private UnitCard partyCard;
    private UnitCard targetCard;
    private UiWindow partyWindow;
    private UiWindow targetWindow;
    private Button attackMode;
    private Label wantedCaption;
    /// <summary>
    /// Creates the aura row centred inside a tray, hidden until RebuildAuras gets a non-empty list.
    /// </summary>
    private Control BuildAuraStrip()
    {
        auraList = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        auraList.AddThemeConstantOverride("separation", 3);
        auraStrip = ShelfTray(auraList);
        auraStrip.Visible = false;
        return auraStrip;
    }

    /// <summary>
    /// Parses the server's aura text, adds the client-side entries, and rebuilds the chips only
    /// when the set of auras changed; when only the remaining times moved, it just corrects the
    /// clocks.
    /// </summary>
    public void SetAuras(string raw)
    {
        if (auraStrip == null || auraList == null) return;
        var auras = AuraLook.Parse(raw);
        // The red-moon entry is added here on every call, because the server text does not carry
        // it; when it has no end time, Seconds is 0.
        if (redMoonOn)
        {
            int left = 0;
            // Clamped at 0 so a moon whose end has passed shows 0 rather than a negative count.
            if (redMoonUntil > 0)
                left = (int)Math.Max(0, redMoonUntil - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            auras.Add(new AuraView
            {
                Name = "red_moon", Kind = "buff", Seconds = left, UntilUnix = redMoonUntil,
            });
        }
        // Seconds of -1 with no end time makes Chip treat this entry as permanent, so it shows no
        // countdown.
        if (Overburdened)
        {
            auras.Add(new AuraView { Name = "overburdened", Kind = "debuff", Seconds = -1, Source = "" });
        }
        // Equal signatures mean the same auras in the same order; a different order alone counts
        // as a change and causes a full rebuild.
        string sig = Signature(auras);
        if (sig == auraSignature) { RefreshClocks(auras); return; }
        auraSignature = sig;
        RebuildAuras(auras);
    }

    /// <summary>
    /// Records the red-moon state, shows or hides its separate moon indicator, and, if anything
    /// changed, forces the next SetAuras to rebuild so the moon chip appears, disappears or changes
    /// its end time.
    /// </summary>
    public void SetRedMoon(bool on, long untilUnix)
    {
        bool changed = on != redMoonOn || untilUnix != redMoonUntil;
        redMoonOn = on;
        // The end time is dropped when the moon turns off, so turning it on later without a time
        // does not reuse an old one.
        redMoonUntil = on ? untilUnix : 0;
        if (moonBuff != null) moonBuff.Visible = on;
        PaintMoonTime();
        if (changed) auraSignature = null; // the next burst's list must rebuild for the moon row
    }

    /// <summary>
    /// Writes the remaining red-moon time from the wall clock; the value is not clamped, so a
    /// passed end time hands a negative number to AuraLook.Clock.
    /// </summary>
    private void PaintMoonTime()
    {
        if (moonTime == null) return;
        if (!redMoonOn || redMoonUntil <= 0) { moonTime.Text = ""; return; }
        int left = (int)(redMoonUntil - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        moonTime.Text = AuraLook.Clock(left);
    }

    /// <summary>
    /// Called on a repeating tick to update every chip's time label without rebuilding the chips.
    /// </summary>
    private void TickAuraClocks()
    {
        PaintMoonTime();
        if (auraClocks.Count == 0) return;
        // Engine uptime in seconds, the same clock used to stamp Seen in Chip and RefreshClocks,
        // so the elapsed times compare like with like.
        double now = Time.GetTicksMsec() / 1000.0;
        foreach (AuraClock clock in auraClocks)
        {
            if (clock.Time == null) continue;
            // Chips with an absolute end time count down from the wall clock, so they stay correct
            // however long it has been since the last update.
            if (clock.UntilUnix > 0)
            {
                int left = (int)(clock.UntilUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                clock.Time.Text = AuraLook.Short(left);
                continue;
            }
            // Permanent chips keep an empty label.
            if (clock.Permanent) { clock.Time.Text = ""; continue; }
            // Relative timers count down from when they were last stamped; for example, Seconds 60
            // stamped at 100.0 reads 48 at 112.5, and it stops at 0 instead of going negative.
            int spent = (int)(now - clock.Seen);
            int remain = Math.Max(0, clock.Seconds - spent);
            clock.Time.Text = AuraLook.Short(remain);
        }
    }

    /// <summary>
    /// Builds one key per aura from kind, name, source, power and end time, joined with bars;
    /// Seconds is left out so a timer that only ticked down does not look like a change.
    /// </summary>
    private static string Signature(List<AuraView> auras)
    {
        var keys = new string[auras.Count];
        for (int i = 0; i < auras.Count; i++)
        {
            var aura = auras[i];
            // The power and end time are part of the key, so a stronger or extended aura gets a
            // fresh chip rather than a retimed one.
            keys[i] = aura.Kind + ":" + aura.Name + ":" + aura.Source + ":" + aura.Power + ":" + aura.UntilUnix;
        }
        return string.Join("|", keys);
    }

    // Same burst, new times in: only the clocks change, never the chips.
    private void RefreshClocks(List<AuraView> auras)
    {
        // Same uptime clock as TickAuraClocks, so the elapsed time is measured consistently.
        double now = Time.GetTicksMsec() / 1000.0;
        foreach (var aura in auras)
        {
            // Entries with negative seconds, such as overburdened, have no clock to correct.
            if (aura.Seconds < 0) continue;
            // This key leaves out power and end time and matches the Key that Chip stores, so
            // every clock for the same kind, name and source is updated, duplicates included.
            string key = aura.Kind + ":" + aura.Name + ":" + aura.Source;
            foreach (var clock in auraClocks)
            {
                if (clock.Key != key || clock.Permanent) continue;
                // Absolute end times are copied straight across, because the wall clock does the
                // counting for them.
                if (aura.UntilUnix > 0) clock.UntilUnix = aura.UntilUnix;
                int left = Math.Max(0, clock.Seconds - (int)(now - clock.Seen));
                // A clock is only restarted when the new value beats the local countdown by more
                // than a second, so normal drift does not make the label jump, while a reapplied
                // buff does; for example, with 20 left locally, an incoming 21 is ignored and an
                // incoming 30 restarts the clock at 30.
                if (aura.Seconds > left + 1) { clock.Seconds = aura.Seconds; clock.Seen = now; }
            }
        }
    }

    /// <summary>
    /// Throws away all chips and clocks and lays out the list again: buffs first, then a divider if
    /// both kinds exist, then everything else.
    /// </summary>
    private void RebuildAuras(List<AuraView> auras)
    {
        // Clocks are cleared together with the chips so TickAuraClocks never writes to labels that
        // are being freed.
        auraClocks.Clear();
        // QueueFree removes the old chips only at the end of the frame, while the new chips are
        // added straight away.
        foreach (var child in auraList.GetChildren()) child.QueueFree();
        var buffs = new List<AuraView>();
        var debuffs = new List<AuraView>();
        // Any kind other than "buff" is put on the debuff side.
        foreach (var aura in auras) { if (aura.Kind == "buff") buffs.Add(aura); else debuffs.Add(aura); }
        // An empty list hides the whole strip instead of leaving an empty tray.
        auraStrip.Visible = auras.Count > 0;
        double now = Time.GetTicksMsec() / 1000.0;
        // Kinds share one row but never blur into each other: favorable auras sit
        // left of the divider with a green frame, unfavorable ones right of it.
        foreach (AuraView aura in buffs) auraList.AddChild(Chip(aura, now, new Color(0.56f, 0.74f, 0.36f)));
        // A single divider is added only when both sides have chips, so a row of only buffs or
        // only debuffs has no stray line.
        if (buffs.Count > 0 && debuffs.Count > 0)
        {
            var divider = new ColorRect
            {
                Color = new Color(PlateArt.BrightGold, 0.45f),
                CustomMinimumSize = new Vector2(1, 18),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            auraList.AddChild(divider);
        }
        foreach (AuraView aura in debuffs) auraList.AddChild(Chip(aura, now, new Color(0.86f, 0.36f, 0.30f)));
    }

    /// <summary>
    /// Makes one 30-pixel framed chip with the aura icon, a small outlined time label in its corner
    /// and a hover tooltip, and registers a clock so later ticks and refreshes can find the label.
    /// </summary>
    private Control Chip(AuraView aura, double now, Color tint)
    {
        // Stop is needed on the chip so it receives the hover for its tooltip; the icon and label
        // pass the mouse through to it.
        var chip = new PanelContainer
        {
            CustomMinimumSize = new Vector2(30, 30),
            TooltipText = AuraLook.Title(aura.Name) + "\n" + AuraLook.Detail(aura),
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        var style = new StyleBoxFlat { BgColor = new Color(0.04f, 0.03f, 0.025f, 0.96f), BorderColor = tint };
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(3);
        style.SetContentMarginAll(2);
        chip.AddThemeStyleboxOverride("panel", style);
        var icon = new TextureRect
        {
            Texture = AuraLook.Icon(aura.Name),
            CustomMinimumSize = new Vector2(24, 24),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        chip.AddChild(icon);
        var time = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        time.AddThemeFontSizeOverride("font_size", 9);
        time.AddThemeColorOverride("font_color", new Color(0.98f, 0.95f, 0.88f));
        time.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        time.AddThemeConstantOverride("outline_size", 2);
        // An aura with an absolute end time is never permanent, even when its Seconds is negative.
        bool permanent = aura.Seconds < 0 && aura.UntilUnix <= 0;
        // The first text is written here so the chip shows a time before the next tick.
        if (aura.UntilUnix > 0) time.Text = AuraLook.Short((int)(aura.UntilUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        else time.Text = permanent ? "" : AuraLook.Short(aura.Seconds);
        chip.AddChild(time);
        // The stamp now and the key made without power let RefreshClocks match this chip later and
        // correct it in place.
        auraClocks.Add(new AuraClock
        {
            Key = aura.Kind + ":" + aura.Name + ":" + aura.Source,
            Seconds = aura.Seconds,
            Seen = now,
            Time = time,
            Permanent = permanent,
            UntilUnix = aura.UntilUnix,
        });
        return chip;
    }

    public ulong PartyAimId { get; private set; }
    public int PartyAimX { get; private set; }
    public int PartyAimY { get; private set; }
    public bool PartyAimOn { get; private set; }
    private VBoxContainer ownPets;
    /// <summary>
    /// Puts the player's pet list and the group frames column into partyWindow, so that window must
    /// already exist, then builds the separate hidden group window with its note, invite row,
    /// answer buttons, member list and leave button.
    /// </summary>
    private void BuildGroup()
    {
        ownPets = new VBoxContainer();
        ownPets.AddThemeConstantOverride("separation", 1);
        partyWindow.Body.AddChild(ownPets);
        groupColumn = new VBoxContainer();
        groupColumn.AddThemeConstantOverride("separation", 6);
        partyWindow.Body.AddChild(groupColumn);
        // The group window starts hidden, and the controls made below are filled later by
        // PaintParty and PaintGroupList.
        var win = Window("group", "Group", new Vector2(320, 360), true);
        win.DressContent(12, 10, 8);
        win.Visible = false;
        groupNote = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        groupNote.AddThemeFontSizeOverride("font_size", 12);
        groupNote.AddThemeColorOverride("font_color", UiSkin.Dim);
        win.Body.AddChild(groupNote);

        var invite = new HBoxContainer();
        invite.AddThemeConstantOverride("separation", 8);
        groupInvite = new LineEdit { PlaceholderText = "Invite by name", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        groupInvite.AddThemeFontSizeOverride("font_size", 12);
        var inviteGo = new Button { Text = "Invite", Icon = UiIcons.Mark("plus") };
        UiSkin.FitIcon(inviteGo, 18);
        inviteGo.AddThemeFontSizeOverride("font_size", 12);
        inviteGo.Pressed += () =>
        {
            // The field is cleared even when the name is blank, and the invite event is raised
            // only for a non-empty trimmed name.
            string who = (groupInvite.Text ?? "").Trim();
            groupInvite.Text = "";
            if (who.Length > 0) GroupInvitePressed?.Invoke(who);
        };
        invite.AddChild(groupInvite);
        invite.AddChild(inviteGo);
        win.Body.AddChild(invite);

        var answer = new HBoxContainer();
        answer.AddThemeConstantOverride("separation", 4);
        // Accept and Decline stay hidden until PaintParty sees a pending invite.
        groupAccept = new Button { Text = "Accept" };
        groupAccept.Visible = false;
        groupDecline = new Button { Text = "Decline" };
        groupDecline.Visible = false;
        groupAccept.AddThemeFontSizeOverride("font_size", 12);
        groupDecline.AddThemeFontSizeOverride("font_size", 12);
        groupAccept.Pressed += () => GroupAcceptPressed?.Invoke();
        groupDecline.Pressed += () => GroupDeclinePressed?.Invoke();
        answer.AddChild(groupAccept);
        answer.AddChild(groupDecline);
        win.Body.AddChild(answer);

        // Horizontal scrolling is turned off so long member rows stay inside the window width, and
        // the list scrolls vertically after 220 pixels.
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, 220),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        groupList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        groupList.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(groupList);
        win.Body.AddChild(scroll);

        var leave = new Button { Text = "Leave group", Icon = UiIcons.Mark("door") };
        UiSkin.FitIcon(leave, 18);
        leave.AddThemeFontSizeOverride("font_size", 12);
        leave.Pressed += () => GroupLeavePressed?.Invoke();
        win.Body.AddChild(leave);
        HoldOnScreen(win);
    }

    /// <summary>
    /// Stores the new state and the local id, then repaints. The invite toggle is set without its
    /// signal, so showing server state does not send a change back.
    /// </summary>
    public void ShowParty(PartyState state, ulong selfId)
    {
        shownParty = state;
        partySelf = selfId;
        if (groupInviteToggle != null && state != null) groupInviteToggle.SetPressedNoSignal(state.AllowInvites);
        PaintParty();
    }

    public void RepaintParty() => PaintParty();

    /// <summary>
    /// Works out whether the player is alone, grouped or invited, and updates the buttons, the
    /// shared party id lists, the member rows, the frames and the pet controls from that one state.
    /// </summary>
    private void PaintParty()
    {
        PartyState state = shownParty;
        // A party with no leader whose only member is the player counts as not grouped, so no
        // member rows are shown for a player with no group.
        bool alone = state != null && state.LeaderId == 0 && state.Members.Count == 1 && state.Members[0].Id == partySelf;
        bool inGroup = state != null && state.Members.Count > 0 && !alone;
        // An invite can be shown whether or not the player is already grouped; it depends only on
        // a non-empty inviter name.
        bool invited = state != null && !string.IsNullOrEmpty(state.InviteFrom);
        if (groupNote != null) groupNote.Text = state?.Note ?? "";
        if (groupAccept != null)
        {
            groupAccept.Visible = invited;
            groupDecline.Visible = invited;
            // The accept button names the inviter, and its plain label comes back once the invite
            // is gone.
            groupAccept.Text = invited ? "Join " + state.InviteFrom : "Accept";
        }
        // SocialView keeps the social windows' buttons honest, and PartyRoster
        // is the map markers' side of the same truth.
        List<ulong> ids = new List<ulong>();
        // Outside a group the id list stays empty, which clears the group ids held by SocialView
        // and PartyRoster.
        if (inGroup) foreach (PartyMember member in state.Members) ids.Add(member.Id);
        SocialView.SetParty(ids);
        PartyRoster.Set(ids);
        PaintGroupList(state);
        PaintGroupFrames(state);
        // Pet controls show only when the player's own entry lists companions, with the mode
        // defaulting to "all" when the state gives none.
        ShowPetControls(OwnsCompanions(state), string.IsNullOrEmpty(state?.PetMode) ? "all" : state.PetMode);
        // The frames land a frame later; measure the panel after the new contents.
        if (partyWindow != null) Callable.From(partyWindow.FitContents).CallDeferred();
    }

    /// <summary>
    /// Rebuilds one row per member, marking the leader with an asterisk and showing the level; the
    /// player's own row has no buttons.
    /// </summary>
    private void PaintGroupList(PartyState state)
    {
        if (groupList == null) return;
        foreach (Node child in groupList.GetChildren()) child.QueueFree();
        // Uses the same alone test as PaintParty, so a player with no group gets an empty list.
        if (state == null || (state.LeaderId == 0 && state.Members.Count == 1 && state.Members[0].Id == partySelf)) return;
        // The partySelf check keeps an unknown id of 0 from matching a leader id of 0 and granting
        // leader buttons.
        bool iLead = state.LeaderId == partySelf && partySelf != 0;
        foreach (PartyMember member in state.Members)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            var name = new Label
            {
                Text = (member.Leader ? "* " : "") + member.Name + "  Lv " + member.Level,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            name.AddThemeFontSizeOverride("font_size", 12);
            name.AddThemeColorOverride("font_color", UiSkin.Ink);
            row.AddChild(name);
            if (iLead && member.Id != partySelf)
            {
                // The id is copied for the lambdas so each row's Lead and Remove buttons send that
                // row's member.
                ulong id = member.Id;
                var give = new Button { Text = "Lead" };
                give.AddThemeFontSizeOverride("font_size", 11);
                give.Pressed += () => GroupPromotePressed?.Invoke(id);
                var kick = new Button { Text = "Remove" };
                kick.AddThemeFontSizeOverride("font_size", 11);
                kick.Pressed += () => GroupKickPressed?.Invoke(id);
                row.AddChild(give);
                row.AddChild(kick);
            }
            groupList.AddChild(row);
        }
    }

    /// <summary>
    /// True only when the player's own member entry has at least one companion; false for a null
    /// state or an unknown player id.
    /// </summary>
    private bool OwnsCompanions(PartyState state)
    {
        if (state == null || partySelf == 0) return false;
        foreach (PartyMember member in state.Members)
            if (member.Id == partySelf && member.Companions.Count > 0) return true;
        return false;
    }

    /// <summary>
    /// Guild permission flags, each a separate bit, so a rank's rights can be combined into one
    /// mask; for example, 1 | 8 = 9 holds invite and gold.
    /// </summary>
    private const int PermInvite = 1, PermKick = 2, PermItems = 4, PermGold = 8,
        PermBoard = 16, PermTax = 32, PermDiplomacy = 64, PermBuff = 128,
        PermRanks = 256, PermAssign = 512;
}
