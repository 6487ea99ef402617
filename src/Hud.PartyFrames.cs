/*
 * Builds and updates the HUD's party frames and the guild windows, all as partial members of the
 * same Hud. PaintGroupFrames compares a signature of the party layout with the last one it built:
 * if they match it refreshes the existing rows in place, otherwise it rebuilds every row. Each row
 * built through VitalColumn appends one LiveBar to liveBars, so the build order and RefreshFrames'
 * index walk must stay in step. Hovering a row sets the shared PartyAim fields and highlights that
 * row. BuildGuild creates the guild window, the guild-name prompt and the not-in-a-guild gate, and
 * wires their buttons to GuildCommand and GuildCreateNamed.
 */
using System;
using Godot;
using MirNext.Protocol;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Own pets go into ownPets and other members go into groupColumn, each member followed by
    /// their pets; the local player never gets a member row.
    /// </summary>
    private void PaintGroupFrames(PartyState state)
    {
        if (groupColumn == null) return;
        // A null or empty party clears everything, and because ClearFrames resets frameSig, the
        // next non-empty state is always rebuilt.
        if (state == null || state.Members.Count == 0) { ClearFrames(); return; }
        string sig = FrameSignature(state);
        // An unchanged signature means the same rows in the same order, so only the values are
        // refreshed; the liveBars.Count check forces a rebuild when no bars exist even if the
        // signatures match.
        if (sig == frameSig && liveBars.Count > 0) { RefreshFrames(state); return; }
        frameSig = sig;
        // Aim, old children and liveBars are all cleared before building, so the new bars are
        // appended from index 0 in the order RefreshFrames expects.
        ClearPartyAim();
        ClearColumn(ownPets);
        ClearColumn(groupColumn);
        liveBars.Clear();
        int total = state.Members.Count;
        // Sizes shrink once there are more than five members, with floors. With 6 members, squeeze
        // is 0.833, giving font 11, bar 10 and separation 3, then pet font max(9, 8) = 9 and pet
        // bar max(5, 5) = 5.
        float squeeze = total <= 5 ? 1f : 5f / total;
        int font = Math.Max(10, (int)Math.Round(13 * squeeze));
        int bar = Math.Max(8, (int)Math.Round(12 * squeeze));
        int sep = Math.Max(2, (int)Math.Round(4 * squeeze));
        groupColumn.AddThemeConstantOverride("separation", sep);
        int petFont = Math.Max(9, font - 3);
        int petBar = Math.Max(5, bar - 5);
        int ownCount = 0;
        foreach (var member in state.Members)
        {
            // Only the local player's pets go into ownPets, and only while the Own option is on.
            if (member.Id != partySelf || !PartyViewOptions.Own) continue;
            foreach (var pet in member.Companions)
            {
                ownPets!.AddChild(PetFrame(pet, petFont, petBar, true));
                ownCount++;
            }
        }
        // The own-pet column is hidden when it received no frames.
        ownPets!.Visible = ownCount > 0;
        foreach (var member in state.Members)
        {
            // Each other member gets a box holding their frame, and their pets when the Party
            // option is on.
            if (member.Id == partySelf) continue;
            var box = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
                SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            };
            box.AddThemeConstantOverride("separation", 1);
            box.AddChild(MemberFrame(member, font, bar, squeeze));
            if (PartyViewOptions.Party)
                foreach (var pet in member.Companions)
                    box.AddChild(PetFrame(pet, petFont, petBar, false));
            groupColumn.AddChild(box);
        }
    }

    /// <summary>
    /// QueueFree defers deletion, so the children stay in the tree until the end of the current
    /// frame.
    /// </summary>
    private static void ClearColumn(VBoxContainer? box)
    {
        if (box == null) return;
        foreach (Node child in box.GetChildren()) child.QueueFree();
    }

    private void ClearFrames()
    {
        // An empty signature never equals a built one, which forces the next paint to rebuild.
        frameSig = "";
        liveBars.Clear();
        ClearPartyAim();
        if (ownPets != null) ownPets.Visible = false;
        ClearColumn(ownPets);
        ClearColumn(groupColumn);
    }

    /// <summary>
    /// The signature covers only layout: the member count, leader id, both option flags, member
    /// ids, and the ids of pets whose rows are shown. Changes to HP, level or position keep it the
    /// same and lead to a refresh. Own and Party append as "True" or "False".
    /// </summary>
    private string FrameSignature(PartyState state)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(state.Members.Count).Append('|').Append(state.LeaderId);
        sb.Append(PartyViewOptions.Own).Append(PartyViewOptions.Party);
        foreach (var member in state.Members)
        {
            sb.Append('|').Append(member.Id);
            // This uses the same option check PaintGroupFrames uses to decide whether a member's
            // pets get rows.
            bool own = member.Id == partySelf ? PartyViewOptions.Own : PartyViewOptions.Party;
            if (!own) continue;
            foreach (var pet in member.Companions) sb.Append(':').Append(pet.Id);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Walks members and pets in the exact build order, with i as the liveBars index. The i &lt;
    /// Count checks skip writes if the state holds more entries than bars, but i still advances so
    /// later entries keep their positions.
    /// </summary>
    private void RefreshFrames(PartyState state)
    {
        int i = 0;
        foreach (var member in state.Members)
        {
            if (member.Id != partySelf || !PartyViewOptions.Own) continue;
            foreach (var pet in member.Companions)
            {
                if (i < liveBars.Count)
                    FillBar(liveBars[i], pet.Id, pet.Name,
                        pet.Level, pet.Hp, pet.MaxHp, pet.Mp, pet.MaxMp,
                        pet.Ailment, pet.X, pet.Y, pet.MapId, pet.TameSecs, pet.Exp, pet.ExpToNext);
                i++;
            }
        }
        foreach (var member in state.Members)
        {
            if (member.Id == partySelf) continue;
            if (i < liveBars.Count)
                FillBar(liveBars[i], member.Id, member.Name,
                    member.Level, member.Hp, member.MaxHp, member.Mp, member.MaxMp,
                    member.Ailment, member.X, member.Y, member.MapId);
            // The member's own bar takes one slot before their pets.
            i++;
            // Pets of other members only had rows built when Party was on, so they only take slots
            // then.
            if (!PartyViewOptions.Party) continue;
            foreach (var pet in member.Companions)
            {
                if (i < liveBars.Count)
                    FillBar(liveBars[i], pet.Id, pet.Name,
                        pet.Level, pet.Hp, pet.MaxHp, pet.Mp, pet.MaxMp,
                        pet.Ailment, pet.X, pet.Y, pet.MapId, pet.TameSecs, pet.Exp, pet.ExpToNext);
                i++;
            }
        }
    }

    /// <summary>
    /// VitalColumn must run before AimPlate: it appends this row's LiveBar, and AimPlate and
    /// BindAim attach to the last entry in liveBars.
    /// </summary>
    private Control MemberFrame(PartyMember member, int font, int bar, float scale)
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        // The avatar shrinks with the party but never goes below 22 pixels.
        row.AddChild(Avatar(Mark(member.ClassId, member.Name), font, Math.Max(22f, 28f * scale)));

        row.AddChild(VitalColumn(member.Id, member.Name,
            member.Level, member.Hp, member.MaxHp, member.Mp, member.MaxMp,
            member.Ailment, font, bar, 120f * scale, member.X, member.Y, member.MapId));
        var framed = AimPlate(row);
        BindPlayerMenu(framed, member.Id, member.Name);
        return framed;
    }

    private Control PetFrame(PartyCompanion pet, int font, int bar, bool mine)
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 4);
        // The avatar shows the pet's first letter in upper case, or a dot when the name is empty.
        string init = string.IsNullOrEmpty(pet.Name) ? "·" : pet.Name.Substring(0, 1).ToUpperInvariant();
        row.AddChild(Avatar(init, font, 16f));
        row.AddChild(VitalColumn(pet.Id, pet.Name,
            pet.Level, pet.Hp, pet.MaxHp, pet.Mp, pet.MaxMp,
            pet.Ailment, font, bar, 96f, pet.X, pet.Y, pet.MapId, pet.TameSecs, pet.Exp, pet.ExpToNext));
        var plate = AimPlate(row);
        // The LiveBar just appended by VitalColumn gets this plate as its Host, so FillBar can
        // update the tooltip later; member rows never get a Host, so only pet rows show the
        // experience tooltip.
        if (liveBars.Count > 0)
        {
            liveBars[liveBars.Count - 1].Host = plate;
            plate.TooltipText = liveBars[liveBars.Count - 1].Tip;
        }
        // The Summon/Dismiss menu is bound only for the local player's pets.
        if (mine) BindPetMenu(plate, pet.Id);
        var indent = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Pets are indented 18 pixels under their owner.
        indent.AddThemeConstantOverride("margin_left", 18);
        indent.AddChild(plate);
        return indent;
    }

    /// <summary>
    /// A new PopupMenu is created on each right-button press and parented to the Hud; item 1 calls
    /// PetRecall and item 2 calls PetDismiss with the captured pet id.
    /// </summary>
    private void BindPetMenu(Control row, ulong id)
    {
        row.GuiInput += (@event) =>
        {
            if (@event is not InputEventMouseButton button || !button.Pressed ||
                button.ButtonIndex != MouseButton.Right)
                return;
            var menu = new PopupMenu();
            AddChild(menu);
            menu.AddItem("Summon", 1);
            menu.AddItem("Dismiss", 2);
            menu.IdPressed += (pick) =>
            {
                if (pick == 1) PetRecall?.Invoke(id);
                else if (pick == 2) PetDismiss?.Invoke(id);
            };
            var rect = row.GetGlobalRect();
            // The menu opens 4 pixels to the right of the row, level with its top edge.
            PopMenu(menu, new Vector2I((int)rect.End.X + 4, (int)rect.Position.Y));
            // Accepting the event keeps the right-click from reaching controls behind the row.
            row.AcceptEvent();
        };
    }

    private static void PopMenu(PopupMenu menu, Vector2I at)
    {
        // Each menu frees itself once hidden, so the per-click menus do not pile up under the Hud.
        menu.PopupHide += () => menu.QueueFree();
        menu.Position = at;
        menu.Popup();
        // The position is applied again on the next idle step, after Popup has run; the validity
        // check skips this if the menu has already been freed.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(menu)) menu.Position = at;
        }).CallDeferred();
    }

    private void BindPlayerMenu(Control row, ulong id, string name)
    {
        row.GuiInput += (@event) =>
        {
            if (@event is not InputEventMouseButton button || !button.Pressed ||
                button.ButtonIndex != MouseButton.Right)
                return;
            // The menu opens beside the row, as the pet menu does.
            var rect = row.GetGlobalRect();
            ShowPlayerMenu(id, name, new Vector2(rect.End.X + 4, rect.Position.Y));
            row.AcceptEvent();
        };
    }

    /// <summary>
    /// Setting the corner radius to half the size makes the square panel round. The label fills the
    /// panel and is centred, with a font one point smaller than the row's, at least 8.
    /// </summary>
    private static Control Avatar(string mark, int font, float size)
    {
        var box = new Panel
        {
            CustomMinimumSize = new Vector2(size, size),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.20f, 0.18f, 0.14f, 0.96f),
            BorderColor = UiSkin.Gold,
        };
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.5f));
        box.AddThemeStyleboxOverride("panel", style);
        var label = new Label
        {
            Text = mark,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        label.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        label.AddThemeFontSizeOverride("font_size", Math.Max(8, font - 1));
        label.AddThemeColorOverride("font_color", UiSkin.Ink);
        box.AddChild(label);
        return box;
    }

    /// <summary>
    /// The plate is transparent until highlighted, and its Stop filter makes it the control that
    /// takes hover and clicks while its inner parts ignore the mouse. Its style is stored on the
    /// newest LiveBar so LightPartyRow can recolour it later.
    /// </summary>
    private Control AimPlate(Control row)
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0, 0, 0, 0),
            ContentMarginLeft = 3,
            ContentMarginRight = 3,
            ContentMarginTop = 1,
            ContentMarginBottom = 1,
        };
        style.SetCornerRadiusAll(6);
        var plate = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        };
        plate.AddThemeStyleboxOverride("panel", style);
        plate.AddChild(row);
        if (liveBars.Count > 0) liveBars[liveBars.Count - 1].Plate = style;
        BindAim(plate);
        return plate;
    }

    /// <summary>
    /// Builds a title, an HP bar, an MP bar only when maxMp is above 0, and an aura icon row. It
    /// then appends a LiveBar pointing at them and fills it. The default exp of -1 means no
    /// experience tooltip, as FillBar shows.
    /// </summary>
    private Control VitalColumn(ulong id, string name, int level, int hp, int maxHp, int mp, int maxMp,
        string ailment, int font, int bar, float width, int x = 0, int y = 0, string map = "",
        int tameSecs = 0, int exp = -1, int expNext = 0)
    {
        var col = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        col.AddThemeConstantOverride("separation", 1);
        var title = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        title.AddThemeFontSizeOverride("font_size", font);
        title.AddThemeColorOverride("font_color", UiSkin.Ink);
        col.AddChild(PartyChip(title));

        var hpBar = new VitalBar(UiSkin.Health, width, bar);
        col.AddChild(hpBar);
        VitalBar? mpBar = null;
        if (maxMp > 0)
        {
            // The MP bar is 2 pixels thinner than the HP bar, with a minimum of 5.
            mpBar = new VitalBar(UiSkin.Mana, width, Math.Max(5, bar - 2));
            col.AddChild(mpBar);
        }
        var icons = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        icons.AddThemeConstantOverride("separation", 2);
        col.AddChild(PartyChip(icons));

        var live = new LiveBar { Title = title, Hp = hpBar, Mp = mpBar, Icons = icons,
            Aim = new AimSpot() };
        liveBars.Add(live);
        FillBar(live, id, name, level, hp, maxHp, mp, maxMp, ailment, x, y, map, tameSecs, exp, expNext);
        return col;
    }

    /// <summary>
    /// With level 12, exp 340 and next 1000 this gives "Level 12" and "340 / 1000" on two lines;
    /// any next of 0 or less shows "Max level".
    /// </summary>
    private static string PetExpTip(int level, int exp, int next)
    {
        string progress = next > 0 ? $"{exp} / {next}" : "Max level";
        return $"Level {Math.Max(0, level)}\n{progress}";
    }

    /// <summary>
    /// 45 gives "45s", 600 gives "10m", and 3725 gives 1 hour and 2 minutes, "1h 2m".
    /// </summary>
    private static string TameClock(int secs)
    {
        if (secs < 60) return $"{secs}s";
        int hours = secs / 3600;
        int minutes = secs % 3600 / 60;
        return hours > 0 ? $"{hours}h {minutes}m" : $"{minutes}m";
    }

    /// <summary>
    /// Used both on first build and on every refresh, so each step writes the full state instead of
    /// adding to it.
    /// </summary>
    private void FillBar(LiveBar live, ulong id, string name, int level, int hp, int maxHp, int mp, int maxMp,
        string ailment, int x, int y, string map, int tameSecs = 0, int exp = -1, int expNext = 0)
    {
        live.Id = id;
        // The AimSpot object is the one captured by BindAim's handlers, so updating it here
        // changes what a later hover reports.
        live.Aim.Id = id;
        live.Aim.X = x;
        live.Aim.Y = y;
        live.Aim.Map = map ?? "";
        // While this row is the aim target, the aim position follows the latest coordinates.
        if (PartyAimOn && PartyAimId == id)
        {
            PartyAimX = x;
            PartyAimY = y;
            PartyAimMap = live.Aim.Map;
        }
        // A positive tame time marks a tamed pet: the title adds the level and remaining time,
        // coloured by level.
        if (tameSecs > 0)
        {
            live.Title.Text = $"{name}  Lv {Math.Max(0, level)}  {TameClock(tameSecs)}";
            live.Title.AddThemeColorOverride("font_color", GradeLook.PetColor(level));
        }
        else
        {
            live.Title.Text = level > 0 ? $"{name}  Lv {level}" : name;
            live.Title.AddThemeColorOverride("font_color", UiSkin.Ink);
        }
        // A tooltip is produced only when both level and exp are at least 0, so member rows, which
        // pass the default exp of -1, get an empty tip.
        live.Tip = level >= 0 && exp >= 0 ? PetExpTip(level, exp, expNext) : "";
        if (live.Host != null) live.Host.TooltipText = live.Tip;
        live.Hp.Show(hp, maxHp, UiSkin.Health);
        if (live.Mp != null) live.Mp.Show(mp, maxMp, UiSkin.Mana);
        string auras = ailment ?? "";
        // The aura icons are rebuilt only when the ailment string differs from the last one drawn.
        if (auras == live.AuraSig) return;
        live.AuraSig = auras;
        foreach (Node child in live.Icons.GetChildren()) child.QueueFree();
        int size = 16;
        // Each parsed aura becomes a 16-pixel icon whose tooltip is its title.
        foreach (AuraView aura in AuraLook.Parse(auras))
        {
            live.Icons.AddChild(new TextureRect
            {
                Texture = AuraLook.Icon(aura.Name),
                CustomMinimumSize = new Vector2(size, size),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                TooltipText = AuraLook.Title(aura.Name),
            });
        }
    }

    private static Control PartyChip(Control child)
    {
        // With the Bare option off, the control is returned unwrapped; with it on, it sits in a
        // dark, rounded chip.
        if (!PartyViewOptions.Bare) return child;
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.04f, 0.035f, 0.03f, 0.78f),
            ContentMarginLeft = 4,
            ContentMarginRight = 4,
            ContentMarginTop = 1,
            ContentMarginBottom = 1,
        };
        style.SetCornerRadiusAll(4);
        var chip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        chip.AddThemeStyleboxOverride("panel", style);
        chip.AddChild(child);
        return chip;
    }

    private void BindAim(Control row)
    {
        // Binds to the newest LiveBar's AimSpot, so it must run right after that row's VitalColumn
        // call.
        var spot = liveBars[liveBars.Count - 1].Aim;
        row.MouseEntered += () =>
        {
            aimHover = row;
            PartyAimId = spot.Id;
            PartyAimX = spot.X;
            PartyAimY = spot.Y;
            PartyAimMap = spot.Map ?? "";
            // An id of 0 sets the fields but leaves aim off, and LightPartyRow(0) then lights no
            // row.
            PartyAimOn = spot.Id != 0;
            LightPartyRow(spot.Id);
        };
        row.MouseExited += () =>
        {
            // Exit events that arrive while the pointer is still inside the plate's rectangle are
            // ignored.
            if (row.GetGlobalRect().HasPoint(row.GetGlobalMousePosition())) return;
            if (aimHover == row) aimHover = null;
            // The aim is cleared only if it still belongs to this row, so an exit arriving after
            // another row took the aim leaves that row's aim in place.
            if (PartyAimId == spot.Id) ClearPartyAim();
        };
    }
    /// <summary>
    /// This is false when no "guild" window is registered, as well as when it is hidden.
    /// </summary>
    public bool GuildOpen => windows.TryGetValue("guild", out var open) && open.Visible;
    /// <summary>
    /// A shown guild with Id 0 counts as not in a guild.
    /// </summary>
    public bool InGuild => shownGuild != null && shownGuild.Id != 0;
    public int GuildTab => guildTab;

    private void BuildGuild()
    {
        var window = Window("guild", "Guild", new Vector2(520, 300), true);

        window.DressContent(12, 10, 8);
        window.ClipContents = true;
        window.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        window.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        window.Visible = false;

        guildHead = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        guildHead.AddThemeFontSizeOverride("font_size", 12);
        guildHead.AddThemeColorOverride("font_color", UiSkin.Gold);
        window.Body.AddChild(guildHead);

        var xpRow = new HBoxContainer();
        xpRow.AddThemeConstantOverride("separation", 8);
        guildLevelLabel = new Label { Text = "Lv 1", VerticalAlignment = VerticalAlignment.Center };
        guildLevelLabel.AddThemeFontSizeOverride("font_size", 13);
        guildLevelLabel.AddThemeColorOverride("font_color", UiSkin.Gold);
        guildXpBar = new ExpMeter
        {
            CustomMinimumSize = new Vector2(160, 14),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = "Guild experience",
        };
        guildXpText = new Label { VerticalAlignment = VerticalAlignment.Center };
        guildXpText.AddThemeFontSizeOverride("font_size", 12);
        guildXpText.AddThemeColorOverride("font_color", UiSkin.Dim);
        xpRow.AddChild(guildLevelLabel);
        xpRow.AddChild(guildXpBar);
        xpRow.AddChild(guildXpText);
        window.Body.AddChild(xpRow);

        guildNote = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        guildNote.AddThemeFontSizeOverride("font_size", 12);
        guildNote.AddThemeColorOverride("font_color", UiSkin.Dim);
        window.Body.AddChild(guildNote);

        var taxRow = new HBoxContainer();
        taxRow.AddThemeConstantOverride("separation", 6);
        guildTaxLabel = new Label { Text = "Tax 0%", VerticalAlignment = VerticalAlignment.Center };
        guildTaxLabel.AddThemeFontSizeOverride("font_size", 12);
        guildTaxLabel.AddThemeColorOverride("font_color", UiSkin.Ink);
        guildTaxInput = new LineEdit
        {
            PlaceholderText = "Tax %",
            CustomMinimumSize = new Vector2(70, 0),
        };
        guildTaxInput.AddThemeFontSizeOverride("font_size", 12);
        guildTaxSet = new Button { Text = "Set tax" };
        guildTaxSet.AddThemeFontSizeOverride("font_size", 12);
        guildTaxSet.Pressed += () =>
        {
            // Text that does not parse as an integer is ignored; any integer is sent as a set_tax
            // act.
            if (!int.TryParse(guildTaxInput!.Text, out int pct)) return;
            GuildCommand?.Invoke(new GuildAct { Op = "set_tax", Tax = pct });
        };
        // Pressing Enter in the tax field emits the button's Pressed signal, so both paths run the
        // same handler.
        guildTaxInput.TextSubmitted += (_) => guildTaxSet.EmitSignal(BaseButton.SignalName.Pressed);
        taxRow.AddChild(guildTaxLabel);
        taxRow.AddChild(guildTaxInput);
        taxRow.AddChild(guildTaxSet);
        window.Body.AddChild(taxRow);

        var tabs = PageTabs(window, true);
        tabs.ClipContents = false;
        tabs.CustomMinimumSize = new Vector2(0, 160);
        BuildRoster(GuildPage(tabs, "Roster"));
        BuildGuildChat(GuildPage(tabs, "Chat"));
        BuildGuildStorage(GuildPage(tabs, "Storage"));
        BuildBoard(GuildPage(tabs, "Board"));
        BuildBlessings(GuildPage(tabs, "Blessings"));
        BuildDiplomacy(GuildPage(tabs, "Diplomacy"));
        // Pages are added as Roster, Chat, Storage, Board, Blessings and Diplomacy, so index 3
        // selects Board.
        tabs.CurrentTab = 3;
        window.EnsureChosenSize(new Vector2(520, 300), 640);
        window.AllowResize(Vector2.Zero);
        // Each time the window becomes visible it re-applies the size rule and is pulled back
        // inside the screen.
        window.VisibilityChanged += () =>
        {
            if (!window.Visible) return;
            window.EnsureChosenSize(new Vector2(520, 300), 640);
            window.ClampInside();
        };
        HoldOnScreen(window);

        guildNameWindow = Window("guildname", "Guild name", new Vector2(300, 130), modal: true);
        guildNameWindow.Visible = false;
        guildNameEdit = new LineEdit { PlaceholderText = "2 to 14 letters" };
        guildNameEdit.AddThemeFontSizeOverride("font_size", 12);
        guildNameWindow.Body.AddChild(guildNameEdit);
        var found = new Button { Text = "Found guild", Icon = UiIcons.Mark("house") };
        UiSkin.FitIcon(found, 18);
        found.AddThemeFontSizeOverride("font_size", 12);
        found.Pressed += () =>
        {
            // The name is trimmed; an empty result is the only case stopped here, and any other
            // name goes to GuildCreateNamed.
            string gname = (guildNameEdit.Text ?? "").Trim();
            if (gname.Length == 0) return;
            GuildCreateNamed?.Invoke(gname);
        };
        guildNameWindow.Body.AddChild(found);

        guildGate = Window("guildgate", "Guild", new Vector2(280, 150), modal: true);
        guildGate.Visible = false;
        var gateNote = new Label
        {
            Text = "You are not in a guild.",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        gateNote.AddThemeFontSizeOverride("font_size", 13);
        gateNote.AddThemeColorOverride("font_color", UiSkin.Ink);
        guildGate.Body.AddChild(gateNote);
        guildGateInvite = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Visible = false,
        };
        guildGateInvite.AddThemeFontSizeOverride("font_size", 12);
        guildGateInvite.AddThemeColorOverride("font_color", UiSkin.Gold);
        guildGate.Body.AddChild(guildGateInvite);
        var duo = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        duo.AddThemeConstantOverride("separation", 6);
        var accept = new Button { Text = "Accept" };
        var decline = new Button { Text = "Decline" };
        accept.AddThemeFontSizeOverride("font_size", 12);
        decline.AddThemeFontSizeOverride("font_size", 12);
        accept.Pressed += () =>
        {
            GuildCommand?.Invoke(new GuildAct { Op = "accept" });
        };
        decline.Pressed += () =>
        {
            GuildCommand?.Invoke(new GuildAct { Op = "decline" });
        };
        duo.AddChild(accept);
        duo.AddChild(decline);
        // The Accept/Decline row is kept in guildGatePending, separate from the Close button.
        guildGatePending = duo;
        guildGate.Body.AddChild(duo);
        var closeGate = new Button { Text = "Close" };
        closeGate.AddThemeFontSizeOverride("font_size", 12);
        // Close only hides the gate and sends no command.
        closeGate.Pressed += () => guildGate.Visible = false;
        guildGate.Body.AddChild(closeGate);
        HoldOnScreen(guildGate);
    }

    public void ShowNoGuild()
    {
        // The main guild window is hidden first so only the gate shows.
        if (windows.TryGetValue("guild", out var open)) open.Visible = false;
        PaintGuildGate();
        // The gate is painted before this null check, and the method returns without showing
        // anything if BuildGuild has not created the gate.
        if (guildGate == null) return;
        guildGate.Visible = true;
        RaiseWindow(guildGate);
        guildGate.CenterOnScreen();
    }
    /// <summary>
    /// Keeps the aim while the hovered row still exists, is visible and is under the pointer, and
    /// clears it otherwise; this catches cases where no exit event clears the aim.
    /// </summary>
    public void DecayPartyAim()
    {
        if (!PartyAimOn) return;
        if (aimHover != null && GodotObject.IsInstanceValid(aimHover) && aimHover.IsVisibleInTree() &&
            aimHover.GetGlobalRect().HasPoint(aimHover.GetGlobalMousePosition()))
            return;
        ClearPartyAim();
    }

    /// <summary>
    /// Lights every LiveBar whose Id matches with a green fill and 1-pixel border and makes all the
    /// others transparent. An id of 0 lights none, which is how ClearPartyAim turns the highlight
    /// off.
    /// </summary>
    private void LightPartyRow(ulong id)
    {
        foreach (var live in liveBars)
        {
            // Rows with no stored plate style are skipped.
            if (live.Plate == null) continue;
            bool lit = live.Id == id && id != 0;
            live.Plate.BgColor = lit ? new Color(0.40f, 0.72f, 0.38f, 0.40f) : new Color(0, 0, 0, 0);
            live.Plate.BorderColor = lit ? new Color(0.50f, 0.86f, 0.46f, 0.9f) : new Color(0, 0, 0, 0);
            live.Plate.SetBorderWidthAll(lit ? 1 : 0);
            live.Plate.SetCornerRadiusAll(6);
        }
    }

    /// <summary>
    /// Resets the aim id to 0, which also removes every highlight.
    /// </summary>
    private void ClearPartyAim()
    {
        PartyAimOn = false;
        PartyAimId = 0;
        LightPartyRow(0);
    }
}
