using Godot;
using System.Collections.Generic;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    public void ApplyShared(Protocol.MapMark mark)
    {
        if (mark == null || mark.Id == 0UL) return;
        // Ids are unique only per owner, so a pin is matched on owner and id together. Dropping
        // the old copy first makes an update replace it and a removal just delete it.
        foreign.RemoveAll(pin => pin.Owner == mark.Owner && pin.Id == mark.Id);
        // Only a live shared mark is re-added. A removal, or a mark no longer shared, leaves
        // nothing behind.
        if (!mark.Remove && mark.Shared)
            foreign.Add(new MapPin { Id = mark.Id, Owner = mark.Owner, Foreign = true,
                Map = mark.MapId ?? "", X = mark.X, Y = mark.Y,
                Label = string.IsNullOrWhiteSpace(mark.Label) ? "Mark" : mark.Label,
                Icon = Mathf.Clamp(mark.Icon, 0, 5), Color = Mathf.Clamp(mark.Color, 0, 5), Shared = true });
        ShowMarks();
    }

    /// <summary>
    /// Resends every shared pin. This does nothing until SendMark is assigned.
    /// </summary>
    public void PublishShared()
    {
        if (SendMark == null) return;
        foreach (MapPin pin in pins)
            if (pin.Shared) SendMark(PinMessage(pin, remove: false));
    }

    // A checkbox row for the layer filter. Toggling one redraws the map.
    void AddFilter(VBoxContainer parent, string text, System.Action<bool> set)
    {
        CheckButton box = new() { Text = text, ButtonPressed = true };
        // The map may not exist yet when a filter is toggled, so the redraw is skipped then.
        box.Toggled += on => { set(on); mapMarks?.QueueRedraw(); };
        parent.AddChild(box);
    }

    // Arm mark placement, or stand down if it was already armed.
    void ArmPlace()
    {
        // Pressing again disarms. Arming clears the selection so the editor fills a new mark, not
        // the old one.
        armedTool = armedTool == MapArm.Mark ? MapArm.None : MapArm.Mark;
        if (armedTool == MapArm.Mark) selectedPin = 0;
        RefreshArm();
        SyncEditor();
    }

    void ArmWarp()
    {
        armedTool = armedTool == MapArm.Warp ? MapArm.None : MapArm.Warp;
        RefreshArm();
    }

    public void ArmSpawn(string monsterId, int count)
    {
        if (string.IsNullOrEmpty(monsterId)) return;
        armedSpawnId = monsterId;
        // At least one monster is spawned, even for a count of zero or less.
        armedSpawnCount = Mathf.Max(1, count);
        // The map opens before the tool is armed, so the click has somewhere to land.
        OpenMap();
        armedTool = MapArm.Spawn;
        RefreshArm();
    }

    // Closing the editor lets go of any armed map tool and the selection, so a
    // later click on the map does not drop a pin.
    void CloseEditor()
    {
        armedTool = MapArm.None;
        selectedPin = 0;
        RefreshArm();
        SyncEditor();
    }

    // Toolbar buttons and the panel both reflect whether a tool is armed.
    void RefreshArm()
    {
        if (placeButton != null)
        {
            placeButton.Modulate = armedTool == MapArm.Mark ? new Color(1f, 0.85f, 0.4f) : Colors.White;
            placeButton.TooltipText = armedTool == MapArm.Mark ? "Click the map" : "Place marker";
        }
        if (warpButton != null)
        {
            warpButton.Modulate = armedTool == MapArm.Warp ? new Color(1f, 0.85f, 0.4f) : Colors.White;
            warpButton.TooltipText = armedTool == MapArm.Warp ? "Click the map" : "Teleport to";
        }
        // The map pans only when no tool is armed, so the two never disagree about
        // what a left-drag means.
        if (mapMarks != null) mapMarks.PanMode = armedTool == MapArm.None;
        if (mapHint != null)
            mapHint.Text = armedTool == MapArm.Spawn ? "Click the map to spawn" : "Scroll to zoom";
    }

    // The marker editor slides out of the side of the map window while a mark is
    // being placed or is selected, and the window widens by the same amount.
    void SyncEditor()
    {
        if (editor == null) return;
        const float width = 196f;
        bool show = armedTool == MapArm.Mark || Selected() != null;
        float target = show ? width : 0f;
        float start = editor.CustomMinimumSize.X;
        // Nothing to do when the editor is already at its target width and visibility. Restarting
        // the tween here would make it jitter.
        if (editor.Visible == show && Mathf.Abs(start - target) < 1f) return;
        // The map window grows or shrinks by the same amount as the editor. For example, opening
        // from 0 gives a delta of 196 and closing from 196 gives -196.
        float delta = target - start;
        // Killing the running tween lets a quick open then close start from the current width
        // rather than fight the old tween.
        editorTween?.Kill();
        // The editor must be visible before it grows. When hiding, it stays visible until the
        // shrink has played.
        if (show) editor.Visible = true;
        editorTween = editor.CreateTween();
        editorTween.SetParallel(true);
        editorTween.TweenProperty(editor, "custom_minimum_size", new Vector2(target, 0f), 0.16f);
        if (mapFrame != null)
        {
            // Before the frame has been laid out its Size can be tiny, so the minimum size is used
            // as the base instead.
            Vector2 size = mapFrame.Size.X > 80f ? mapFrame.Size : mapFrame.CustomMinimumSize;
            editorTween.TweenProperty(mapFrame, "custom_minimum_size", mapFrame.CustomMinimumSize + new Vector2(delta, 0f), 0.16f);
            editorTween.TweenProperty(mapFrame, "size", size + new Vector2(delta, 0f), 0.16f);
        }
        if (!show) editorTween.Chain().TweenCallback(Callable.From(() =>
        {
            // State is checked again because placement or a selection may have started during the
            // 0.16 s shrink.
            if (armedTool != MapArm.Mark && Selected() == null) editor.Visible = false;
        }));
    }

    // A row of six colour swatches or six icon buttons. Picking one sets what the
    // next mark gets and, if a mark is selected, changes that mark too.
    Control SwatchRow(bool icons)
    {
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 4);
        for (int key = 0; key < 6; key++)
        {
            int pick = key;
            Button button = new() { CustomMinimumSize = new Vector2(28f, 28f) };
            if (icons) button.Text = IconLetter(pick);
            else
            {
                StyleBoxFlat fill = new() { BgColor = MapGlyph.MarkColor(pick) };
                fill.SetCornerRadiusAll(3);
                button.AddThemeStyleboxOverride("normal", fill);
                button.AddThemeStyleboxOverride("hover", fill);
                button.AddThemeStyleboxOverride("pressed", fill);
            }
            button.Pressed += () => ChooseSwatch(icons, pick);
            row.AddChild(button);
        }
        return row;
    }

    static string IconLetter(int icon) => icon switch
    {
        1 => "*", 2 => "<>", 3 => "+", 4 => "o", 5 => "F", _ => ".",
    };

    void ChooseSwatch(bool icon, int pick)
    {
        if (icon) draftIcon = pick; else draftColor = pick;
        MapPin pin = Selected();
        if (pin == null) return;
        if (icon) pin.Icon = pick; else pin.Color = pick;
        SavePins();
        ShowMarks();
        if (pin.Shared) SendMark?.Invoke(PinMessage(pin, remove: false));
    }

    void OnMarkName(string text)
    {
        MapPin pin = Selected();
        if (pin == null) return;
        pin.Label = string.IsNullOrWhiteSpace(text) ? "Mark" : text.Trim();
        // Labels are trimmed and capped at 24 characters. A blank name becomes "Mark".
        if (pin.Label.Length > 24) pin.Label = pin.Label[..24];
        SavePins();
        // Rebuilding the list here would destroy the line edit while the player is
        // typing into it, so just repaint the map and let the row catch up.
        mapMarks?.QueueRedraw();
        radarMarks?.QueueRedraw();
        if (markRows.TryGetValue(pin.Id, out Button button)) button.Text = RowText(pin);
    }

    void OnPrivacy(long index)
    {
        // Select() in ShowMarks fires this handler too. The flag keeps that programmatic fill from
        // being treated as a player choice.
        if (fillingPrivacy) return;
        int pick = Mathf.Clamp((int)index, 0, 2);
        MapPin pin = Selected();
        // With nothing selected, the choice becomes the privacy of the next mark placed.
        if (pin == null) { draftPrivacy = pick; return; }
        bool wasShared = pin.Privacy > 0;
        pin.Privacy = pick;
        pin.Shared = pick > 0;       // one rule: any privacy but "Only Me" is shared
        SavePins();
        ShowMarks();
        if (pin.Shared) SendMark?.Invoke(PinMessage(pin, remove: false));
        else if (wasShared) SendMark?.Invoke(PinMessage(pin, remove: true));
    }

    void RemoveSelected()
    {
        MapPin pin = Selected();
        if (pin != null) RemovePin(pin);
    }

    void RemovePin(MapPin pin)
    {
        // Other players' marks are read-only and are never removed here.
        if (pin == null || pin.Foreign) return;
        // Others are told to drop a shared pin before it leaves the local list.
        if (pin.Shared) SendMark?.Invoke(PinMessage(pin, remove: true));
        pins.Remove(pin);
        if (selectedPin == pin.Id) selectedPin = 0;
        SavePins();
        ShowMarks();
    }

    MapPin Selected()
    {
        foreach (MapPin pin in pins)
            if (pin.Id == selectedPin && pin.Map == PinKey()) return pin;
        return null;
    }

    void OnMapPress(Vector2 local, bool remove)
    {
        if (!ViewingLive())
        {
            // away from the live map a left-click can only open a place, never
            // create or select a mark
            if (!remove && mapMarks != null && mapMarks.HitEntrance(local, out string place)) ShowPlace(place);
            return;
        }
        if (mapMarks == null || !mapMarks.View(out float ox, out float oy, out float w, out float h)) return;
        // The click is normalised to the drawn map. For example, ox 10, w 200 and local.X 110 give
        // tx 0.5, and on a 64-wide map that is tile 32.
        float tx = (local.X - ox) / w;
        float ty = (local.Y - oy) / h;
        // Clicks in the letterbox outside the drawn map are ignored.
        if (tx < 0f || ty < 0f || tx >= 1f || ty >= 1f) return;
        int mapW = Mathf.Max(1, mapMarks.MapW), mapH = Mathf.Max(1, mapMarks.MapH);
        // The clamp keeps float rounding at the far edge from yielding tile mapW.
        int tileX = Mathf.Clamp(Mathf.FloorToInt(tx * mapW), 0, mapW - 1);
        int tileY = Mathf.Clamp(Mathf.FloorToInt(ty * mapH), 0, mapH - 1);
        if (remove)
        {
            // Only the mark nearest the cursor goes.
            MapPin pin = Nearest(local, ox, oy, w, h, includeForeign: false);
            if (pin != null)
            {
                if (pin.Shared) SendMark?.Invoke(PinMessage(pin, remove: true));
                pins.Remove(pin);
                if (selectedPin == pin.Id) selectedPin = 0;
                SavePins();
                ShowMarks();
            }
        }
        else if (armedTool == MapArm.Warp)
        {
            // Warp and spawn are one-shot. The tool disarms before the request goes out.
            armedTool = MapArm.None;
            RefreshArm();
            WarpRequested?.Invoke(tileX, tileY);
        }
        else if (armedTool == MapArm.Spawn)
        {
            armedTool = MapArm.None;
            RefreshArm();
            if (!string.IsNullOrEmpty(armedSpawnId))
                SpawnPressed?.Invoke(armedSpawnId, armedSpawnCount, false, tileX, tileY);
        }
        else if (armedTool == MapArm.Mark)
        {
            // A fresh mark with whatever the editor holds right now. It is
            // selected straight away, so choosing privacy right after placing
            // it changes this one instead of the next — and appending (not
            // replacing) is what lets a point be shared by several marks.
            string label = markName != null && !string.IsNullOrWhiteSpace(markName.Text)
                ? markName.Text.Trim() : "Mark";
            MapPin pin = new()
            {
                Id = nextPinId++, Map = PinKey(), X = tileX, Y = tileY, Label = label,
                Icon = draftIcon, Color = draftColor,
                Privacy = draftPrivacy, Shared = draftPrivacy > 0,
            };
            pins.Add(pin);
            // Ids come from nextPinId, which LoadPins keeps above every saved id, so a new pin
            // never reuses one.
            selectedPin = pin.Id;
            armedTool = MapArm.None;
            if (pin.Shared) SendMark?.Invoke(PinMessage(pin, remove: false));
            RefreshArm();
            SavePins();
            ShowMarks();
        }
        else if (armedTool == MapArm.None && mapMarks.HitEntrance(local, out string town))
        {
            ShowPlace(town);
        }
        else
        {
            // Plain select: a click picks the nearest mark; empty ground deselects.
            MapPin pin = Nearest(local, ox, oy, w, h, includeForeign: true);
            // Other players' marks can be hit, but clicking one only clears the selection.
            selectedPin = pin != null && !pin.Foreign ? pin.Id : 0;    // someone else's are not yours to edit
            if (pin != null && markName != null && !pin.Foreign)
            {
                draftIcon = pin.Icon;
                draftColor = pin.Color;
                // Unhooking the handler stops the label copy from being saved back as a rename of
                // the pin.
                markName.TextChanged -= OnMarkName;
                markName.Text = pin.Label;
                markName.TextChanged += OnMarkName;
            }
            ShowMarks();
        }
    }

    // The pin drawn nearest a map point, within a few pixels. Marks at the same
    // spot are separate entries, so this returns whichever one is closest.
    MapPin Nearest(Vector2 local, float ox, float oy, float drawW, float drawH, bool includeForeign)
    {
        MapPin best = null;
        // The hit radius is 18 px, compared squared (324) to avoid a square root.
        float bestDistance = 18f * 18f;
        foreach (MapPin pin in MarksHere())
        {
            if (!includeForeign && pin.Foreign) continue;
            // The pin sits at the centre of its tile, hence the +0.5.
            float px = ox + (pin.X + 0.5f) / radarW * drawW;
            float py = oy + (pin.Y + 0.5f) / radarH * drawH;
            float dx = px - local.X, dy = py - local.Y;
            float distance = dx * dx + dy * dy;
            if (distance < bestDistance) { bestDistance = distance; best = pin; }
        }
        return best;
    }

    void ShowMarks()
    {
        if (mapMarks != null) { mapMarks.Pins = MarksHere(); mapMarks.QueueRedraw(); }
        if (radarMarks != null) { radarMarks.Pins = MarksHere(); radarMarks.QueueRedraw(); }
        RefreshMarkList();
        if (privacyPick != null)
        {
            fillingPrivacy = true;
            // With no selection, the picker shows the draft privacy for the next mark.
            privacyPick.Select(Mathf.Clamp(Selected()?.Privacy ?? draftPrivacy, 0, 2));
            fillingPrivacy = false;
        }
        if (removeButton != null) removeButton.Disabled = Selected() == null;
        SyncEditor();
    }

    // The list of marks on this map: each row is a selectable name, with edit and
    // delete buttons for the player's own marks.
    void RefreshMarkList()
    {
        if (markList == null) return;
        // QueueFree removes the old rows at the end of the frame, so markRows is cleared at once
        // instead of trusting the children.
        foreach (Node child in markList.GetChildren(includeInternal: false)) child.QueueFree();
        markRows.Clear();
        foreach (MapPin pin in MarksHere())
        {
            HBoxContainer row = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("separation", 4);
            Button name = new() { Text = RowText(pin),
                Alignment = HorizontalAlignment.Left, ClipText = true,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            // Values are copied into locals so each row's handlers keep their own pin after the
            // loop moves on.
            ulong id = pin.Id;
            bool foreignPin = pin.Foreign;
            ulong owner = pin.Owner;
            name.Pressed += () => SelectRow(id, foreignPin, owner);
            if (pin.Id == selectedPin && !pin.Foreign) name.Modulate = new Color(1f, 0.9f, 0.55f);
            row.AddChild(name);
            if (!pin.Foreign)
            {
                Button edit = MarkIcon("edit", "Edit marker");
                edit.Pressed += () => SelectRow(id, false, owner);
                MapPin held = pin;
                Button delete = MarkIcon("trash", "Delete marker");
                delete.Pressed += () => RemovePin(held);
                row.AddChild(edit);
                row.AddChild(delete);
                // Only the player's own rows are indexed. OnMarkName updates these in place.
                markRows[pin.Id] = name;
            }
            markList.AddChild(row);
        }
    }

    static Button MarkIcon(string icon, string tip)
    {
        Button button = new() { Icon = UiIcons.Mark(icon), FocusMode = Control.FocusModeEnum.None, TooltipText = tip, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        UiSkin.PaintSlot(button, 26);
        return button;
    }

    static string RowText(MapPin pin)
    {
        string label = string.IsNullOrWhiteSpace(pin.Label) ? "Mark" : pin.Label;
        if (pin.Foreign) return label + "  (group)";
        if (pin.Privacy == 2) return label + "  (guild)";
        // A pin flagged shared but with privacy 0 still reads as party, the default shared level.
        return pin.Privacy == 1 || pin.Shared ? label + "  (party)" : label;
    }

    // Rows for someone else's marks do nothing. Picking one of the player's own
    // rows stands down mark placement and selects that mark for editing.
    void SelectRow(ulong id, bool foreignPin, ulong owner)
    {
        if (foreignPin) return;
        if (armedTool == MapArm.Mark) armedTool = MapArm.None;
        RefreshArm();
        selectedPin = id;
        MapPin pin = Selected();
        if (pin != null && markName != null)
        {
            draftIcon = pin.Icon;
            draftColor = pin.Color;
            // Same unhooking as on a map click, so filling the name field does not rename the
            // mark.
            markName.TextChanged -= OnMarkName;
            markName.Text = pin.Label;
            markName.TextChanged += OnMarkName;
        }
        ShowMarks();
    }

    Protocol.MapMark PinMessage(MapPin pin, bool remove) => new Protocol.MapMark
    {
        Id = pin.Id, Remove = remove, Shared = pin.Shared && !remove, MapId = pin.Map ?? "", X = pin.X, Y = pin.Y,
        Label = pin.Label ?? "Mark", Icon = pin.Icon, Color = pin.Color,
    };

    // Saved as numbered parallel keys in a plain .cfg, so there is no
    // serialisation format to version.
    void LoadPins()
    {
        pins.Clear();
        ConfigFile file = new();
        if (file.Load("user://map_marks.cfg") != Error.Ok) return;
        // A missing or unreadable file simply leaves the list empty.
        int count = (int)file.GetValue("pins", "count", 0);
        for (int i = 0; i < count; i++)
        {
            ulong id = (ulong)(long)file.GetValue("pins", $"id{i}", i + 1);
            // Id 0 means no pin elsewhere (ApplyShared and selection both treat it so), so a zero
            // id falls back to its position plus one.
            if (id == 0UL) id = (ulong)(i + 1);
            // nextPinId is kept past the largest loaded id so new marks get fresh ids.
            if (id >= nextPinId) nextPinId = id + 1;
            bool shared = (bool)file.GetValue("pins", $"shared{i}", false);
            // Files without a privacy key take party (1) if the pin was shared, otherwise "Only
            // Me".
            int privacy = file.HasSectionKey("pins", $"privacy{i}")
                ? (int)file.GetValue("pins", $"privacy{i}", 0) : shared ? 1 : 0;
            pins.Add(new MapPin
            {
                Id = id,
                Map = file.GetValue("pins", $"map{i}", "").AsString(),
                X = (int)file.GetValue("pins", $"x{i}", 0),
                Y = (int)file.GetValue("pins", $"y{i}", 0),
                Label = file.GetValue("pins", $"label{i}", "Mark").AsString(),
                Icon = (int)file.GetValue("pins", $"icon{i}", 0),
                Color = (int)file.GetValue("pins", $"color{i}", 0),
                Privacy = privacy, Shared = privacy > 0,
            });
        }
    }

    void SavePins()
    {
        ConfigFile file = new();
        // Other sections of the file (the view options) survive the save.
        file.Load("user://map_marks.cfg");
        file.SetValue("pins", "count", pins.Count);
        for (int i = 0; i < pins.Count; i++)
        {
            file.SetValue("pins", $"id{i}", (long)pins[i].Id);
            file.SetValue("pins", $"map{i}", pins[i].Map);
            file.SetValue("pins", $"x{i}", pins[i].X);
            file.SetValue("pins", $"y{i}", pins[i].Y);
            file.SetValue("pins", $"label{i}", pins[i].Label ?? "Mark");
            file.SetValue("pins", $"icon{i}", pins[i].Icon);
            file.SetValue("pins", $"color{i}", pins[i].Color);
            // Shared is always recomputed from privacy before writing, so the two saved keys
            // agree.
            pins[i].Shared = pins[i].Privacy > 0;
            file.SetValue("pins", $"shared{i}", pins[i].Shared);
            file.SetValue("pins", $"privacy{i}", pins[i].Privacy);
        }
        file.Save("user://map_marks.cfg");
    }
}

/// The map tool a click on the map uses.
public enum MapArm { None, Mark, Warp, Spawn }
