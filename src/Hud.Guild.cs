/*
 * Builds the guild window's pages in code and repaints them from server state. Each Build method
 * creates one page's controls and stores the ones that change into fields, and the Paint methods
 * later fill those fields from shownGuild. Button presses become Protocol.GuildAct requests raised
 * through GuildCommand, while guild chat goes out through SaySubmitted and group invites through
 * GroupInvitePressed. ShowGuild is the entry point for new state: it stores the state, then either
 * patches only the level bar for an "xp" update or calls PaintGuild. PaintGuild clears every list
 * when there is no guild and repaints each page when there is one.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MirNext;

// Heads-up display: vitals, hotkey bar, speech log and chat line.
// Built in code so it shares the lobby's look (UiSkin) rather than a scene.
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// The invite text and the pending row both follow one flag, which is true only when a state is
    /// shown and that state names an inviter.
    /// </summary>
    private void PaintGuildGate()
    {
        bool invited = shownGuild != null && !string.IsNullOrEmpty(shownGuild.InviteName);
        if (guildGateInvite != null)
        {
            guildGateInvite.Visible = invited;
            // The text is emptied when there is no invite, so an old inviter's name does not stay
            // in the hidden label.
            guildGateInvite.Text = invited ? $"{shownGuild.InviteName} invites you." : "";
        }
        if (guildGatePending != null) guildGatePending.Visible = invited;
    }

    // --- Guild window content ------------------------------------------

    // MarginContainer keeps the window's padding around each page.
    private static Godot.VBoxContainer GuildPage(TabContainer tabs, string title)
    {
        // The page font is 12, as is the bottom margin below.
        var page = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Rows on every page are 8 pixels apart.
        page.AddThemeConstantOverride("separation", 8);
        page.AddThemeFontSizeOverride("font_size", 12);

        // Left, top and right margins are 10 and the bottom margin is 12. The margin container
        // sits inside a scroll container whose Name becomes the tab title.
        var seat = new MarginContainer { Name = "Page",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        seat.AddThemeConstantOverride("margin_left", 10);
        seat.AddThemeConstantOverride("margin_top", 10);
        seat.AddThemeConstantOverride("margin_right", 10);
        seat.AddThemeConstantOverride("margin_bottom", 12);
        seat.AddChild(page);

        // Horizontal scrolling is off, so a page is as wide as its tab. Vertical scrolling appears
        // only when the rows are taller than the tab.
        var scroll = new ScrollContainer
        {
            Name = title,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto
        };
        scroll.AddChild(seat);
        // The nesting is tabs, then scroll, then margin, then page. Callers get only the inner
        // VBox to add rows to and never touch the wrapper layers.
        tabs.AddChild(scroll);
        return page;
    }

    /// <summary>
    /// This is the shared list area for the roster, storage, board, blessings and diplomacy pages.
    /// The 140-pixel minimum keeps each list visible on a crowded page, and ExpandFill gives it the
    /// rest of the page's height.
    /// </summary>
    private static ScrollContainer FillScroll() => new ScrollContainer
    {
        CustomMinimumSize = new Vector2(0, 140),
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        VerticalScrollMode = ScrollContainer.ScrollMode.Auto
    };

    /// <summary>
    /// The roster page stacks four things from top to bottom: the invite row, the accept/decline
    /// row, the scrolling member list and the Leave button. PaintGuild shows or hides the first two
    /// rows through their fields.
    /// </summary>
    private void BuildRoster(VBoxContainer page)
    {
        guildInviteRow = new HBoxContainer();
        // The field is kept so PaintGuild can hide the row for members without PermInvite. This
        // local typed reference is only used to build the row.
        var invite = guildInviteRow as HBoxContainer;
        invite.AddThemeConstantOverride("separation", 8);
        var inviteName = new LineEdit { PlaceholderText = "Invite a player", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        inviteName.AddThemeFontSizeOverride("font_size", 12);
        var go = new Button { Text = "Invite" };
        go.AddThemeFontSizeOverride("font_size", 12);
        go.Pressed += () =>
        {
            // The field is cleared before the check, so a blank entry is still wiped. A name
            // padded with spaces is sent trimmed, so "  ab " goes out as "ab".
            string target = (inviteName.Text ?? "").Trim();
            inviteName.Text = "";
            if (target.Length > 0) GuildCommand?.Invoke(new Protocol.GuildAct { Op = "invite", Name = target });
        };
        var group = new Button { Text = "Group selected", Icon = UiIcons.Mark("party") };
        UiSkin.FitIcon(group, 18);
        group.AddThemeFontSizeOverride("font_size", 12);
        // This sends a group invite for each member ticked in the roster, not for the typed name.
        group.Pressed += InviteSelectedToGroup;
        invite.AddChild(inviteName);
        invite.AddChild(go);
        invite.AddChild(group);
        page.AddChild(invite);

        // PaintGuild shows this row only while the shown state carries an InviteName.
        guildPending = new HBoxContainer();
        var pending = guildPending as HBoxContainer;
        var accept = new Button { Text = "Accept guild" };
        var decline = new Button { Text = "Decline" };
        accept.AddThemeFontSizeOverride("font_size", 12);
        decline.AddThemeFontSizeOverride("font_size", 12);
        // Accept and decline send only the op, with no name or id.
        accept.Pressed += () => GuildCommand?.Invoke(new Protocol.GuildAct { Op = "accept" });
        decline.Pressed += () => GuildCommand?.Invoke(new Protocol.GuildAct { Op = "decline" });
        pending.AddChild(accept);
        pending.AddChild(decline);
        page.AddChild(pending);

        var scroll = FillScroll();
        // PaintRoster fills this list and ClearGuildLists empties it.
        guildRoster = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        guildRoster.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(guildRoster);
        page.AddChild(scroll);

        var leave = new Button { Text = "Leave guild" };
        leave.AddThemeFontSizeOverride("font_size", 12);
        leave.Pressed += () => GuildCommand?.Invoke(new Protocol.GuildAct { Op = "leave" });
        page.AddChild(leave);
    }

    /// <summary>
    /// Does nothing when no guild is shown. Each selected id is compared with every member, and
    /// every match raises one GroupInvitePressed carrying that member's name. A selected id that is
    /// no longer among the members raises nothing. CharacterId is cast to ulong so it can be
    /// compared with the selection entries.
    /// </summary>
    private void InviteSelectedToGroup()
    {
        if (shownGuild == null) return;
        foreach (ulong id in guildSelected)
            foreach (var member in shownGuild.Members)
                if ((ulong)member.CharacterId == id) GroupInvitePressed?.Invoke(member.Name);
    }

    private void BuildGuildChat(VBoxContainer page)
    {
        // ScrollFollowing keeps the newest line in view as text is added. With FitContent off, the
        // label takes the expanded height, at least 80 pixels, instead of growing with its text.
        guildChat = new RichTextLabel
        {
            BbcodeEnabled = true, ScrollFollowing = true,
            CustomMinimumSize = new Vector2(0, 80),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            FitContent = false
        };
        guildChat.AddThemeFontSizeOverride("normal_font_size", 12);
        page.AddChild(guildChat);

        guildChatInput = new LineEdit { PlaceholderText = "Guild chat" };
        guildChatInput.AddThemeFontSizeOverride("font_size", 12);
        guildChatInput.TextSubmitted += line =>
        {
            // The input is cleared first, so submitting only spaces also empties the box.
            guildChatInput.Text = "";
            string text = (line ?? "").Trim();
            // Blank lines are dropped. Otherwise " hi " is sent as "!~hi".
            if (text.Length == 0) return;
            // "!~" is the server's guild-chat prefix.
            SaySubmitted?.Invoke("!~" + text);
        };
        page.AddChild(guildChatInput);
    }

    /// <summary>
    /// The storage page has a header row with the gold count, an amount box and Deposit/Withdraw,
    /// then four tab buttons, then one scroll that holds the 8-column item grid above the log.
    /// </summary>
    private void BuildGuildStorage(VBoxContainer page)
    {
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 6);
        // Guild funds use a gold icon.
        head.AddChild(new TextureRect
        {
            Texture = UiIcons.Gold(),
            CustomMinimumSize = new Vector2(16, 16),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
        });
        guildGold = new Label { Text = "0" };
        guildGold.AddThemeFontSizeOverride("font_size", 12);
        guildGold.AddThemeColorOverride("font_color", UiSkin.Gold);
        head.AddChild(guildGold);
        var amount = new LineEdit { PlaceholderText = "Amount", CustomMinimumSize = new Vector2(90, 0) };
        amount.AddThemeFontSizeOverride("font_size", 12);
        var deposit = new Button { Text = "Deposit" };
        // Only Withdraw is kept in a field, because PaintGuild hides it without PermGold. Deposit
        // stays visible for everyone.
        guildWithdrawGold = new Button { Text = "Withdraw" };
        deposit.AddThemeFontSizeOverride("font_size", 12);
        guildWithdrawGold.AddThemeFontSizeOverride("font_size", 12);
        deposit.Pressed += () => SendGold(amount, true);
        guildWithdrawGold.Pressed += () => SendGold(amount, false);
        head.AddChild(amount);
        head.AddChild(deposit);
        head.AddChild(guildWithdrawGold);
        page.AddChild(head);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 4);
        for (int i = 0; i < 4; i++)
        {
            // The loop variable is copied into a local because each lambda must capture its own
            // value. Capturing i directly would give every button the value 4 once the loop ends.
            int tab = i;
            var pick = new Button { Text = $"Tab {i + 1}" };
            pick.AddThemeFontSizeOverride("font_size", 12);
            // Each button stores its tab index, from 0 to 3, then repaints the storage grid.
            pick.Pressed += () => { guildTab = tab; PaintGuildStorage(); };
            tabs.AddChild(pick);
        }
        page.AddChild(tabs);

        var scroll = FillScroll();
        var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 4);
        guildGrid = new GridContainer { Columns = 8 };
        guildGrid.AddThemeConstantOverride("h_separation", 4);
        guildGrid.AddThemeConstantOverride("v_separation", 4);
        box.AddChild(guildGrid);
        // The log sits under the grid in the same scroll, with rows 1 pixel apart.
        guildLog = new VBoxContainer();
        guildLog.AddThemeConstantOverride("separation", 1);
        box.AddChild(guildLog);
        scroll.AddChild(box);
        page.AddChild(scroll);
    }

    private void SendGold(LineEdit amount, bool deposit)
    {
        // Commas are removed before parsing, so "1,500" becomes 1500. Text that is not a number,
        // does not fit in an int, or is below 1 returns silently and leaves the box as typed.
        if (!int.TryParse((amount.Text ?? "").Replace(",", ""), out int gold) || gold < 1) return;
        // The box is cleared only once the amount is valid.
        amount.Text = "";
        GuildCommand?.Invoke(new Protocol.GuildAct
        {
            Op = deposit ? "deposit_gold" : "withdraw_gold",
            Gold = gold
        });
    }

    private void BuildBoard(VBoxContainer page)
    {
        var title = new LineEdit { PlaceholderText = "Notice title" };
        var body = new LineEdit { PlaceholderText = "Notice" };
        title.AddThemeFontSizeOverride("font_size", 12);
        body.AddThemeFontSizeOverride("font_size", 12);
        var post = new Button { Text = "Post", Icon = UiIcons.Mark("plus") };
        UiSkin.FitIcon(post, 18);
        post.AddThemeFontSizeOverride("font_size", 12);
        post.Pressed += () =>
        {
            // Title and body are sent as typed, untrimmed, with null replaced by an empty string.
            // Both fields are cleared after sending.
            GuildCommand?.Invoke(new Protocol.GuildAct
            {
                Op = "post",
                Title = title.Text ?? "",
                Body = body.Text ?? ""
            });
            title.Text = "";
            body.Text = "";
        };
        page.AddChild(title);
        page.AddChild(body);
        page.AddChild(post);
        var scroll = FillScroll();
        // PaintBoard fills this list and ClearGuildLists empties it.
        guildBoard = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        guildBoard.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(guildBoard);
        page.AddChild(scroll);
    }

    private void BuildBlessings(VBoxContainer page)
    {
        // This help text is fixed and muted. The blessing entries themselves go in the list below.
        var help = new Label { Text = "A blessing lasts one hour for members who are online.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        help.AddThemeFontSizeOverride("font_size", 12);
        help.AddThemeColorOverride("font_color", UiSkin.Dim);
        page.AddChild(help);
        var scroll = FillScroll();
        guildBlessings = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        guildBlessings.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(guildBlessings);
        page.AddChild(scroll);
    }

    private void BuildDiplomacy(VBoxContainer page)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        // Ally and War share this one field. Each reads the field's text when pressed, untrimmed,
        // and the field is not cleared afterwards.
        guildDiplomacyName = new LineEdit { PlaceholderText = "Guild name", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        guildDiplomacyName.AddThemeFontSizeOverride("font_size", 12);
        var ally = new Button { Text = "Ally" };
        var war = new Button { Text = "War" };
        ally.AddThemeFontSizeOverride("font_size", 12);
        war.AddThemeFontSizeOverride("font_size", 12);
        ally.Pressed += () => GuildCommand?.Invoke(new Protocol.GuildAct { Op = "ally", Name = guildDiplomacyName.Text ?? "" });
        war.Pressed += () => GuildCommand?.Invoke(new Protocol.GuildAct { Op = "war", Name = guildDiplomacyName.Text ?? "" });
        row.AddChild(guildDiplomacyName);
        row.AddChild(ally);
        row.AddChild(war);
        page.AddChild(row);
        var scroll = FillScroll();
        var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 8);
        // Allies and wars are separate lists under gold section labels, inside one scroll.
        guildAllies = new VBoxContainer();
        guildAllies.AddThemeConstantOverride("separation", 8);
        guildWars = new VBoxContainer();
        guildWars.AddThemeConstantOverride("separation", 8);
        box.AddChild(SectionLabel("Allies"));
        box.AddChild(guildAllies);
        box.AddChild(SectionLabel("At war"));
        box.AddChild(guildWars);
        scroll.AddChild(box);
        page.AddChild(scroll);
    }

    private static Label SectionLabel(string text)
    {
        var l = new Label { Text = text };
        l.AddThemeFontSizeOverride("font_size", 12);
        l.AddThemeColorOverride("font_color", UiSkin.Gold);
        return l;
    }

    /// <summary>Fills the guild window with one guild's state
    /// (Protocol.GuildState).</summary>
    public void ShowGuild(Protocol.GuildState state)
    {
        // An "xp" update for the guild already shown only copies Level, Xp and XpToNext onto the
        // stored state and repaints the bar. If the ids differ or no guild is shown, it falls
        // through and replaces the state.
        if (state?.Prompt == "xp" && shownGuild is { } current && shownGuild.Id == state.Id)
        {
            current.Level = state.Level;
            current.Xp = state.Xp;
            current.XpToNext = state.XpToNext;
            // A kill is not a transaction. It must not flash the gate or
            // wipe the member, log and invitation lists to move one bar.
            PaintGuildBar();
            return;
        }
        // A null state is stored and then returns without painting, so the widgets keep their last
        // content.
        shownGuild = state;
        if (state == null) return;
        // SetPressedNoSignal sets the toggle from server state without firing its toggled handler.
        if (guildInviteToggle != null) guildInviteToggle.SetPressedNoSignal(state.AllowInvites);
        // The "create" prompt opens the naming window, raises it and shows the note. It returns
        // before any guild painting.
        if (state.Prompt == "create")
        {
            if (guildNameWindow != null)
            {
                guildNameWindow.Visible = true;
                RaiseWindow(guildNameWindow);
            }
            if (guildNote != null) guildNote.Text = state.Note ?? "";
            return;
        }
        // A non-zero id means the player is in a guild, so the naming window is closed.
        if (state.Id != 0 && guildNameWindow != null) guildNameWindow.Visible = false;

        if (state.Id == 0)
        {
            // GuildOpen is read before painting, so the no-guild fallback only runs if the window
            // was already open.
            bool opened = GuildOpen;
            PaintGuild();
            PaintGuildGate();
            // A refusal must not leave an empty "No guild" window behind it.
            if (opened) ShowNoGuild();
            return;
        }
        // Records whether the gate was showing before it is hidden. If it was, the guild window is
        // opened and raised below.
        bool showedGate = guildGate != null && guildGate.Visible;
        if (guildGate != null) guildGate.Visible = false;
        PaintGuild();
        // Acceptance changes the head panel from gate to guild. Present
        // the panel that now contains information instead of making the
        // member open Social a second time to find it.
        if (showedGate && windows.TryGetValue("guild", out UiWindow guildWindow))
        {
            guildWindow.Visible = true;
            RaiseWindow(guildWindow);
        }
    }

    /// <summary>Server truth for the social defaults.</summary>
    public void SetSocialToggles(bool guild, bool group)
    {
        // Both calls use null-conditionals, so this is a no-op for any toggle not yet built.
        guildInviteToggle?.SetPressedNoSignal(guild);
        groupInviteToggle?.SetPressedNoSignal(group);
    }

    private void PaintGuild()
    {
        var s = shownGuild;
        // A null guildHead means the window has not been built yet, so there is nothing to paint.
        if (s == null || guildHead == null) return;
        // An id of 0 means no guild. The head shows either "No guild" or the inviter, tax is reset
        // to 0%, the tax controls and invite row are hidden, and every list is cleared.
        if (s.Id == 0)
        {
            guildHead.Text = string.IsNullOrEmpty(s.InviteName) ? "No guild" : $"{s.InviteName} invites you";
            guildNote.Text = s.Note ?? "";
            PaintGuildBar();
            if (guildTaxLabel != null) guildTaxLabel.Text = "Tax 0%";
            if (guildTaxInput != null) guildTaxInput.Visible = false;
            if (guildTaxSet != null) guildTaxSet.Visible = false;
            if (guildInviteRow != null) guildInviteRow.Visible = false;
            if (guildPending != null) guildPending.Visible = !string.IsNullOrEmpty(s.InviteName);
            ClearGuildLists();
            RememberDiplomacy(s);
            return;
        }
        // N0 adds group separators, so a Gold of 1234567 shows as "1,234,567 gold" under a
        // comma-grouping culture.
        guildHead.Text = $"{s.Name}  ·  {s.MyRank}  ·  {s.Gold:N0} gold";
        guildNote.Text = s.Note ?? "";
        PaintGuildBar();
        if (guildGold != null) guildGold.Text = s.Gold.ToString("N0");
        if (guildTaxLabel != null) guildTaxLabel.Text = $"Tax {s.Tax}%";
        // Each control appears only when its permission bit is set in Permissions. PermTax governs
        // both the tax input and its Set button.
        bool canTax = (s.Permissions & PermTax) != 0;
        if (guildTaxInput != null) guildTaxInput.Visible = canTax;
        if (guildTaxSet != null) guildTaxSet.Visible = canTax;
        if (guildInviteRow != null) guildInviteRow.Visible = (s.Permissions & PermInvite) != 0;
        if (guildPending != null) guildPending.Visible = !string.IsNullOrEmpty(s.InviteName);
        if (guildWithdrawGold != null)
            guildWithdrawGold.Visible = (s.Permissions & PermGold) != 0;
        // Every page is repainted from the same state. RememberDiplomacy runs in both branches.
        PaintRoster(s);
        PaintGuildChatLog(s);
        PaintGuildStorage();
        PaintBoard(s);
        PaintBlessings(s);
        PaintDiplomacy(s);
        RememberDiplomacy(s);
    }

    /// <summary>Level and progress for the current character's guild.</summary>
    private void PaintGuildBar()
    {
        var s = shownGuild;
        // The bar is not built yet, so the method returns. Calls from ShowGuild's xp path are
        // harmless before the window exists.
        if (guildLevelLabel == null) return;
        if (s == null || s.Id == 0)
        {
            // With no guild, the bar shows level 1 with no text and an empty bar.
            guildLevelLabel.Text = "Lv 1";
            guildXpText.Text = "";
            guildXpBar.Ratio = 0;
            return;
        }
        guildLevelLabel.Text = $"Lv {s.Level}";
        // XpToNext is zero only at the level ceiling.
        if (s.XpToNext <= 0)
        {
            // At the ceiling, the bar shows "Max", is full, and its tooltip names the guild and
            // its level.
            guildXpText.Text = "Max";
            guildXpBar.Ratio = 1;
            guildXpBar.TooltipText = $"{s.Name} is level {s.Level}";
            return;
        }
        // For Xp 250 and XpToNext 1000, the text reads "250 / 1,000" and the ratio is 0.25. The
        // clamp keeps the bar within 0 and 1 even if Xp exceeds XpToNext.
        guildXpText.Text = $"{s.Xp:N0} / {s.XpToNext:N0}";
        guildXpBar.Ratio = s.XpToNext <= 0 ? 0 : Mathf.Clamp((float)s.Xp / s.XpToNext, 0, 1);
        guildXpBar.TooltipText = guildXpText.Text;
    }

    private void ClearGuildLists()
    {
        // ToList takes a snapshot of the children first. QueueFree only removes each child at the
        // end of the frame, so they stay in the tree until then.
        guildRoster?.GetChildren().ToList().ForEach(child => child.QueueFree());
        guildBoard?.GetChildren().ToList().ForEach(child => child.QueueFree());
        guildGrid?.GetChildren().ToList().ForEach(child => child.QueueFree());
        guildLog?.GetChildren().ToList().ForEach(child => child.QueueFree());
        guildBlessings?.GetChildren().ToList().ForEach(child => child.QueueFree());
        guildAllies?.GetChildren().ToList().ForEach(child => child.QueueFree());
        guildWars?.GetChildren().ToList().ForEach(child => child.QueueFree());
        // Hides the parent of the diplomacy name field, which is the Ally/War row, because there
        // is no guild to act for.
        if (guildDiplomacyName?.GetParent() is CanvasItem row) row.Visible = false;
    }
}
