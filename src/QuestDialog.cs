/*
 * Shows one quest of an NPC at a time in a panel that starts hidden, filling the title, story,
 * objective lines and reward tiles from a QuestBrief. When the player accepts or turns in, it
 * raises Act. _Ready builds the widget tree once and must run before any Show, since Show writes
 * into those widgets. The brief's state string decides which footer buttons appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using MirNext.Protocol;

namespace MirNext;

/// <summary>Skinned quest board for an NPC. Progress and readiness come from the server; this only presents it.</summary>
public partial class QuestDialog : PlatePanel
{
    /// <summary>
    /// Arguments are the NPC id, then "accept" or "turnin", then the quest id; raised only from
    /// OnAccept.
    /// </summary>
    public event Action<ulong, string, string> Act;

    private ulong npcId;
    private string questId = "";
    /// <summary>
    /// True when the shown quest's state is "ready", which relabels Accept as Complete and sends
    /// turnin.
    /// </summary>
    private bool completing;
    private Label title;
    private Label story;
    private PanelContainer taskPanel;
    private VBoxContainer tasks;
    private PanelContainer rewardPanel;
    private HFlowContainer rewards;
    private Button accept;
    private Button cancel;
    private MirLib itemIcons;

    public QuestDialog() : base(8)
    {
    }

    public override void _Ready()
    {
        // Stop keeps clicks from passing through to what lies beneath, and ZIndex 32 lifts it
        // above lower-indexed canvas items.
        Name = "QuestDialog"; Visible = false; MouseFilter = MouseFilterEnum.Stop; ZIndex = 32;
        Position = new Vector2(452, 72); CustomMinimumSize = new Vector2(440, 0);
        AddThemeStyleboxOverride("panel", UiSkin.PlateMargins(12));
        Alpha = UiLook.PanelOpacity;

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);

        var header = new HBoxContainer();
        title = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 16);
        title.AddThemeColorOverride("font_color", UiSkin.Gold);
        header.AddChild(title);
        var close = TextButton("Close");
        close.Pressed += Hide;
        header.AddChild(close);
        root.AddChild(header);

        root.AddChild(Section("Story", out var storyBox));
        story = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(380, 0),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        story.AddThemeFontSizeOverride("font_size", 14);
        story.AddThemeColorOverride("font_color", UiSkin.Ink);
        storyBox.AddChild(story);

        taskPanel = Section("Objectives", out tasks);
        root.AddChild(taskPanel);
        rewardPanel = Section("Rewards", out var rewardBox);
        root.AddChild(rewardPanel);
        rewards = new HFlowContainer();
        rewards.AddThemeConstantOverride("h_separation", 8);
        rewards.AddThemeConstantOverride("v_separation", 6);
        rewardBox.AddChild(rewards);

        var footer = new HBoxContainer();
        footer.AddThemeConstantOverride("separation", 8);
        footer.Alignment = BoxContainer.AlignmentMode.End;
        accept = TextButton("Accept");
        accept.Pressed += OnAccept;
        cancel = TextButton("Cancel");
        cancel.Pressed += Hide;
        footer.AddChild(accept);
        footer.AddChild(cancel);
        root.AddChild(footer);
    }

    public void Show(NpcPage page)
    {
        // An empty page, or one with no quests, closes the board rather than showing it blank.
        if (page == null || page.Quests.Count == 0) { Hide(); return; }
        QuestBrief active = null;
        // Keeps the quest shown last only when the page is for the same NPC and still lists that
        // id; otherwise the first quest is shown. Example: with q2 of NPC 5 open, a page for NPC 5
        // listing q1 and q2 keeps q2.
        if (!string.IsNullOrEmpty(questId) && page.NpcId == npcId)
            foreach (var brief in page.Quests)
                if (brief.Id == questId) { active = brief; break; }
        Show(page.NpcId, active ?? page.Quests[0]);
    }

    /// <summary>Patch a visible board from a fresh quest update. Closed boards stay closed.</summary>
    public void Follow(NpcPage page)
    {
        if (!Visible) return;
        // Goes through Show(NpcPage), so the selected quest survives the update, and an update
        // with no quests hides the board.
        Show(page);
    }

    private void Show(ulong npc, QuestBrief brief)
    {
        if (brief == null) { Hide(); return; }
        npcId = npc;
        questId = brief.Id ?? "";
        title.Text = string.IsNullOrEmpty(brief.Title) ? "Quest" : brief.Title;
        if (brief.Daily) title.Text += "  (Daily)";
        story.Text = brief.Story ?? "";
        // Old rows and tiles are queued for deletion at the end of the frame rather than freed at
        // once, and the new ones are appended after them meanwhile.
        foreach (var child in tasks.GetChildren(false)) child.QueueFree();
        foreach (var child in rewards.GetChildren(false)) child.QueueFree();
        foreach (var step in brief.Steps)
            tasks.AddChild(Line(step.Label + "   " + step.Have + " / " + step.Need, UiSkin.Ink));
        taskPanel.Visible = brief.Steps.Count > 0;
        // The reward section shows if any of experience, gold or item rewards is present, and an
        // amount of zero or less gets no tile.
        bool hasRewards = brief.RewardExp > 0 || brief.RewardGold > 0 || brief.Rewards.Count > 0;
        rewardPanel.Visible = hasRewards;
        // Amounts use the invariant culture, so 1500 shows as "1500" whatever the locale, and the
        // tooltip adds the unit.
        if (brief.RewardExp > 0) rewards.AddChild(RewardTile(UiIcons.Cell(1, 0),
            brief.RewardExp.ToString(CultureInfo.InvariantCulture), "Experience", brief.RewardExp.ToString(CultureInfo.InvariantCulture) + " experience"));
        if (brief.RewardGold > 0) rewards.AddChild(RewardTile(UiIcons.Gold(),
            brief.RewardGold.ToString(CultureInfo.InvariantCulture), "Gold", brief.RewardGold.ToString(CultureInfo.InvariantCulture) + " gold"));
        if (brief.Rewards.Count > 0)
        {
            // Opened on the first brief with item rewards and reused after that; if Open returns
            // null, the ?. chain gives tiles without a texture, and the next such brief tries
            // again.
            itemIcons ??= MirLib.Open("Items.mir");
            foreach (var reward in brief.Rewards)
                rewards.AddChild(RewardTile(itemIcons?.Frame(reward.Image + 1)?.Texture,
                    reward.Count > 1 ? reward.Count.ToString(CultureInfo.InvariantCulture) : "",
                    reward.Name ?? "Item", reward.Name ?? "Item"));
        }

        // Only "available" and "ready" show the action button; any other state leaves just Cancel,
        // relabelled Close. Example: "ready" gives Complete and Cancel, and pressing Complete
        // sends turnin.
        bool available = brief.State == "available";
        bool done = brief.State == "ready";
        completing = done;
        accept.Visible = available || done;
        accept.Text = done ? "Complete" : "Accept";
        cancel.Text = available || done ? "Cancel" : "Close";
        Visible = true;
    }

    private void OnAccept()
    {
        // Ignores presses when no NPC or quest is shown, or when the button is hidden; an npcId of
        // 0 counts as no NPC.
        if (npcId == 0 || string.IsNullOrEmpty(questId) || !accept.Visible) return;
        Act?.Invoke(npcId, completing ? "turnin" : "accept", questId);
    }

    /// <summary>Reward icon with its count, matching the in-game icon-slot convention.</summary>
    private Control RewardTile(Texture2D icon, string amount, string caption, string tip)
    {
        var column = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        column.AddThemeConstantOverride("separation", 2);
        var slot = new Button { FocusMode = FocusModeEnum.None, MouseFilter = MouseFilterEnum.Stop, TooltipText = tip ?? "" };
        UiSkin.PaintSlot(slot, 40);
        UiSkin.SetPicture(slot, icon, 3, false, true, false);
        // The amount goes into the slot's Stack badge, so an empty string shows no number.
        var count = UiSkin.Badge(slot, "Stack", true);
        count.Text = amount ?? "";
        column.AddChild(slot);
        var label = new Label
        {
            Text = caption ?? "",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(72, 0)
        };
        label.AddThemeFontSizeOverride("font_size", 11);
        label.AddThemeColorOverride("font_color", UiSkin.Ink);
        column.AddChild(label);
        return column;
    }

    private static PanelContainer Section(string heading, out VBoxContainer body)
    {
        var panel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var box = new StyleBoxFlat { BgColor = new Color(0.07f, 0.06f, 0.05f, 1f), BorderColor = new Color(0.48f, 0.38f, 0.20f, 1f) };
        box.SetBorderWidthAll(1); box.SetContentMarginAll(8); box.SetCornerRadiusAll(4);
        panel.AddThemeStyleboxOverride("panel", box);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 6);
        var label = new Label { Text = heading };
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", UiSkin.Gold);
        column.AddChild(label);
        body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 4);
        column.AddChild(body);
        panel.AddChild(column);
        return panel;
    }

    private static Label Line(string text, Color color)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        label.AddThemeFontSizeOverride("font_size", 13);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    private static Button TextButton(string text)
    {
        var button = new Button { Text = text };
        button.AddThemeFontSizeOverride("font_size", 13);
        button.AddThemeColorOverride("font_color", UiSkin.Ink);
        // The same slot stylebox serves normal, pressed, disabled and focus, so only hovering
        // changes the button's look.
        button.AddThemeStyleboxOverride("normal", UiSkin.Slot());
        button.AddThemeStyleboxOverride("hover", UiSkin.SlotHover());
        button.AddThemeStyleboxOverride("pressed", UiSkin.Slot());
        button.AddThemeStyleboxOverride("disabled", UiSkin.Slot());
        button.AddThemeStyleboxOverride("focus", UiSkin.Slot());
        return button;
    }
}
