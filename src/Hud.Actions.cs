/*
 * Runs the HUD's action bar, key bindings, bag and equipment panels, potion belt and spell book
 * list. External calls such as SetSpellBook, SetBag, SetBelt and NoteSkills store fresh data and
 * repaint only what depends on it; bag and worn slots compare stamp strings so unchanged cells are
 * skipped. Key rebinding is a two-step state machine: a button in the key list sets capturing,
 * captureSlot and captureWindow, and the next key passed to OfferKey binds, clears duplicates,
 * saves and repaints. While capturing, HeldAction and WindowFor return nothing. ActionWell draws
 * the bar's backing and DashedRim marks active toggle slots.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace MirNext;

public partial class Hud
{
    /// <summary>
    /// The banner stays fully opaque until bannerHold, then alpha is the milliseconds left before
    /// bannerFade divided by 1000. For example, 400 ms before bannerFade gives alpha 0.4. At or
    /// after bannerFade the banner is hidden.
    /// </summary>
    private void FadeBanner(ulong now)
    {
        if (bannerLabel==null || !bannerLabel.Visible) return;
        if (now < bannerHold) return;
        if (now >= bannerFade) { bannerLabel.Visible=false; return; }
        bannerLabel.Modulate = new Godot.Color(1, 1, 1, (bannerFade - now)/1000f);
    }

    /// <summary>
    /// Builds the hidden key-bindings window with the window buttons first and the action-slot
    /// buttons after them. RefreshKeys depends on this child order to pair each untagged button
    /// with an action index.
    /// </summary>
    private void BuildKeyBindings()
    {
        UiWindow win = Window("keys","Key bindings",new Godot.Vector2(320,420),true);
        win.Visible=false;
        Godot.ScrollContainer scroll = new()
        { CustomMinimumSize=new Godot.Vector2(0,340),SizeFlagsVertical=Godot.Control.SizeFlags.ExpandFill };
        keyList=new Godot.VBoxContainer();
        scroll.AddChild(keyList);
        win.Body.AddChild(scroll);
        string[] windowIds = {"character","inventory","spells","group","guild","friends"};
        foreach (string windowId in windowIds)
        {
            Godot.Button keyButton = new() { Alignment=Godot.HorizontalAlignment.Left };
            keyButton.AddThemeFontSizeOverride("font_size",12);
            // The "window" meta is what lets RefreshKeys tell window buttons apart from
            // action-slot buttons.
            keyButton.SetMeta("window",windowId);
            // captureSlot is reset so a slot left over from an earlier capture cannot also be
            // rebound by OfferKey.
            keyButton.Pressed += () => { captureWindow=windowId; captureSlot=-1; capturing=true; keyButton.Text="Press a key..."; };
            keyList.AddChild(keyButton);
        }
        for (int i=0;i<actions.Length;i++)
        {
            // Copied per iteration because a C# for-loop variable is shared, so every lambda would
            // otherwise see the final value of i.
            int slot=i;
            Godot.Button keyButton = new() { Alignment=Godot.HorizontalAlignment.Left };
            keyButton.AddThemeFontSizeOverride("font_size",12);
            // Clearing captureWindow routes OfferKey to its action-slot branch instead of the
            // window branch.
            keyButton.Pressed += () => { captureSlot=slot; captureWindow=""; capturing=true; keyButton.Text="Press a key..."; };
            keyList.AddChild(keyButton);
        }
        RefreshKeys();
    }

    /// <summary>
    /// During a capture this returns null, so the key being bound does not also open or close a
    /// window. Modifiers are not checked here; the match is on the bare key only.
    /// </summary>
    public string WindowFor(Godot.Key key)
    {
        if (key==Godot.Key.None || capturing) return null;
        foreach (var kv in windowKeys) if (kv.Value==key) return kv.Key;
        return null;
    }

    /// <summary>
    /// Clamps the count to 1–3: 0 becomes 1 and 5 becomes 3. It then relays out the rows and
    /// persists the choice.
    /// </summary>
    private void SetBars(int count){ barsShown=Mathf.Clamp(count,1,3); PlaceSkillRows(); SaveBar(); }

    /// <summary>
    /// Rows at or beyond barsShown are hidden. The last visible row moves into caseSlotHost and the
    /// rest stay in skillBox in bar order. For example, with barsShown=2, row 0 sits in skillBox at
    /// index 0, row 1 goes to caseSlotHost and row 2 is hidden at skillBox index 1.
    /// </summary>
    private void PlaceSkillRows()
    {
        if (barRows==null || skillBox==null || caseSlotHost==null) return;
        int k=0;
        for (int b=0;b<barRows.Length;b++)
        {
            var row=barRows[b]; if (row==null) continue;
            bool on = b<barsShown;
            row.Visible=on;
            bool joinWear = on && b==barsShown-1;
            Godot.Control host = joinWear ? caseSlotHost : skillBox;
            if (row.GetParent()!=host)
            {
                // A Godot node can have only one parent, so the row is detached before it is added
                // to the new host.
                row.GetParent()?.RemoveChild(row);
                host.AddChild(row);
            }
            // k counts only rows kept in skillBox, so they take its first child positions in bar
            // order.
            if (!joinWear) skillBox.MoveChild(row,k++);
            else
            {
                // Inside caseSlotHost the row is placed by hand at the origin with the fixed
                // slot-strip size, then asked to re-sort its own children.
                row.Position=Godot.Vector2.Zero;
                row.Size=new Godot.Vector2(ActionSlotsWidth,ActionSlotSize);
                row.QueueSort();
            }
        }
        LayoutWell();
    }

    /// <summary>
    /// Returns the first slot whose key and modifier are both held, or -1. Slots come nine to a
    /// bar, so with barsShown=2 slots 18 and up are ignored. Ctrl takes precedence over Shift, so
    /// holding both counts as Ctrl (mod 1). For 250 ms after a rebind nothing fires, so the key
    /// just bound does not trigger its slot.
    /// </summary>
    public int HeldAction()
    {
        if (capturing || Godot.Time.GetTicksMsec() < suppressHeld) return -1;
        for (int i=0;i<actions.Length;i++)
        {
            if (i/9 >= barsShown) continue;
            bool ctrl=Godot.Input.IsKeyPressed(Godot.Key.Ctrl);
            bool shift=Godot.Input.IsKeyPressed(Godot.Key.Shift);
            int mod = ctrl ? 1 : shift ? 2 : 0;
            if (actions[i].Mod!=mod) continue;
            if (actions[i].Key==Godot.Key.None) continue;
            if (Godot.Input.IsKeyPressed(actions[i].Key)) return i;
        }
        return -1;
    }

    /// <summary>
    /// With a spell armed from the book, clicking a slot places that spell and disarms it. A
    /// passive spell is refused but still disarmed. With nothing armed, the click goes to
    /// SlotPressed listeners instead.
    /// </summary>
    private void PlaceSpell(int slot)
    {
        if (armedSpellId>0)
        {
            // Passive spells never land on a bar slot.
            var picked = FindSpell(armedSpellId);
            if (picked!=null && picked.Kernel=="passive"){ armedSpellId=0; return; }
            actions[slot].SpellId=armedSpellId;
            armedSpellId=0;
            if (spellHint!=null) spellHint.Text="Click a spell, then a bar slot. Change keys in Options, Key bindings.";
            SaveBar();
            RefreshBar();
        }
        else SlotPressed?.Invoke(slot);
    }

    /// <summary>
    /// An out-of-range index returns 0, the same value an empty slot holds.
    /// </summary>
    public int SpellIdAt(int index)
    {
        if (index<0 || index>=actions.Length) return 0;
        return actions[index].SpellId;
    }

    public void SelectSlot(int index){ selectedSlot=index; RefreshBar(); }

    /// <summary>
    /// Returns false only when no capture is active, leaving the key for normal handling. Otherwise
    /// it consumes the key and ends capture, even when the key is refused.
    /// </summary>
    public bool OfferKey(Godot.Key key)
    {
        if (!capturing) return false;
        capturing=false;
        // A reserved key cancels the whole capture and leaves every binding unchanged.
        if (IsReserved(key))
        {
            captureWindow="";
            captureSlot=-1;
            Log("That key is already used. Pick another.");
            RefreshBar();
            return true;
        }
        // Read when the key arrives, using the same Ctrl-before-Shift rule as HeldAction.
        int mod = Godot.Input.IsKeyPressed(Godot.Key.Ctrl) ? 1 : Godot.Input.IsKeyPressed(Godot.Key.Shift) ? 2 : 0;
        // Window keys ignore modifiers, so binding one strips the key from other windows and from
        // unmodified slots. For example, binding F1 to inventory clears F1 on a slot but keeps
        // Ctrl+F1.
        if (captureWindow.Length>0)
        {
            // Iterates over a copy of the keys so entries can be reassigned inside the loop.
            foreach (string windowId in new List<string>(windowKeys.Keys))
                if (windowId!=captureWindow && windowKeys[windowId]==key) windowKeys[windowId]=Godot.Key.None;
            for (int i=0;i<actions.Length;i++)
                if (actions[i].Key==key && actions[i].Mod==0) actions[i].Key=Godot.Key.None;
            windowKeys[captureWindow]=key;
            captureWindow="";
            captureSlot=-1;
            suppressHeld=Godot.Time.GetTicksMsec()+250;
            SaveBar();
            RefreshBar();
            return true;
        }
        // An action binding clears the same key and modifier on other slots. If it has no
        // modifier, it also clears any window using that bare key.
        for (int i=0;i<actions.Length;i++)
            if (i!=captureSlot && actions[i].Key==key && actions[i].Mod==mod) actions[i].Key=Godot.Key.None;
        if (mod==0)
            foreach (string windowId in new List<string>(windowKeys.Keys))
                if (windowKeys[windowId]==key) windowKeys[windowId]=Godot.Key.None;
        // Guarded because captureSlot can be -1 here; the key is then only cleared elsewhere, not
        // assigned.
        if (captureSlot>=0)
        {
            actions[captureSlot].Key=key;
            actions[captureSlot].Mod=mod;
        }
        captureSlot=-1;
        suppressHeld=Godot.Time.GetTicksMsec()+250;
        SaveBar();
        RefreshBar();
        return true;
    }

    /// <summary>
    /// Replaces all toggle states at once; a null map clears them.
    /// </summary>
    public void NoteSkills(IReadOnlyDictionary<int, MirNext.Protocol.SkillState> states)
    {
        spellSkills.Clear();
        if (states!=null) foreach (var kv in states) spellSkills[kv.Key]=kv.Value;
        RefreshBook();
        RefreshBar();
    }

    /// <summary>
    /// Only toggle and stance spells can be on. Without a state from the server, a toggle counts as
    /// on and a stance as off; a reported state overrides both defaults.
    /// </summary>
    private bool SkillOn(SpellRow spell)
    {
        if (spell==null || (spell.Kernel!="toggle" && spell.Kernel!="stance")) return false;
        bool on = spell.Kernel!="stance";
        if (spellSkills.TryGetValue(spell.Id,out MirNext.Protocol.SkillState state)) on=state.Toggled;
        return on;
    }

    /// <summary>
    /// Creates at most one child named "Rim" per host, found again by name, and hides it rather
    /// than freeing it when off. It ignores the mouse so clicks reach the slot, and it is moved to
    /// the front so it draws over the picture.
    /// </summary>
    private static void EnsureRim(Godot.Control host, bool on)
    {
        if (host==null) return;
        DashedRim rim = host.GetNodeOrNull<DashedRim>("Rim");
        if (!on)
        {
            if (rim!=null) rim.Visible=false;
            return;
        }
        if (rim==null)
        {
            rim = new DashedRim() { Name="Rim", MouseFilter=Godot.Control.MouseFilterEnum.Ignore };
            rim.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
            host.AddChild(rim);
        }
        rim.Visible=true;
        rim.MoveToFront();
    }

    public void SetSpellBook(IReadOnlyList<SpellRow> spells)
    {
        spellBook.Clear();
        if (spells!=null) spellBook.AddRange(spells);
        // The bar is seeded once. A saved bar from LoadBar wins; otherwise the first up to nine
        // non-passive spells fill slots 0–8 in book order. For example, a book of [passive A, B,
        // C] gives slot 0 = B and slot 1 = C.
        if (!barReady)
        {
            LoadBar();
            if (!barReady)
            {
                int slot=0;
                for (int i=0;i<spellBook.Count && slot<9;i++)
                {
                    if (spellBook[i].Kernel=="passive") continue;
                    actions[slot].SpellId=spellBook[i].Id;
                    slot++;
                }
            }
            barReady=true;
            SaveBar();
        }
        RefreshBar();
        RefreshBook();
    }

    /// <summary>
    /// Null or empty entries, and every index past the end of slots, become null. For example,
    /// slots ["X", ""] leaves only belt[0] set.
    /// </summary>
    public void SetBelt(IReadOnlyList<string> slots)
    {
        for (int i=0;i<belt.Length;i++)
            belt[i] = slots==null || i>=slots.Count || string.IsNullOrEmpty(slots[i]) ? null : slots[i];
        RefreshBelt();
    }

    /// <summary>
    /// Each bag cell gets a stamp string built from every field that affects how it is drawn, and
    /// only cells whose stamp changed are repainted.
    /// </summary>
    public void SetBag(IReadOnlyList<MirNext.Protocol.Item> items, GameData data)
    {
        if (bagCells==null) return;
        shownData=data;
        shownItems.Clear();
        if (items!=null) shownItems.AddRange(items);
        itemCardKey="";
        if (itemIcons == null) itemIcons = MirLib.Open("Items.mir");
        // A changed cell count reallocates the stamps as nulls, which forces every occupied cell
        // to repaint.
        if (bagStamp==null || bagStamp.Length!=bagCells.Length) bagStamp=new string[bagCells.Length];
        var inCell = new MirNext.Protocol.Item[bagCells.Length];
        string[] stamp = new string[bagCells.Length];
        if (items!=null)
            foreach (var it in items)
            {
                // Equipped items belong to the equipment panel, and slots outside the grid have no
                // cell to draw in.
                if (!string.IsNullOrEmpty(it.Equipped) || it.Slot<0 || it.Slot>=bagCells.Length) continue;
                inCell[it.Slot]=it;
                // The held flag is part of the stamp so picking an item up or dropping it repaints
                // its dimmed look.
                bool held = it.Id==heldItemId;
                stamp[it.Slot]=$"{it.Id}:{it.Count}:{it.Image}:{it.Kind}:{it.Shape}:{it.Tier}:{it.Name}:{held}:{ItemText.Grade(it.Stats)}";
            }
        // The storage copy of the bag keeps separate stamps. Cells not yet painted there are
        // filled even when the main bag has not changed.
        if (storageBagStamp==null || storageBagStamp.Length!=bagCells.Length) storageBagStamp=new string[bagCells.Length];
        for (int i=0;i<bagCells.Length;i++)
        {
            bool changed = stamp[i]!=bagStamp[i];
            if (changed)
            {
                bagStamp[i]=stamp[i];
                PaintBagCell(bagCells[i],inCell[i]);
            }
            if (storageBagCells!=null && (changed || storageBagStamp[i]!=stamp[i]))
            {
                storageBagStamp[i]=stamp[i];
                PaintBagCell(storageBagCells[i],inCell[i]);
            }
        }
        string worn = WornStamp(items);
        if (worn!=wornStamp)
        {
            wornStamp=worn;
            ShowWorn(items,data);
        }
        RefreshBelt();
        RefreshCarry();
    }

    /// <summary>
    /// Joins slot, id, image and name for each equipped item in list order, or returns "" for null.
    /// The same items in a different order still produce a new stamp and a repaint.
    /// </summary>
    private static string WornStamp(IReadOnlyList<MirNext.Protocol.Item> items)
    {
        if (items==null) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var it in items)
            if (!string.IsNullOrEmpty(it.Equipped))
                sb.Append(it.Equipped).Append(':').Append(it.Id).Append(':').Append(it.Image).Append(':').Append(it.Name).Append('|');
        return sb.ToString();
    }

    /// <summary>
    /// An empty cell resets the picture, stack label, tint, fit style and the id, kind and itemTip
    /// metas to blank values.
    /// </summary>
    private void PaintBagCell(Godot.Button button, MirNext.Protocol.Item item)
    {
        if (button==null) return;
        if (item==null)
        {
            button.Text="";
            UiSkin.SetPicture(button,null,3,false,true,false);
            button.TooltipText="";
            Godot.Label empty = button.GetNodeOrNull<Godot.Label>("Stack");
            if (empty!=null) empty.Text="";
            button.Disabled=false;
            button.Modulate=Godot.Colors.White;
            MarkFit(button,null);
            button.SetMeta("id","");
            button.SetMeta("kind","");
            button.SetMeta("itemTip","");
            return;
        }
        button.Disabled=false;
        Godot.Color tint = GradeLook.Tint(ItemText.Grade(item.Stats));
        // The held item keeps its grade tint but drops to 35% alpha.
        if (item.Id==heldItemId) tint=new Godot.Color(tint.R,tint.G,tint.B,0.35f);
        button.Modulate=tint;
        MarkFit(button,item);
        button.SetMeta("id",item.Id.ToString());
        button.SetMeta("kind",item.Kind ?? "");
        button.SetMeta("itemTip",item.Id.ToString());
        // Gems are drawn from ItemArt by shape and tier. Other items use library frame Image+1,
        // and a negative Image draws no picture.
        MirFrame frame = item.Kind=="gem" ? ItemArt.Gem(item.Shape,item.Tier,false) : null;
        if (frame==null && item.Image>=0) frame=itemIcons?.Frame(item.Image+1);
        UiSkin.SetPicture(button,frame?.Texture,3,false,true,false);
        // A count of 0 or less counts as 1, and the label shows only counts above 1.
        int count = item.Count>0 ? item.Count : 1;
        Godot.Label stack = button.GetNodeOrNull<Godot.Label>("Stack");
        if (stack!=null) stack.Text = count>1 ? count.ToString() : "";
        button.TooltipText="";
    }

    /// <summary>
    /// Repaints every Button child that has "slot" meta with the item equipped in that slot, or an
    /// empty ghost.
    /// </summary>
    public void ShowWorn(IReadOnlyList<MirNext.Protocol.Item> items, GameData data)
    {
        if (equipPage==null) return;
        foreach (Godot.Node child in equipPage.GetChildren())
        {
            if (child is not Godot.Button b || !b.HasMeta("slot")) continue;
            string slot = b.GetMeta("slot").AsString();
            PaintWorn(b,Worn(items,slot),slot);
        }
    }

    /// <summary>
    /// Returns the first item equipped in the slot, or null.
    /// </summary>
    private static MirNext.Protocol.Item Worn(IReadOnlyList<MirNext.Protocol.Item> items, string slot)
    {
        if (items==null) return null;
        foreach (var it in items) if (it.Equipped==slot) return it;
        return null;
    }

    /// <summary>
    /// An empty slot shows the greyed silhouette chosen by GhostImage, and its itemTip becomes
    /// "slot:" followed by the slot name.
    /// </summary>
    private void PaintWorn(Godot.Button button, MirNext.Protocol.Item item, string empty)
    {
        if (button==null) return;
        if (item==null)
        {
            button.Text="";
            UiSkin.SetPicture(button,GreyGhost(GhostImage(empty)),3,false,true,false);
            Godot.TextureRect ghost = button.GetNodeOrNull<Godot.TextureRect>("Picture");
            if (ghost!=null) ghost.Modulate=Godot.Colors.White;
            button.TooltipText="";
            button.SetMeta("itemTip","slot:"+empty);
            button.Modulate=Godot.Colors.White;
            MarkFit(button,null);
            return;
        }
        UiSkin.SetPicture(button,ItemTexture(item),3,false,true,false);
        Godot.TextureRect picture = button.GetNodeOrNull<Godot.TextureRect>("Picture");
        if (picture!=null) picture.Modulate=Godot.Colors.White;
        button.Modulate=GradeLook.Tint(ItemText.Grade(item.Stats));
        MarkFit(button,item);
        button.TooltipText="";
        button.SetMeta("itemTip",item.Id.ToString());
    }

    /// <summary>
    /// Sums equipped weight into hand-carried and worn totals, and builds each stat from item spans
    /// plus class and level growth. Caps come from game data when loaded, otherwise from ItemText's
    /// level-based fallbacks. MarkFit calls this for each painted item.
    /// </summary>
    public ItemText.Wearer LocalWearer()
    {
        int wear=0, hand=0;
        foreach (var it in shownItems)
        {
            if (it==null || string.IsNullOrEmpty(it.Equipped)) continue;
            if (ItemText.HandCarried(it.Kind)) hand+=ItemText.CarryOf(it,shownData);
            else wear+=ItemText.WearOf(it,shownData);
        }
        var stats = new Dictionary<string,int>();
        foreach (string stat in new[]{"attackPower","spellPower","healingPower","defence","magicDefence","accuracy","agility"})
        {
            // Only the second output of Span is used; the first is discarded.
            ItemText.Span(shownItems,playerClass,shownData,stat,out int _,out int value);
            value += shownData?.Grown(playerClass,playerLevel,stat) ?? 0;
            stats[stat]=value;
        }
        return new ItemText.Wearer
        {
            ClassId=playerClass, Level=playerLevel,
            WearUsed=wear, WearMax=shownData?.WeightCap(playerClass,"wear",playerLevel) ?? ItemText.WearCap(playerLevel),
            HandUsed=hand, HandMax=shownData?.WeightCap(playerClass,"hand",playerLevel) ?? ItemText.CarryCap(playerLevel),
            Stats=stats
        };
    }

    /// <summary>
    /// A slot is blocked when Describe lists any unmet requirement. Hover then uses the blocked
    /// style too, so blocked slots give no hover highlight.
    /// </summary>
    private void MarkFit(Godot.Button button, MirNext.Protocol.Item item)
    {
        if (button==null) return;
        bool blocked=false;
        if (item!=null)
        {
            ItemFact fact = ItemText.Describe(item,shownData,LocalWearer());
            blocked = fact.Unmet.Count>0;
        }
        Godot.StyleBoxFlat normal = blocked ? UiSkin.BlockedSlot() : UiSkin.Slot();
        Godot.StyleBoxFlat hover = blocked ? UiSkin.BlockedSlot() : UiSkin.SlotHover();
        button.AddThemeStyleboxOverride("normal",normal);
        button.AddThemeStyleboxOverride("hover",hover);
        button.AddThemeStyleboxOverride("pressed",normal);
        button.AddThemeStyleboxOverride("focus",normal);
    }

    /// <summary>
    /// Builds and caches a faint grey copy of an item frame. Each pixel gets luma
    /// 0.299R+0.587G+0.114B and 7% of its alpha. For example, opaque pure red becomes grey 0.299 at
    /// alpha 0.07. Near-transparent pixels are skipped.
    /// </summary>
    private Godot.Texture2D GreyGhost(int image)
    {
        if (image<=0) return null;
        if (ghostIcons.TryGetValue(image,out Godot.Texture2D cached)) return cached;
        if (itemIcons == null) itemIcons = MirLib.Open("Items.mir");
        Godot.Image source = itemIcons?.Frame(image+1)?.Texture?.GetImage();
        if (source==null) return null;
        // Works on a duplicate so the library's own image is left unchanged.
        var img = (Godot.Image)source.Duplicate();
        if (img.GetFormat()!=Godot.Image.Format.Rgba8) img.Convert(Godot.Image.Format.Rgba8);
        int w=img.GetWidth(), h=img.GetHeight();
        for (int y=0;y<h;y++)
            for (int x=0;x<w;x++)
            {
                Godot.Color c=img.GetPixel(x,y);
                if (c.A<=0.004f) continue;
                float grey = c.R*0.299f + c.G*0.587f + c.B*0.114f;
                img.SetPixel(x,y,new Godot.Color(grey,grey,grey,c.A*0.07f));
            }
        Godot.ImageTexture tex = Godot.ImageTexture.CreateFromImage(img);
        ghostIcons[image]=tex;
        return tex;
    }

    /// <summary>
    /// Maps an empty slot to the item frame used as its silhouette, with paired slots sharing one.
    /// Unknown slots give 0, which makes GreyGhost return null.
    /// </summary>
    private static int GhostImage(string slot) => slot switch
    {
        "weapon"=>30, "armour"=>60, "helmet"=>100, "mount"=>2040, "necklace"=>222, "torch"=>130,
        "bracelet" or "bracelet2"=>180, "ring" or "ring2"=>5896, "amulet"=>270, "boots"=>560,
        "belt"=>550, "stone"=>579, "poison"=>259, _=>0
    };

    /// <summary>
    /// Uses the same picture rules as PaintBagCell: gem art first, then library frame Image+1.
    /// </summary>
    public Godot.Texture2D ItemTexture(MirNext.Protocol.Item item)
    {
        if (item==null) return null;
        if (itemIcons == null) itemIcons = MirLib.Open("Items.mir");
        if (item.Kind=="gem") return ItemArt.Gem(item.Shape,item.Tier,false)?.Texture;
        return item.Image>=0 ? itemIcons?.Frame(item.Image+1)?.Texture : null;
    }

    /// <summary>
    /// For each slot, redraws the icon, tooltip, hit-element tag and toggle rim. The key label is
    /// left alone while that slot is being captured.
    /// </summary>
    private void RefreshBar()
    {
        for (int i=0;i<actions.Length;i++)
        {
            ActionBind bind=actions[i];
            if (bind.Button==null) continue;
            SpellRow s = FindSpell(bind.SpellId);
            Godot.Texture2D tex = SpellIcon(s)?.Texture;
            UiSkin.SetPicture(bind.Button,tex,0,false,true,true);
            bind.Button.Modulate=Godot.Colors.White;
            string text = ModName(bind.Mod)+KeyName(bind.Key);
            if (bind.Button is SpellTipButton tip) tip.HitElement = s==null ? "" : HitElement(s);
            bind.Button.TooltipText = s==null
                ? "Empty slot. Click a spell, then this slot to place it. Keys are changed in Options, Key bindings."
                : SpellBlurb(s) + "\n"+text;
            bool on = s!=null && (s.Kernel=="toggle" || s.Kernel=="stance") && SkillOn(s);
            EnsureRim(bind.Button,on);
            var key = bind.Button.GetNodeOrNull<Godot.Label>("Key");
            if (key!=null && !(capturing && captureSlot==i)) key.Text=text;
        }
        RefreshKeys();
    }

    /// <summary>
    /// Window buttons show their bound key. Those mid-capture or with no windowKeys entry keep
    /// their current text, and any unmatched id is titled "Spells".
    /// </summary>
    private void RefreshKeys()
    {
        if (keyList==null) return;
        int actionIndex=0;
        foreach (Godot.Node child in keyList.GetChildren())
        {
            if (child is not Godot.Button keyButton) continue;
            if (keyButton.HasMeta("window"))
            {
                string windowId = keyButton.GetMeta("window").AsString();
                if (capturing && captureWindow==windowId) continue;
                if (!windowKeys.TryGetValue(windowId,out Godot.Key key)) continue;
                string windowTitle = windowId switch { "character"=>"Character", "inventory"=>"Inventory", "group"=>"Group", "guild"=>"Guild", "friends"=>"Friends", _=>"Spells" };
                keyButton.Text = $"{windowTitle}    {KeyName(key)}";
                continue;
            }
            // actionIndex counts only action buttons, so the window buttons ahead of them do not shift the
            // slot numbering.
            if (actionIndex>=actions.Length) continue;
            if (!capturing || captureSlot!=actionIndex)
            {
                // For example, actionIndex 13 shows "Bar 2" with key 5.
                int bar = actionIndex/9 + 1;
                keyButton.Text = $"Bar {bar}   {actionIndex%9+1}    {ModName(actions[actionIndex].Mod)}{KeyName(actions[actionIndex].Key)}";
            }
            actionIndex++;
        }
    }

    /// <summary>
    /// Uses the same mod codes as HeldAction and OfferKey: 1 is Ctrl, 2 is Shift.
    /// </summary>
    private static string ModName(int mod) => mod switch { 1=>"Ctrl+", 2=>"Shift+", _=>"" };

    /// <summary>
    /// Each button tagged "belt" in the "bar" window shows its assigned item. The count adds up
    /// unequipped stacks with that name, treating a count of 0 or less as 1. The icon comes from
    /// the supply's library index or, failing that, the first named item's Image+1 frame. A belt
    /// item with none left is greyed.
    /// </summary>
    private void RefreshBelt()
    {
        UiWindow win = windows.TryGetValue("bar",out var w) ? w : null;
        if (win==null) return;
        if (itemIcons == null) itemIcons = MirLib.Open("Items.mir");
        foreach (Godot.Node child in win.FindChildren("*","Button",true,false))
        {
            if (child is not Godot.Button b || !b.HasMeta("belt")) continue;
            int i=b.GetMeta("belt").AsInt32();
            string itemName = belt[i];
            var supply = shownData?.Supply(itemName);
            int count=0;
            if (!string.IsNullOrEmpty(itemName))
                foreach (var it in shownItems) if (it.Equipped=="" && it.Name==itemName) count += it.Count>0 ? it.Count : 1;
            Godot.Texture2D tex = null;
            if (supply!=null) tex = itemIcons?.Frame(supply.LibraryIndex)?.Texture;
            else if (!string.IsNullOrEmpty(itemName))
                foreach (var it in shownItems) if (it.Name==itemName && it.Image>=0) { tex = itemIcons?.Frame(it.Image+1)?.Texture; break; }
            UiSkin.SetPicture(b,tex,3,false,false,false);
            Godot.Label stack = b.GetNodeOrNull<Godot.Label>("Stack");
            if (string.IsNullOrEmpty(itemName))
            {
                if (stack!=null) stack.Text="";
                b.TooltipText = $"Key {i+1}. Hold a potion or bundle, then click here to assign it.";
                b.Modulate=Godot.Colors.White;
            }
            else
            {
                if (stack!=null) stack.Text = count>0 ? count.ToString() : "";
                b.TooltipText = (count>0 ? $"{itemName}\n{count} left" : itemName+"\nNone left")
                              + $"\nKey {i+1} or right-click uses it. Shift-click clears it. Left-click moves it.";
                b.Modulate = count>0 ? Godot.Colors.White : new Godot.Color(0.45f,0.45f,0.45f,1);
            }
        }
    }

    /// <summary>
    /// Rebuilds the list from spellBook through the class filter, numbering rows from 1 in shown
    /// order. QueueFree defers deletion, so old rows stay in the list until the frame ends.
    /// </summary>
    private void RefreshBook()
    {
        if (!windows.TryGetValue("spells",out UiWindow win)) return;
        var list = win.Body.FindChild("SpellList",true,false) as Godot.VBoxContainer;
        if (list==null) return;
        foreach (Godot.Node child in list.GetChildren()) child.QueueFree();
        string filter = SpellClassFilter();
        int shown=0;
        for (int i=0;i<spellBook.Count;i++)
        {
            SpellRow s = spellBook[i];
            if (filter!="" && s.ClassId!=filter) continue;
            shown++;
            list.AddChild(SpellLine(shown,s));
        }
    }
}

/// <summary>The action bar's base: the stone column between the orbs from BaseTop down, a tray
/// behind each row of slots and the experience groove along the top.</summary>
public partial class ActionWell : Control
{
    /// <summary>
    /// Set from outside and read only by _Draw.
    /// </summary>
    public int ColumnX, ColumnW, BaseTop;
    public Rect2 Groove;
    public readonly List<Rect2> Trays = new();

    /// <summary>
    /// Draws the stone plate from BaseTop to the control's bottom first, then each tray, then the
    /// groove, so the trays and groove sit on top of the plate.
    /// </summary>
    public override void _Draw()
    {
        PlateArt.Plate(this, new Rect2(ColumnX, BaseTop, ColumnW, Size.Y - BaseTop), 6f, UiLook.PanelOpacity, false);
        foreach (Rect2 tray in Trays) PlateArt.Tray(this, tray);
        PlateArt.Tray(this, Groove);
    }
}

/// <summary>The dashed rim over a slot whose toggle or stance spell is on.</summary>
public partial class DashedRim : Control
{
    /// <summary>
    /// The rect is inset 1.5 px so the 2 px line stays inside the control. The four edges are drawn
    /// clockwise from the top-left corner with 4 px dashes.
    /// </summary>
    public override void _Draw()
    {
        Rect2 r = new Rect2(Vector2.Zero, Size).Grow(-1.5f);
        Vector2 a = r.Position, b = new(r.End.X, a.Y), c = r.End, d = new(a.X, c.Y);
        foreach ((Vector2 from, Vector2 to) in new[] { (a, b), (b, c), (c, d), (d, a) })
            DrawDashedLine(from, to, PlateArt.BrightGold, 2f, 4f);
    }
}
