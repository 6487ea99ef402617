/*
 * Runs an NPC talk panel in Godot. Show takes a page, rebuilds the title, portrait, text lines and
 * answer buttons, and raises Choose with the picked answer's id. For a shop page, FillGoods builds
 * goods rows under Buy and Buy back tabs from the same page, and their buttons raise Order.
 * NoteBag then refreshes the held counts and Sell buttons of the buy-shelf rows from the player's
 * bag. Each rebuild queues FitTalk to size the scroll area, and _Ready must run first because it
 * creates every control these methods fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using MirNext.Protocol;

namespace MirNext;

/// <summary>
/// The talk window: who they are and what they say, plus an answer per button.
/// Pressing one sends the `to` back; the server answers with the next page.
/// </summary>
public partial class NpcDialog : PlatePanel
{
    private ulong npcId;
    /// <summary>
    /// The last page shown; ShowShelf and FitTalk read it again without a new page from the server.
    /// </summary>
    private NpcPage? page;
    private Label title = null!;
    private Button questMark = null!;
    private TextureRect portrait = null!;
    private HBoxContainer tabs = null!;
    private Button buyTab = null!;
    private Button backTab = null!;
    private ScrollContainer scroll = null!;
    private VBoxContainer lines = null!;
    private VBoxContainer goods = null!;
    /// <summary>
    /// True while the Buy back tab is active; FillGoods keeps only goods whose Buyback flag equals
    /// it.
    /// </summary>
    private bool showingBack;
    /// <summary>
    /// Both libraries are opened lazily on first need and then kept for the panel's life.
    /// </summary>
    private MirLib? itemIcons;
    private MirLib? portraits;
    /// <summary>
    /// Only buy-shelf rows are added here, so NoteBag never touches buyback rows; FillGoods clears
    /// the list on every refill.
    /// </summary>
    private readonly List<GoodRow> rows = new();
    // painted talk faces by portrait index; a matching assets/ui/portraits/<index>.png
    // wins over the NPCPortraits.mir tile when the npc appears in the talk window
    private static readonly Dictionary<int, Texture2D?> paintedFaces = new();

    public NpcDialog() : base(8)
    {
    }

    /// <summary>
    /// Raised with the npc id, the item name, a count and a lot id: 1 and the good's ItemId to buy
    /// back, 1 and 0 to buy, -1 and 0 to sell.
    /// </summary>
    public event Action<ulong, string, int, ulong>? Order;

    /// <summary>
    /// Raised with the npc id and the chosen answer's id, which is empty when the choice has none.
    /// </summary>
    public event Action<ulong, string>? Choose;

    public event Action? QuestPressed;

    public ulong NpcId => npcId;

    public NpcPage? Page => page;

    public override void _Ready()
    {
        Name = "NpcDialog";
        // Hidden until the first Show; Close only hides it, so the built controls are reused.
        Visible = false;
        MouseFilter = Control.MouseFilterEnum.Stop;
        ZIndex = 30;
        Position = new Vector2(16, 72);
        CustomMinimumSize = new Vector2(420, 0);
        AddThemeStyleboxOverride("panel", UiSkin.PlateMargins(12));
        Alpha = UiLook.PanelOpacity;

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        AddChild(box);

        var head = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Begin };
        head.AddThemeConstantOverride("separation", 12);
        box.AddChild(head);

        // The portrait frame starts hidden and ShowPortrait shows it only once it has a texture.
        var frame = new PanelContainer { Visible = false, SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        frame.AddThemeStyleboxOverride("panel", UiSkin.Slot());
        portrait = new TextureRect
        {
            CustomMinimumSize = new Vector2(84, 84),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        frame.AddChild(portrait);
        head.AddChild(frame);

        var talk = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        talk.AddThemeConstantOverride("separation", 6);
        head.AddChild(talk);

        var bar = new HBoxContainer();
        title = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 16);
        title.AddThemeColorOverride("font_color", UiSkin.Gold);
        bar.AddChild(title);
        questMark = TextButton("!");
        questMark.CustomMinimumSize = new Vector2(32, 28);
        questMark.Visible = false;
        questMark.Pressed += () => QuestPressed?.Invoke();
        bar.AddChild(questMark);
        var close = TextButton("Close");
        // Hide leaves page and npcId in place, so the next page for the same npc is not treated as
        // a shelf-only refresh, because that check needs Visible.
        close.Pressed += Hide;
        bar.AddChild(close);
        talk.AddChild(bar);

        // the shop's two shelves over the same box
        tabs = new HBoxContainer { Visible = false };
        tabs.AddThemeConstantOverride("separation", 6);
        buyTab = TextButton("Buy");
        backTab = TextButton("Buy back");
        buyTab.Pressed += () => ShowShelf(false);
        backTab.Pressed += () => ShowShelf(true);
        tabs.AddChild(buyTab);
        tabs.AddChild(backTab);
        box.AddChild(tabs);

        // Horizontal scrolling is off, so long talk wraps inside the fixed width instead of
        // widening the panel.
        scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(380, 0),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        box.AddChild(scroll);
        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        content.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(content);

        lines = new VBoxContainer();
        lines.AddThemeConstantOverride("separation", 4);
        lines.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        content.AddChild(lines);

        goods = new VBoxContainer();
        goods.AddThemeConstantOverride("separation", 4);
        goods.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        content.AddChild(goods);
    }

    public void Show(NpcPage page, int portraitIndex)
    {
        // A null page leaves the panel as it is, hidden or still showing the previous talk.
        if (page == null)
        {
            return;
        }

        // the buyback shelf lands a beat later: repaint the goods and keep
        // the talk and tab the player may already be on
        if (page.Shop && page.Lines.Count == 0 && Visible && npcId == page.NpcId)
        {
            this.page = page;
            FillGoods(page);
            return;
        }

        npcId = page.NpcId;
        this.page = page;
        // A new talk always opens on the Buy shelf.
        showingBack = false;
        string name = NpcNames.Display(page.Name);
        title.Text = string.IsNullOrEmpty(name) ? "NPC" : name;
        ShowPortrait(portraitIndex);
        // QueueFree removes the old labels and buttons at the end of the frame, not here.
        foreach (var child in lines.GetChildren())
        {
            child.QueueFree();
        }

        foreach (string text in page.Lines)
        {
            var line = new Label
            {
                Text = text,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(320, 0),
            };
            line.AddThemeFontSizeOverride("font_size", 14);
            line.AddThemeColorOverride("font_color", UiSkin.Ink);
            lines.AddChild(line);
        }

        foreach (NpcChoice choice in page.Choices)
        {
            var button = TextButton(choice.Label);
            // Copied into a local so each button's handler keeps its own id; npcId is read when
            // the button is pressed.
            string to = choice.Id ?? "";
            button.Pressed += () => Choose?.Invoke(npcId, to);
            lines.AddChild(button);
        }

        tabs.Visible = page.Shop;
        PaintTabs();
        FillGoods(page);
        ShowQuestMark(page);
        Visible = true;
        // Measured on a later idle step instead of during this call.
        Callable.From(FitTalk).CallDeferred();
    }

    // flip between buying and selling back, without another trip to server
    private void ShowShelf(bool back)
    {
        showingBack = back;
        PaintTabs();
        // Rebuilds from the stored page; if page is null or not a shop, FillGoods just hides the
        // goods.
        FillGoods(page);
    }

    private void PaintTabs()
    {
        PaintTab(buyTab, !showingBack);
        PaintTab(backTab, showingBack);
    }

    private static void PaintTab(Button button, bool on)
        => button.AddThemeColorOverride("font_color", on ? UiSkin.Gold : UiSkin.Ink);

    // The auto-fit sizing over these spacious phone labels left the talk to
    // scroll with empty space below it.  Size every talk to its own content
    // up to the cap; a shop keeps a generous floor for the goods below it.
    private void FitTalk()
    {
        // It can run deferred before _Ready has built the controls, so it does nothing until they
        // exist.
        if (scroll == null || lines == null || goods == null)
        {
            return;
        }

        // A worked case: talk of 150 and no goods gives 162, which a plain talk keeps, since it
        // lies between 0 and 220. In a shop, 60 rises to the 140 floor and 500 is cut to 300.
        float wanted = lines.GetCombinedMinimumSize().Y + goods.GetCombinedMinimumSize().Y + 12;
        bool shop = page is { Shop: true };
        float cap = shop ? 300f : 220f;
        float floor = shop ? 140f : 0f;
        scroll.CustomMinimumSize = new Vector2(380, Mathf.Clamp(wanted, floor, cap));
    }

    // The mark beside the title, for the page's first quest: "?" when it is
    // ready to hand in, a blue "!" for a daily one, a gold "!" otherwise.
    private void ShowQuestMark(NpcPage? source)
    {
        // Only the first quest on the page decides the mark; pages without quests hide it.
        QuestBrief? quest = source is { Quests.Count: > 0 } ? source.Quests[0] : null;
        questMark.Visible = quest != null;
        if (quest == null)
        {
            return;
        }

        // Daily counts only while the quest is still "available"; a ready daily quest shows a gold
        // "?".
        bool daily = quest.State == "available" && quest.Daily;
        bool ready = quest.State == "ready";
        questMark.Text = ready ? "?" : "!";
        questMark.TooltipText = ready ? "Quest ready to complete" : daily ? "Daily quest" : "Quest";
        questMark.AddThemeColorOverride("font_color", daily ? new Color(0.45f, 0.72f, 1) : UiSkin.Gold);
        questMark.AddThemeFontSizeOverride("font_size", 18);
    }

    private void FillGoods(NpcPage? page)
    {
        foreach (var child in goods.GetChildren())
        {
            child.QueueFree();
        }

        rows.Clear();
        // A null page counts as no shop, so page! below is reached only for a real page.
        bool shop = page is { Shop: true };
        goods.Visible = shop;
        if (!shop)
        {
            Callable.From(FitTalk).CallDeferred();
            return;
        }

        itemIcons ??= MirLib.Open("Items.mir");
        int shown = 0;
        foreach (ShopGood g in page!.Goods)
        {
            // The tab chooses which half of the page's goods is listed.
            if (g.Buyback != showingBack)
            {
                continue;
            }

            // a good without a price is not on the buying shelf
            if (!g.Buyback && g.Price < 1)
            {
                continue;
            }

            goods.AddChild(Good(g));
            shown++;
        }

        // The empty note appears only on the buyback shelf; an empty buying shelf just shows
        // nothing.
        if (shown == 0 && showingBack)
        {
            var empty = new Label { Text = "Nothing to buy back." };
            empty.AddThemeFontSizeOverride("font_size", 13);
            empty.AddThemeColorOverride("font_color", UiSkin.Dim);
            goods.AddChild(empty);
        }

        // Set again because the early branch above returns before this point; here shop is true.
        goods.Visible = true;
        Callable.From(FitTalk).CallDeferred();
    }

    private void ShowPortrait(int index)
    {
        MirFrame? face = null;
        // A negative index means no portrait, and the frame is hidden below.
        if (index >= 0)
        {
            if (!paintedFaces.TryGetValue(index, out Texture2D? painted))
            {
                string path = Path.Combine(ClientPaths.InstallRoot(), "assets", "ui", "portraits", index + ".png");
                if (File.Exists(path))
                {
                    // A file that exists but fails to load leaves painted null, which is cached as
                    // null too.
                    Image? img = Image.LoadFromFile(path);
                    if (img != null)
                    {
                        painted = ImageTexture.CreateFromImage(img);
                    }
                }

                paintedFaces[index] = painted;
            }

            if (painted != null)
            {
                portrait.Texture = painted;
                if (portrait.GetParent() is CanvasItem frame)
                {
                    frame.Visible = true;
                }

                return;
            }

            portraits ??= MirLib.Open("NPCPortraits.mir");
            // If the library fails to open or has no such frame, face stays null and the frame is
            // hidden.
            face = portraits?.Frame(index);
        }

        portrait.Texture = face?.Texture;
        if (portrait.GetParent() is CanvasItem parent)
        {
            parent.Visible = face?.Texture != null;
        }
    }

    // How many units of a good the player holds: only unequipped bag stacks
    // count, since an equipped piece is not for sale.
    public void NoteBag(IReadOnlyList<Item>? bag)
    {
        // While hidden, rows may be stale, and the counts are left alone; the next Show rebuilds
        // them from the page's own Have values.
        if (!Visible)
        {
            return;
        }

        foreach (GoodRow r in rows)
        {
            int have = 0;
            if (bag != null)
            {
                foreach (Item item in bag)
                {
                    // For example, unequipped stacks of 5 and 3 plus an equipped one give "You
                    // have 8" and an enabled Sell; no match clears the text and disables Sell.
                    if (item.Name == r.Name && string.IsNullOrEmpty(item.Equipped) && item.Count > 0)
                    {
                        have += item.Count;
                    }
                }
            }

            r.Have.Text = have > 0 ? "You have " + have : "";
            r.Sell.Disabled = have < 1;
        }
    }

    private Control Good(ShopGood good)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var icon = new TextureRect
        {
            CustomMinimumSize = new Vector2(32, 32),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Texture = itemIcons?.Frame(good.Image + 1)?.Texture,
        };
        row.AddChild(icon);
        var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var name = new Label { Text = good.Name };
        name.AddThemeFontSizeOverride("font_size", 13);
        name.AddThemeColorOverride("font_color", UiSkin.Ink);
        text.AddChild(name);
        string priceText = good.Buyback ? good.Price + " gold each" : good.Price + " gold";
        var price = new Label { Text = priceText };
        price.AddThemeFontSizeOverride("font_size", 12);
        price.AddThemeColorOverride("font_color", UiSkin.Dim);
        text.AddChild(price);
        // The held count is shown only on the buying shelf; buyback rows leave it blank.
        var have = new Label { Text = !good.Buyback && good.Have > 0 ? "You have " + good.Have : "" };
        have.AddThemeFontSizeOverride("font_size", 12);
        have.AddThemeColorOverride("font_color", UiSkin.Dim);
        text.AddChild(have);
        // what is left on the shelf, or how many were sold back; left out
        // when there is none
        string stockText = good.Stock > 0 ? (good.Buyback ? "Sold: " : "In stock: ") + good.Stock : "";
        var stock = new Label { Text = stockText };
        stock.AddThemeFontSizeOverride("font_size", 12);
        stock.AddThemeColorOverride("font_color", UiSkin.Dim);
        text.AddChild(stock);
        row.AddChild(text);
        // Copied into locals so each row's handlers keep their own good after the loop moves on.
        string item = good.Name;
        ulong lot = good.ItemId;
        if (good.Buyback)
        {
            Button pull = TextButton("Buy back");
            // Buy back sends the exact lot, so the server can tell apart several sold copies with
            // the same name.
            pull.Pressed += () => Order?.Invoke(npcId, item, 1, lot);
            row.AddChild(pull);
            return row;
        }

        // out of stock: greyed
        Button buy = TextButton("Buy");
        // Only a stock of exactly zero greys the button.
        buy.Disabled = good.Stock == 0;
        buy.Pressed += () => Order?.Invoke(npcId, item, 1, 0);
        row.AddChild(buy);
        Button sell = TextButton("Sell");
        sell.Disabled = good.Have < 1;
        sell.Pressed += () => Order?.Invoke(npcId, item, -1, 0);
        row.AddChild(sell);
        // Kept so NoteBag can rewrite Have and toggle Sell later without rebuilding the row.
        rows.Add(new GoodRow { Name = item, Have = have, Stock = stock, Sell = sell });
        return row;
    }

    private sealed class GoodRow
    {
        public string Name = "";

        public Label Have = null!;

        public Label Stock = null!;

        public Button Sell = null!;
    }

    /// <summary>
    /// Normal, pressed, disabled and focus share the Slot style; only hover differs, and the font
    /// colour carries the tab highlight set by PaintTab.
    /// </summary>
    private static Button TextButton(string text)
    {
        var b = new Button { Text = text };
        b.AddThemeFontSizeOverride("font_size", 13);
        b.AddThemeColorOverride("font_color", UiSkin.Ink);
        b.AddThemeStyleboxOverride("normal", UiSkin.Slot());
        b.AddThemeStyleboxOverride("hover", UiSkin.SlotHover());
        b.AddThemeStyleboxOverride("pressed", UiSkin.Slot());
        b.AddThemeStyleboxOverride("disabled", UiSkin.Slot());
        b.AddThemeStyleboxOverride("focus", UiSkin.Slot());
        return b;
    }
}
