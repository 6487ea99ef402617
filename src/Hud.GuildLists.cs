/*
 * Builds the guild panels of the HUD (roster, titles, blessings, diplomacy, notice board, chat and
 * storage) from a GuildState snapshot. Each Paint method frees its container's children and
 * rebuilds rows from the state. Buttons never change anything locally: they raise GuildCommand
 * with a GuildAct whose Op names the action, and the panel only changes when a newer state is
 * painted. Permission bits on the state decide which buttons appear. The rank abilities popup sets
 * rankMenuOpen, which stops PaintRoster from rebuilding while it is open, and repaints from
 * shownGuild when it closes. The rest declares the HUD's events and login fields, and refills the
 * class picks from the classes the world has opened.
 */
using System;
using System.Collections.Generic;
using Godot;
using MirNext.Protocol;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    /// <summary>Everyone in the guild with the buttons their rank allows.</summary>
    private void PaintRoster(GuildState state)
    {
        // The early return while the abilities popup is open matters because that popup is
        // parented to a cog button inside guildRoster, and clearing the roster would free the
        // popup with it.
        if (guildRoster is null || rankMenuOpen) return;
        // QueueFree defers deletion, so the old rows stay in the tree until the end of the frame
        // while the new rows are added after them.
        foreach (Node child in guildRoster.GetChildren(false)) child.QueueFree();
        // Each ability is one bit in state.Permissions, and any nonzero AND with the mask grants
        // the button.
        bool canRemove = (state.Permissions & PermKick) != 0;
        bool canAssign = (state.Permissions & PermAssign) != 0;
        bool iAmLeader = false;
        // MyRank is a name, so leadership is found by matching a leader rank's name rather than
        // its id.
        foreach (GuildRank rank in state.Ranks) iAmLeader |= rank.Leader && rank.Name == state.MyRank;
        foreach (GuildMember member in state.Members)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            // The id is copied into a local so each row's handlers capture their own member's id
            // instead of the loop variable.
            long id = member.CharacterId;
            var pick = new CheckBox { Text = "" };
            // Ticked members are kept in guildSelected as ulong keys, so the selection outlives
            // repaints.
            pick.Toggled += on => { var key = (ulong)id; if (on) guildSelected.Add(key); else guildSelected.Remove(key); };
            // SetPressedNoSignal restores the tick without raising Toggled, so a repaint doesn't
            // add or remove keys again.
            pick.SetPressedNoSignal(guildSelected.Contains((ulong)id));
            row.AddChild(pick);
            // An 8×8 square shows presence: green when online, a dull brown when offline.
            row.AddChild(new ColorRect { Color = member.Online ? new Color(0.35f, 0.75f, 0.4f, 1f) : new Color(0.35f, 0.32f, 0.28f, 1f), CustomMinimumSize = new Vector2(8, 8) });
            var label = new Label { Text = member.Name + "  Lv " + member.Level + "  " + member.Rank + (member.Online ? "" : "  offline"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            label.AddThemeFontSizeOverride("font_size", 12);
            label.AddThemeColorOverride("font_color", member.Online ? UiSkin.Ink : UiSkin.Dim);
            row.AddChild(label);
            bool theyLead = false;
            // A member leads when their RankId belongs to any rank flagged Leader.
            foreach (GuildRank r in state.Ranks) theyLead |= r.Leader && r.Id == member.RankId;
            // Only a leader sees Lead, and only on members who don't already lead; pressing it
            // sends a transfer for that member.
            if (iAmLeader && !theyLead)
            {
                var lead = new Button { Text = "Lead" };
                lead.AddThemeFontSizeOverride("font_size", 11);
                lead.Pressed += () => GuildCommand?.Invoke(new GuildAct { Op = "transfer", CharacterId = id });
                row.AddChild(lead);
            }
            if (canRemove)
            {
                var remove = new Button { Text = "Remove" };
                remove.AddThemeFontSizeOverride("font_size", 11);
                remove.Pressed += () => GuildCommand?.Invoke(new GuildAct { Op = "kick", CharacterId = id });
                row.AddChild(remove);
            }
            // Leaders get no rank dropdown, so their rank can only change through a transfer.
            if (canAssign && !theyLead)
            {
                var assign = new OptionButton();
                assign.AddThemeFontSizeOverride("font_size", 11);
                // option counts the items actually added and select records where the member's
                // current rank landed. For example, with ranks [Leader, Officer, Member] and a
                // member in Member, Leader is skipped, Officer becomes item 0 and Member item 1,
                // so select is 1.
                int select = 0, option = 0;
                for (int i = 0; i < state.Ranks.Count; i++)
                {
                    // The leader belongs to whoever leads, not to a member.
                    if (state.Ranks[i].Leader) continue;
                    // The item id is the rank id cast to int, but the handler below maps the pick
                    // back by position and never reads this id.
                    assign.AddItem(state.Ranks[i].Name, (int)state.Ranks[i].Id);
                    if (state.Ranks[i].Id == member.RankId) select = option;
                    option++;
                }
                // Signals are blocked while the current rank is preselected, so setting it can't
                // count as a pick and send an assign.
                assign.SetBlockSignals(true);
                // With no non-leader ranks the dropdown is empty and nothing is selected.
                if (option > 0) assign.Selected = select;
                assign.SetBlockSignals(false);
                assign.ItemSelected += index =>
                {
                    // The chosen index is mapped back by walking the captured state's ranks,
                    // skipping leaders in the same order used to fill the list. Index 1 in the
                    // example above reaches Member and sends assign with Member's id.
                    int wanted = (int)index, seen = 0;
                    foreach (GuildRank rank in state.Ranks)
                    {
                        if (rank.Leader) continue;
                        if (seen == wanted)
                        {
                            GuildCommand?.Invoke(new GuildAct { Op = "assign", CharacterId = id, RankId = rank.Id });
                            break;
                        }
                        seen++;
                    }
                };
                row.AddChild(assign);
            }
            guildRoster.AddChild(row);
        }
        // Holders of the ranks permission also get the titles editor appended below the members in
        // the same container.
        if ((state.Permissions & PermRanks) != 0) PaintTitles(state);
    }

    /// <summary>The blessings the guild can buy, and whether one is active.</summary>
    private void PaintBlessings(GuildState state)
    {
        if (guildBlessings is null) return;
        foreach (Node child in guildBlessings.GetChildren(false)) child.QueueFree();
        // Only a buff named "experience" counts, and only while its Unix-seconds expiry is later
        // than the current UTC time.
        bool active = state.BuffName == "experience" && state.BuffUntilUnix > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The expiry is shown as local hours and minutes.
        string status = active ? "Active until " + DateTimeOffset.FromUnixTimeSeconds(state.BuffUntilUnix).ToLocalTime().ToString("HH:mm") : "Not active";
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        // The bonus and price are fixed text in the label, not read from the state.
        var label = new Label { Text = "Experience +5%    200,000 gold    " + status, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", UiSkin.Ink);
        row.AddChild(label);
        if ((state.Permissions & PermBuff) != 0)
        {
            // Buying and refreshing send the same buy_buff op; only the caption differs.
            var buy = new Button { Text = active ? "Refresh" : "Buy" };
            buy.AddThemeFontSizeOverride("font_size", 12);
            buy.Pressed += () => GuildCommand?.Invoke(new GuildAct { Op = "buy_buff" });
            row.AddChild(buy);
        }
        guildBlessings.AddChild(row);
    }

    /// <summary>Who the guild is at peace with, who it is at war with, and who has asked to be.</summary>
    private void PaintDiplomacy(GuildState state)
    {
        if (guildAllies is null || guildWars is null) return;
        foreach (Node child in guildAllies.GetChildren(false)) child.QueueFree();
        foreach (Node child in guildWars.GetChildren(false)) child.QueueFree();
        bool diplomacy = (state.Permissions & PermDiplomacy) != 0;
        // The form holding the diplomacy name field is shown only to holders of the diplomacy
        // permission; if the field is null, nothing is toggled.
        if (guildDiplomacyName?.GetParent() is CanvasItem form) form.Visible = diplomacy;
        int allies = 0, wars = 0;
        foreach (GuildRelation relation in state.Relations)
        {
            // War rows go to the wars list; ally, inbound and request rows go to the allies list,
            // and any other kind is left out of both.
            if (relation.Kind == "war") { wars++; guildWars.AddChild(DiplomacyRow(relation, diplomacy)); continue; }
            if (relation.Kind is not ("ally" or "inbound" or "request")) continue;
            allies++;
            guildAllies.AddChild(DiplomacyRow(relation, diplomacy));
        }
        // Each empty list gets a dim placeholder line instead of staying blank.
        if (allies == 0) guildAllies.AddChild(DimLine("No allies"));
        if (wars == 0) guildWars.AddChild(DimLine("No wars"));
    }

    private Control DiplomacyRow(GuildRelation relation, bool diplomacy)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        // A relation with no name is shown by its guild id, as "Guild " followed by the number.
        string name = string.IsNullOrEmpty(relation.Name) ? "Guild " + relation.GuildId : relation.Name;
        string note = relation.Kind switch { "inbound" => "  ·  wants an alliance", "request" => "  ·  alliance offered", _ => "" };
        var label = new Label { Text = name + note, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", UiSkin.Ink);
        row.AddChild(label);
        // Without the diplomacy permission, the row is the label alone.
        if (!diplomacy) return row;
        long other = relation.GuildId;
        // An inbound offer gets Accept and Decline and returns early, so it never gets the end
        // button below.
        if (relation.Kind == "inbound")
        {
            var accept = new Button { Text = "Accept" };
            var refuse = new Button { Text = "Decline" };
            accept.AddThemeFontSizeOverride("font_size", 11);
            refuse.AddThemeFontSizeOverride("font_size", 11);
            accept.Pressed += () => GuildCommand?.Invoke(new GuildAct { Op = "ally_accept", GuildId = other });
            refuse.Pressed += () => GuildCommand?.Invoke(new GuildAct { Op = "ally_decline", GuildId = other });
            row.AddChild(accept);
            row.AddChild(refuse);
            return row;
        }
        // Every other kind gets one button: war sends end_war, while both ally and request send
        // break_ally. For example, a request shows "Cancel" but still sends break_ally for that
        // guild.
        string kind = relation.Kind == "war" ? "end_war" : "break_ally";
        string endCaption = relation.Kind == "war" ? "End war" : relation.Kind == "request" ? "Cancel" : "Break";
        var end = new Button { Text = endCaption };
        end.AddThemeFontSizeOverride("font_size", 11);
        end.Pressed += () => GuildCommand?.Invoke(new GuildAct { Op = kind, GuildId = other });
        row.AddChild(end);
        return row;
    }

    /// <summary>
    /// Builds the dim placeholder line used for empty lists.
    /// </summary>
    private static Label DimLine(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", UiSkin.Dim);
        return label;
    }

    /// <summary>The ranks and the entry rank, renamable by anyone with the Titles ability.</summary>
    private void PaintTitles(GuildState state)
    {
        var header = new Label { Text = "Titles" };
        header.AddThemeFontSizeOverride("font_size", 12);
        header.AddThemeColorOverride("font_color", UiSkin.Gold);
        // The null-forgiving operator relies on PaintRoster having already checked guildRoster,
        // since that is the caller.
        guildRoster!.AddChild(header);
        foreach (GuildRank rank in state.Ranks) guildRoster.AddChild(TitleRow(rank));
        var add = new HBoxContainer();
        add.AddThemeConstantOverride("separation", 4);
        var fresh = new LineEdit { PlaceholderText = "New title", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        fresh.AddThemeFontSizeOverride("font_size", 12);
        var create = new Button { Text = "Add" };
        create.AddThemeFontSizeOverride("font_size", 12);
        // The optional string parameter lets one function serve both TextSubmitted and the button.
        // Blank or whitespace-only text is ignored, and the field is cleared once the trimmed name
        // has been sent.
        void SubmitNewTitle(string _ = "") { if (fresh.Text.Trim().Length == 0) return; GuildCommand?.Invoke(new GuildAct { Op = "new_rank", RankName = fresh.Text.Trim() }); fresh.Text = ""; }
        fresh.TextSubmitted += SubmitNewTitle;
        create.Pressed += () => SubmitNewTitle();
        add.AddChild(fresh);
        add.AddChild(create);
        guildRoster.AddChild(add);
    }

    /// <summary>One title: edit the name, save it, or hand out the abilities.</summary>
    private Control TitleRow(GuildRank rank)
    {
        // These values are captured once so the handlers compare against, and send, the rank as it
        // was painted; saved is the name before any edits.
        string saved = rank.Name ?? "";
        bool lead = rank.Leader;
        int perms = rank.Permissions;
        long rankId = rank.Id;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        var name = new LineEdit { Text = saved, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        name.AddThemeFontSizeOverride("font_size", 12);
        // Save stays hidden until the trimmed text differs from the saved name.
        Button save = new() { Text = "Save", Visible = false };
        save.AddThemeFontSizeOverride("font_size", 12);
        void commit(string _ = "")
        {
            string wanted = name.Text.Trim();
            // A rename goes out only when the text is nonempty and changed. The field isn't reset,
            // so it keeps showing the typed name until the next repaint.
            if (wanted.Length > 0 && wanted != saved) GuildCommand?.Invoke(new GuildAct { Op = "rename_rank", RankId = rankId, RankName = wanted });
        }
        name.TextChanged += _ => save.Visible = name.Text.Trim() != saved;
        name.TextSubmitted += commit;
        save.Pressed += () => commit();
        var cog = new Button { Icon = UiIcons.Mark("options"), TooltipText = lead ? "The leader has every ability" : "Abilities", FocusMode = Control.FocusModeEnum.None };
        UiSkin.FitIcon(cog, 18);
        // The cog hands the abilities popup this rank's id, painted name, permission mask and
        // leader flag.
        cog.Pressed += () => OpenAbilities(cog, rankId, saved, perms, lead);
        row.AddChild(name);
        row.AddChild(save);
        row.AddChild(cog);
        // A leader rank gets no Delete button.
        if (!lead)
        {
            var delete = new Button { Text = "Delete" };
            delete.AddThemeFontSizeOverride("font_size", 11);
            delete.Pressed += () => GuildCommand?.Invoke(new GuildAct { Op = "delete_rank", RankId = rankId });
            row.AddChild(delete);
        }
        return row;
    }

    /// <summary>The abilities a title has, one box per ability, saved as each is ticked.</summary>
    private void OpenAbilities(Control anchor, long rankId, string title, int perms, bool lead)
    {
        // The popup is a child of the cog, which is why PaintRoster must not clear the roster
        // while it is open.
        var popup = new PopupPanel();
        anchor.AddChild(popup);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 8);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_top", 6);
        margin.AddThemeConstantOverride("margin_bottom", 6);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 2);
        margin.AddChild(column);
        popup.AddChild(margin);
        // An ability's position in this array is its bit: Invite is 1, Kick 2, Items 4, Gold 8,
        // and so on up to Assign at 512.
        string[] names = { "Invite", "Kick", "Items", "Gold", "Board", "Tax", "Diplomacy", "Bless", "Titles", "Assign" };
        var boxes = new List<CheckBox>();
        for (int i = 0; i < names.Length; i++)
        {
            int bit = 1 << i;
            var box = new CheckBox { Text = names[i], Disabled = lead, FocusMode = Control.FocusModeEnum.None };
            // A leader rank shows every box ticked and disabled, whatever its mask holds.
            box.SetPressedNoSignal((perms & bit) != 0 || lead);
            box.AddThemeFontSizeOverride("font_size", 12);
            box.Toggled += _ =>
            {
                if (lead) return;
                int value = 0;
                // The whole mask is rebuilt from every box on each toggle rather than by flipping
                // one bit. With Invite (bit 0) and Gold (bit 3) ticked, value is 1 | 8 = 9.
                for (int b = 0; b < boxes.Count; b++) if (boxes[b].ButtonPressed) value |= 1 << b;
                // edit_rank carries the rank's painted title unchanged along with the new mask.
                GuildCommand?.Invoke(new GuildAct { Op = "edit_rank", RankId = rankId, RankName = title, Permissions = value });
            };
            boxes.Add(box);
            column.AddChild(box);
        }
        // Closing clears the flag, frees the popup and repaints the roster from shownGuild, so any
        // state that arrived while the popup was open now appears.
        popup.PopupHide += () => { rankMenuOpen = false; popup.QueueFree(); if (shownGuild is not null) PaintRoster(shownGuild); };
        // The flag is set before Popup so that a repaint triggered by an edit sent from the popup
        // is skipped.
        rankMenuOpen = true;
        // The popup opens just below the anchor in global coordinates, truncated to whole pixels.
        var at = anchor.GetGlobalPosition() + new Vector2(0, anchor.Size.Y);
        popup.Position = new Vector2I((int)at.X, (int)at.Y);
        popup.Popup();
    }

    /// <summary>The guild's talk, everyone who can hear it at once.</summary>
    private void PaintGuildChatLog(GuildState state)
    {
        if (guildChat is null) return;
        // The whole log is cleared and rebuilt on each paint. Every line is the speaker and text
        // in one fixed colour, both escaped, with missing values shown as empty.
        guildChat.Clear();
        foreach (GuildChatLine line in state.Chat)
            guildChat.AppendText("[color=#e39a4a]" + EscapeBbcode(line.Who ?? "") + ": " + EscapeBbcode(line.Text ?? "") + "[/color]\n");
    }

    /// <summary>Shows every bracket as written, so typed text never opens a tag.</summary>
    private static string EscapeBbcode(string text) => text.Replace("[", "[lb]");

    /// <summary>A line of guild talk shown as it arrives, without waiting for a refresh.</summary>
    public void AppendGuildChat(string text)
    {
        // Blank or whitespace-only lines are dropped. The rest is trimmed, escaped and given the
        // same colour as the painted log.
        if (guildChat is null || string.IsNullOrWhiteSpace(text)) return;
        guildChat.AppendText("[color=#e39a4a]" + EscapeBbcode(text.Trim()) + "[/color]\n");
    }

    private void PaintGuildStorage()
    {
        // Storage reads shownGuild and guildTab instead of taking a state parameter.
        if (guildGrid is null || shownGuild is null) return;
        foreach (Node child in guildGrid.GetChildren(false)) child.QueueFree();
        int slots = 48;
        // A tab with no slot count falls back to 48 cells.
        if (guildTab >= 0 && guildTab < shownGuild.Slots.Count) slots = shownGuild.Slots[guildTab];
        // Items are keyed by slot for the open tab only; if two items claim the same slot, the
        // later one wins.
        var items = new Dictionary<int, StorageItem>();
        foreach (StorageItem item in shownGuild.Items)
            if (item.Tab == guildTab) items[item.Slot] = item;
        for (int s = 0; s < slots; s++)
        {
            int cell = s;
            // A cell with no item gets a null stored value, and its button keeps no icon or
            // tooltip.
            items.TryGetValue(cell, out StorageItem? stored);
            var slot = new Button();
            UiSkin.PaintSlot(slot, 36);
            if (stored?.Item is not null) { slot.Icon = ItemTexture(stored.Item); slot.TooltipText = stored.Item.Name; }
            // An empty cell reports item id 0.
            ulong id = stored?.Item?.Id ?? 0;
            slot.GuiInput += @event =>
            {
                // Only presses are handled, so releases and motion never report a click.
                if (@event is not InputEventMouseButton mouse || !mouse.Pressed) return;
                if (mouse.ButtonIndex != MouseButton.Left && mouse.ButtonIndex != MouseButton.Right) return;
                // A left or right press reports the tab, cell and item; the last value is true for a
                // right click.
                GuildStorageClicked?.Invoke(guildTab, cell, id, mouse.ButtonIndex == MouseButton.Right);
            };
            guildGrid.AddChild(slot);
        }
        // The news is newest first and short: what was carried out recently, and by whom.
        if (guildLog is null) return;
        foreach (Node child in guildLog.GetChildren(false)) child.QueueFree();
        // At most the last eight entries are shown, walked backwards from the end. With 20 logs,
        // from is 12 and indices 19 down to 12 are shown.
        int from = Math.Max(0, shownGuild.Logs.Count - 8);
        for (int i = shownGuild.Logs.Count - 1; i >= from; i--)
        {
            GuildLog entry = shownGuild.Logs[i];
            var line = new Label { Text = entry.Who + " " + entry.Action + " " + entry.Detail };
            line.AddThemeFontSizeOverride("font_size", 11);
            line.AddThemeColorOverride("font_color", UiSkin.Dim);
            guildLog.AddChild(line);
        }
    }

    private void PaintBoard(GuildState state)
    {
        if (guildBoard is null) return;
        foreach (Node child in guildBoard.GetChildren(false)) child.QueueFree();
        // Notices are shown in state order, each with its title and author above the wrapped body.
        foreach (GuildNotice notice in state.Notices)
        {
            var row = new VBoxContainer();
            var title = new Label { Text = notice.Title + "  ·  " + notice.Author };
            title.AddThemeFontSizeOverride("font_size", 12);
            title.AddThemeColorOverride("font_color", UiSkin.Ink);
            var body = new Label { Text = notice.Body, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            body.AddThemeFontSizeOverride("font_size", 12);
            body.AddThemeColorOverride("font_color", UiSkin.Dim);
            row.AddChild(title); row.AddChild(body);
            // Holders of the board permission get a Remove button on every notice.
            if ((state.Permissions & PermBoard) != 0)
            {
                // The id is captured per notice so each Remove deletes its own notice.
                long id = notice.Id;
                var remove = new Button { Text = "Remove" };
                remove.AddThemeFontSizeOverride("font_size", 11);
                remove.Pressed += () => GuildCommand?.Invoke(new GuildAct { Op = "delete_notice", NoticeId = id });
                row.AddChild(remove);
            }
            guildBoard.AddChild(row);
        }
    }

    /// <summary>Passes the guild's allies and wars on to the social view.</summary>
    private static void RememberDiplomacy(GuildState? state)
    {
        var allies = new List<long>();
        var wars = new List<long>();
        // A null state passes empty lists and guild id 0. Only settled alliances count as allies
        // here; inbound offers and requests are left out.
        if (state is not null)
            foreach (GuildRelation relation in state.Relations)
            {
                if (relation.Kind == "ally") allies.Add(relation.GuildId);
                else if (relation.Kind == "war") wars.Add(relation.GuildId);
            }
        SocialView.SetDiplomacy(state?.Id ?? 0, allies, wars);
    }

    /// <summary>
    /// Arguments are tab, cell, item id (0 when empty) and whether the click was a right click.
    /// </summary>
    public event Action<int, int, ulong, bool>? GuildStorageClicked;

    public event Action? ConnectPressed;
    public event Action? RegisterPressed;
    public event Action? CreateCharacterPressed;
    public event Action? SignOutPressed;

    public event Action? ExitPressed;
    public event Action<ulong>? EnterCharacterPressed;
    public event Action<int>? SlotPressed;
    public event Action? OpenSocketPressed;
    public event Action<ulong>? GemPressed;
    public event Action<ulong, int, bool>? BagClicked; // id, shop cost (0 if none), shift held
    public event Action<string, bool>? GearClicked;    // slot, shift held
    public event Action<ulong>? ItemUsePressed;
    public event Action<int>? BeltPressed;             // carried slot to fill the next empty belt slot
    public event Action<int>? BeltUsePressed;          // belt slot to drink or read
    public event Action<int>? BeltClearPressed;
    public event Action<int>? SkillPicked;
    public event Action<int>? SpellCast;
    public event Action? ResurrectPressed;
    public event Action<string, string>? CreateItemPressed;
    public event Action<string, int, bool, int, int>? SpawnPressed;
    public event Action<string, int, string>? StaffPressed; // player, mode, argument
    public event Action<string>? WarpMapPressed;
    public event Action? BossRefresh;                        // refresh the boss list
    public event Action<bool, bool>? ModePressed;            // PK zone, peace
    public event Action<string>? SaySubmitted;               // game chat line
    public event Action<string>? AttackModePicked;           // all, peace, guild, ally, etc.
    public event Action? PetRecallAll;
    public event Action<ulong>? PetRecall;
    public event Action<ulong>? PetDismiss;
    public event Action<string>? PetModePicked;              // follow, attack, stay, release
    public event Action<string>? GroupInvitePressed;         // character name
    public event Action? GroupAcceptPressed;
    public event Action? GroupDeclinePressed;
    public event Action? GroupLeavePressed;
    public event Action<ulong>? GroupKickPressed;
    public event Action<ulong>? LookPressed;                 // character id: character sheet
    public event Action<FriendAct>? FriendCommand;           // add by name, add target, remove by name
    public event Action<int[]>? BarChanged;                  // ten ids for the taskbar: skills, kits, belt; 0 clears
    public event Action<ulong>? GroupPromotePressed;
    public event Action<bool>? GroupInvitesPressed;
    public event Action<bool>? GuildInvitesPressed;          // accept invitations to join a guild automatically: on, off
    public event Action<GuildAct>? GuildCommand;             // every guild button sends one of these
    public event Action<string>? GuildCreateNamed;           // name a guild: typed from a station or a scroll
    public bool Overburdened { get; private set; }

    public string AccountName => accountEdit.Text.Trim();
    public string Password => passwordEdit.Text;
    public string NewCharacterName => characterEdit.Text.Trim();
    public string HostText => hostEdit.Text.Trim();
    /// <summary>
    /// The pick's index is clamped into ClassIds, so no selection (-1) maps to the first class and
    /// an out-of-range index maps to the last.
    /// </summary>
    public string ClassId => ClassIds[Math.Clamp(classPick.Selected, 0, ClassIds.Length - 1)];
    /// <summary>
    /// "female" only when the pick exists and item 1 is selected; anything else is "male".
    /// </summary>
    public string Gender => sexPick != null && sexPick.Selected == 1 ? "female" : "male";

    /// <summary>Only the classes the world has opened, for whoever is asking.</summary>
    public void NoteClasses(GameData? data)
    {
        var possible = new List<string>();
        foreach (string mine in EveryClass)
        {
            // With no game data every class in EveryClass is offered; otherwise closed classes are
            // skipped.
            if (data is not null && !data.ClassOpen(mine)) continue;
            possible.Add(mine);
        }
        // The list is never left empty: "warrior" is the fallback when no class is open.
        if (possible.Count == 0) possible.Add("warrior");
        ClassIds = possible.ToArray();
        RefillClassPick(classPick);
        RefillClassPick(staffClass);
        if (spellClassPick is null) return;
        spellClassPick.Clear();
        spellClassPick.AddItem("All classes", 0);
        // Item ids are shifted by one so id 0 means all classes and id i + 1 means ClassIds[i].
        for (int i = 0; i < ClassIds.Length; i++) spellClassPick.AddItem(ClassTitle(ClassIds[i]), i + 1);
        spellClassPick.Select(0);
    }

    /// <summary>A pick over the open classes, one entry each.</summary>
    private void RefillClassPick(OptionButton? pick)
    {
        if (pick is null) return;
        pick.Clear();
        foreach (string mine in ClassIds) pick.AddItem(ClassTitle(mine));
        // The first class is preselected whenever the pick has entries.
        if (pick.ItemCount > 0) pick.Select(0);
    }

    /// <summary>
    /// Capitalises the first letter, so "warrior" becomes "Warrior"; an empty id stays empty.
    /// </summary>
    private static string ClassTitle(string id) => string.IsNullOrEmpty(id) ? "" : char.ToUpper(id[0]) + id[1..];
}
