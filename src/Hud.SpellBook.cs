using System;
using System.Collections.Generic;
using Godot;
using MirNext.Protocol;
using SkillState = MirNext.Protocol.SkillState;

namespace MirNext;

// The play overlay: the level read at the corner, the hotbar at the foot of the screen, the
// skill reader the bar is filled from, and the hover card for a pile on the ground.
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Builds one card, left to right: the slot number, the icon button, the name and facts column,
    /// three sockets and a spacer. When the spell is not learned, TryGetValue leaves skill null, so
    /// the level falls back to 1 and no sockets count as opened.
    /// </summary>
    private Control SpellLine(int number, SpellRow spell)
    {
        spellSkills.TryGetValue(spell.Id, out var skill);
        // A level below 1 or a missing skill is shown as level 1. For example, Level 0 becomes 1.
        int skillLevel = skill?.Level is >= 1 ? skill.Level : 1;
        int opened = skill?.OpenedSockets ?? 0;
        // SocketButton compares socket indexes 0 to 2 with this value, so it is kept between 0 and
        // 3. A stored 5 becomes 3, which opens all three sockets.
        if (opened < 0)
        {
            opened = 0;
        }

        if (opened > 3)
        {
            opened = 3;
        }

        var card = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        card.AddThemeStyleboxOverride("panel", UiSkin.Frame());
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        card.AddChild(row);
        var count = new Label
        {
            Text = number.ToString(),
            CustomMinimumSize = new Vector2(22, 40),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        count.AddThemeColorOverride("font_color", UiSkin.Gold);
        row.AddChild(count);
        // These locals are what the press handlers below capture, so each handler keeps this row's
        // id and name.
        int id = spell.Id;
        string named = spell.Name;
        var grip = new SpellTipButton
        {
            TooltipText = SpellBlurb(spell),
            CustomMinimumSize = new Vector2(40, 40),
            HitElement = HitElement(spell)
        };
        UiSkin.PaintSlot(grip, 40);
        grip.ClipContents = true;
        UiSkin.SetPicture(grip, SpellIcon(spell)?.Texture);
        // Toggles and stances cast straight from the icon and get a rim from SkillOn. Every other
        // spell is armed, waiting for a bar slot.
        if (spell.Kernel is "toggle" or "stance")
        {
            grip.Pressed += () =>
            {
                SpellCast?.Invoke(id);
            };
            EnsureRim(grip, SkillOn(spell));
        }
        else
        {
            grip.Pressed += () => ArmSpell(id, named);
        }

        row.AddChild(grip);
        var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 0);
        row.AddChild(column);
        // The name button arms the spell even for toggles and stances. The same empty style is set
        // for every state so it reads as plain text.
        var name = new Button { Text = named.ToUpperInvariant(), Alignment = HorizontalAlignment.Left };
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        name.AddThemeFontSizeOverride("font_size", 13);
        name.AddThemeColorOverride("font_color", UiSkin.Ink);
        var plain = new StyleBoxEmpty();
        name.AddThemeStyleboxOverride("normal", plain);
        name.AddThemeStyleboxOverride("hover", plain);
        name.AddThemeStyleboxOverride("pressed", plain);
        name.AddThemeStyleboxOverride("focus", plain);
        name.Pressed += () => ArmSpell(id, named);
        column.AddChild(name);
        var facts = new HBoxContainer();
        facts.AddThemeConstantOverride("separation", 14);
        column.AddChild(facts);
        string level = $"LEVEL: {RankLabel(skillLevel)}";
        // The experience pair appears only when ExpToNext is positive. For example, level 2 with
        // 40 of 100 shows "LEVEL: 2  40/100".
        int need = skill?.ExpToNext ?? 0;
        if (need > 0)
        {
            level += $"  {skill?.Experience ?? 0}/{need}";
        }

        facts.AddChild(Fact(level));
        // An empty meter adds no fact. For toggles and stances the meter is a button that casts,
        // so the state can be flipped from the text as well.
        string meter = SpellMeter(spell, skillLevel);
        if (meter != "")
        {
            if (spell.Kernel is "toggle" or "stance")
            {
                facts.AddChild(ToggleFact(spell.Id, meter));
            }
            else
            {
                facts.AddChild(Fact(meter));
            }
        }

        // Admin accounts also see the spell's class id.
        if (adminAccount && !string.IsNullOrEmpty(spell.ClassId))
        {
            facts.AddChild(Fact(spell.ClassId));
        }

        var gems = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.End,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
        };
        gems.AddThemeConstantOverride("separation", 6);
        row.AddChild(gems);
        // All three sockets are always drawn. How many are open only changes their look and what
        // they do when pressed.
        for (int s = 0; s < 3; s++)
        {
            gems.AddChild(SocketButton(spell, skill, s, opened));
        }

        // This fixed 12-pixel spacer keeps the sockets away from the card's right edge.
        row.AddChild(new Control
        {
            CustomMinimumSize = new Vector2(12, 1),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
        });
        return card;
    }

    /// <summary>
    /// Stores the spell in armedSpellId and reports it through SkillPicked. The hint, when present,
    /// tells the player to click a bar slot next.
    /// </summary>
    private void ArmSpell(int id, string name)
    {
        armedSpellId = id;
        SkillPicked?.Invoke(id);
        if (spellHint != null)
        {
            spellHint.Text = $"Click a bar slot to place {name}. Grey sockets stay locked until a socket stone opens one.";
        }
    }

    /// <summary>
    /// A socket is open when its index is below opened. The socket at opened is the next one to
    /// unlock and can be clicked; sockets beyond it are disabled. Open sockets are either empty
    /// (shape 0) or hold a gem.
    /// </summary>
    private Button SocketButton(SpellRow spell, SkillState state, int index, int opened)
    {
        var jewel = new Button
        {
            CustomMinimumSize = new Vector2(SocketSize, SocketSize),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            ClipContents = true
        };
        jewel.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        int shape = 0;
        int tier = 0;
        if (state != null)
        {
            // Every entry is scanned, and the last one at this index with a non-zero shape wins.
            // If none matches, the socket stays empty.
            foreach (var gem in state.Sockets)
            {
                if (gem.Index == index && gem.Shape != 0)
                {
                    shape = gem.Shape;
                    tier = gem.Tier;
                }
            }
        }

        // For example, with opened = 1, socket 0 is open, socket 1 is locked but clickable, and
        // socket 2 is disabled.
        if (index >= opened)
        {
            jewel.Disabled = index > opened;
            jewel.TooltipText = index == opened
                ? "Locked. Click to open this socket with a socket stone."
                : "Locked. Open the earlier sockets first.";
            PaintSocket(jewel, new Color(0.16f, 0.15f, 0.14f, 1f), new Color(0.28f, 0.26f, 0.24f, 1f));
            jewel.Modulate = new Color(0.55f, 0.55f, 0.55f, 1f);
            if (index == opened)
            {
                int id = spell.Id;
                // SkillPicked is raised before OpenSocketPressed so the socket flow already knows
                // which skill is selected.
                jewel.Pressed += () =>
                {
                    SkillPicked?.Invoke(id);
                    OpenSocketPressed?.Invoke();
                };
            }
        }
        else if (shape == 0)
        {
            jewel.TooltipText = "Open. Choose a gem on the Skill page.";
            PaintSocket(jewel, new Color(0.05f, 0.05f, 0.05f, 1f), new Color(0.55f, 0.48f, 0.28f, 1f));
            int id = spell.Id;
            // Pressing an empty open socket selects the skill and brings up the character window
            // on its Skill page, where a gem is chosen.
            jewel.Pressed += () =>
            {
                SkillPicked?.Invoke(id);
                ShowCharacterPage("skill");
                ShowWindow("character");
            };
        }
        else
        {
            // If shownData is null the tooltip falls back to "Gem". Tier turns the tier number
            // into roman numerals.
            jewel.TooltipText = $"{shownData?.ShapeName(shape) ?? "Gem"} {Tier(tier)}";
            PaintSocket(jewel, new Color(0.08f, 0.07f, 0.06f, 1f), UiSkin.Gold);
            PlaceSocketGem(jewel, shape, tier);
            int id = spell.Id;
            jewel.Pressed += () =>
            {
                SkillPicked?.Invoke(id);
            };
        }

        return jewel;
    }

    /// <summary>
    /// When there is no gem art the socket keeps its painted frame but shows no icon.
    /// </summary>
    private void PlaceSocketGem(Button button, int shape, int tier)
    {
        var gem = SocketGem(shape, tier);
        if (gem == null)
        {
            return;
        }

        button.Icon = gem;
        UiSkin.FitIcon(button, 18);
    }

    /// <summary>
    /// Textures are cached by their (shape, tier) pair. A null result is not cached, so a later
    /// call tries to load the art again.
    /// </summary>
    private Texture2D SocketGem(int shape, int tier)
    {
        var key = (shape, tier);
        if (socketGems.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var frame = ItemArt.Gem(shape, tier);
        Texture2D gem = CropOpaque(frame);
        if (gem != null)
        {
            socketGems[key] = gem;
        }

        return gem;
    }

    /// <summary>
    /// Trims a frame's texture to its opaque rectangle. The original texture is returned unchanged
    /// when there is no image, when the opaque area is under 2 pixels on a side, or when the
    /// rectangle already covers the whole image.
    /// </summary>
    private static Texture2D CropOpaque(MirFrame frame)
    {
        if (frame?.Texture == null)
        {
            return null;
        }

        var image = frame.Texture.GetImage();
        if (image == null || frame.OpaqueW < 2 || frame.OpaqueH < 2)
        {
            return frame.Texture;
        }

        if (frame.OpaqueX == 0 && frame.OpaqueY == 0 &&
            frame.OpaqueW == image.GetWidth() && frame.OpaqueH == image.GetHeight())
        {
            return frame.Texture;
        }

        // Each call makes a new ImageTexture; SocketGem's cache is what keeps it from being
        // rebuilt on every redraw.
        var cut = image.GetRegion(new Rect2I(frame.OpaqueX, frame.OpaqueY, frame.OpaqueW, frame.OpaqueH));
        return ImageTexture.CreateFromImage(cut);
    }

    /// <summary>
    /// The same box is used for all four states so hovering or pressing never changes a socket's
    /// look. A radius of 13 rounds the corners.
    /// </summary>
    private static void PaintSocket(Button button, Color fill, Color rim)
    {
        var box = new StyleBoxFlat { BgColor = fill, BorderColor = rim };
        box.SetBorderWidthAll(1);
        box.SetContentMarginAll(0);
        box.SetCornerRadiusAll(13);
        button.AddThemeStyleboxOverride("normal", box);
        button.AddThemeStyleboxOverride("hover", box);
        button.AddThemeStyleboxOverride("pressed", box);
        button.AddThemeStyleboxOverride("disabled", box);
    }

    private static Label Fact(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", 11);
        label.AddThemeColorOverride("font_color", UiSkin.Dim);
        return label;
    }

    /// <summary>
    /// Makes the meter text itself clickable; pressing it casts the spell through SpellCast, just
    /// like pressing a toggle's icon.
    /// </summary>
    private Button ToggleFact(int spellId, string text)
    {
        var button = new Button { Text = text };
        button.AddThemeFontSizeOverride("font_size", 11);
        button.AddThemeColorOverride("font_color", UiSkin.Gold);
        var flat = new StyleBoxEmpty();
        button.AddThemeStyleboxOverride("normal", flat);
        button.AddThemeStyleboxOverride("hover", flat);
        button.AddThemeStyleboxOverride("pressed", flat);
        button.AddThemeStyleboxOverride("focus", flat);
        button.Pressed += () =>
        {
            SpellCast?.Invoke(spellId);
        };
        return button;
    }

    /// <summary>
    /// Checked in order: passive, then toggle or stance, then buff_self. Any other spell gets a DPS
    /// line only if its Power or PowerPerLevel is positive; otherwise the meter is empty.
    /// </summary>
    private string SpellMeter(SpellRow spell, int level)
    {
        if (spell == null)
        {
            return "";
        }

        if (spell.Kernel == "passive")
        {
            return "PASSIVE";
        }

        if (spell.Kernel is "toggle" or "stance")
        {
            // Before any skill state exists, a toggle reads as ON and a stance as OFF. A skill
            // entry's Toggled value replaces that default.
            bool on = spell.Kernel != "stance";
            if (spellSkills.TryGetValue(spell.Id, out var toggled))
            {
                on = toggled.Toggled;
            }

            return on ? "TOGGLE: ON" : "TOGGLE: OFF";
        }

        if (spell.Kernel == "buff_self")
        {
            return "BUFF";
        }

        if (spell.Power <= 0 && spell.PowerPerLevel <= 0)
        {
            return "";
        }

        return "DPS: " + SpellDps(spell, level);
    }

    /// <summary>
    /// Adds three times the ranks of skills 1 and 62 to the single ranks of skills 2 and 91. For
    /// example, skill 1 at level 3 has rank 2, which adds 6.
    /// </summary>
    private int SkillAccuracy()
    {
        int total = SkillRank(1) * 3;

        total += SkillRank(2);
        total += SkillRank(62) * 3;
        total += SkillRank(91);
        return total;
    }

    /// <summary>
    /// A skill that is not learned, or has a level below 1, counts as rank 0.
    /// </summary>
    private int SkillRank(int id)
    {
        if (!spellSkills.TryGetValue(id, out var row) || row.Level < 1)
        {
            return 0;
        }

        return ClassicRank(row.Level);
    }

    /// <summary>
    /// Turns a level into a rank: the level minus one, kept between 0 and 3. Level 1 gives 0, level
    /// 4 gives 3, and level 7 also gives 3.
    /// </summary>
    private static int ClassicRank(int level)
    {
        int rank = level - 1;
        if (rank < 0)
        {
            rank = 0;
        }

        if (rank > 3)
        {
            rank = 3;
        }

        return rank;
    }

    // The spell's tip: its name, the element its hit carries, what it does, and what it gives
    // on the level learned. Empty parts leave no line.
    private string SpellBlurb(SpellRow spell)
    {
        // Uses the same level fallback as SpellLine, so the tooltip and the row agree.
        spellSkills.TryGetValue(spell.Id, out var skill);
        int skillLevel = skill?.Level is >= 1 ? skill.Level : 1;
        var lines = new List<string>
        {
            spell.Name, SpellTipButton.PrettyElement(HitElement(spell)), spell.Description,
            WarriorNow(spell, skillLevel), OtherNow(spell, skillLevel)
        };
        // FindAll drops null and empty parts, so a spell with no element or description has no
        // blank lines.
        return string.Join("\n", lines.FindAll(line => !string.IsNullOrEmpty(line)));
    }

    // The element of the hit a spell deals; none for one that strikes nothing: a heal, a
    // summon, a passive, a stance or a buff.
    private static string HitElement(SpellRow spell)
    {
        // A null kernel is treated as "" and falls through to Element. The "buff" prefix also
        // covers buff_self.
        string kernel = spell.Kernel ?? "";
        if (kernel is "heal" or "summon" or "passive" or "stance" || kernel.StartsWith("buff"))
        {
            return "";
        }

        return spell.Element ?? "";
    }

    // What a spell gives now, on this level's numbers.
    private static string OtherNow(SpellRow spell, int level)
    {
        if (spell == null)
        {
            return "";
        }

        // For example, SoulShield at level 3 gives magic defence +8+3*4 = +20.
        int rung = ClassicRank(level);
        // shownLevel counts levels from one, while rung counts them from zero; MagicShield at level 2
        // gives +20 defence and -30% damage taken.
        int shownLevel = level >= 1 ? level : 1;
        return spell.Name switch
        {
            "FatalSword" => $"Accuracy +{rung}. About one blow in ten hits harder.",
            "DoubleSlash" => $"Costs {2 + rung} mana a swing. The second hit is lighter.",
            "Haste" => $"Attack speed +{20 + 10 * rung}%.",
            "LightBody" => "Movement speed +15%.",
            "SwiftFeet" => "Movement speed +30%.",
            "MPEater" => "Some blows return mana.",
            "Hemorrhage" => "Some blows cut deeper and leave a bleed.",
            "MagicShield" => $"Defence and magic defence +{10 + shownLevel * 5}. Damage taken -{(rung + 2) * 10}%.",
            "MagicBooster" => "Damage dealt +15%.",
            "SoulShield" => $"Magic defence +{8 + shownLevel * 4}.",
            "BlessedArmour" => $"Defence +{8 + shownLevel * 4}.",
            "UltimateEnhancer" => "Damage dealt +10%.",
            "EnergyShield" => $"Defence and magic defence +{10 + shownLevel * 5}. Damage taken -{(rung + 2) * 10}%.",
            _ => ""
        };
    }

    /// <summary>
    /// Gives text only for warrior-class spells. For example, ShoulderDash at level 3 has rung 2,
    /// so it dashes 4 to 5 spaces, pushes 3 targets and costs 12 mana.
    /// </summary>
    private static string WarriorNow(SpellRow spell, int level)
    {
        if (spell == null || spell.ClassId != "warrior")
        {
            return "";
        }

        int rung = ClassicRank(level);
        // SlashingBurst at rung 3 shows (14000-12000)/1000 = 2s. Taunt's radius stops growing at
        // 3, because the rung is capped at 2.
        return spell.Name switch
        {
            "Fencing" => $"Accuracy +{rung * 3}",
            "Slaying" => $"Accuracy +{rung}. Blue strike +{8 + 4 * rung} power.",
            "Thrusting" => $"Rear hit {25 + 25 * rung}% of the blow.",
            "HalfMoon" => "Costs 3 mana a swing.",
            "CrossHalfMoon" => "Costs 6 mana a swing.",
            "ShoulderDash" => $"Dashes {2 + rung} to {3 + rung} spaces. Pushes {rung + 1} lower level {(rung == 0 ? "target" : "targets")}. Mana {4 + 4 * rung}.",
            "TwinDrakeBlade" => "Readies the next blow, which strikes twice. Mana 10. About one swing before it can be readied again.",
            "Entrapment" => $"Paralysis {2 + rung}s. Mana {15 + 3 * rung}. Straight line only.",
            "FlamingSword" => "Ready again after 10 seconds. Mana 7.",
            "LionRoar" => $"Paralysis {rung + 2}s. Mana {14 + 4 * rung}.",
            "BladeAvalanche" => $"Mana {14 + 4 * rung}. The far row hits at 60%.",
            "ProtectionField" => $"Defence for {45 + 15 * rung}s. Mana {23 + 6 * rung}.",
            "Rage" => $"Attack +{12 + 3 * rung}% for {18 + 6 * rung}s.",
            "CounterAttack" => "Answers the next hit. Ready again after 24 seconds.",
            "SlashingBurst" => $"Leap and cut. Ready again after {(14000 - 4000 * rung) / 1000f:0}s.",
            "Fury" => $"Attack speed up for {60 + 10 * rung}s.",
            "ImmortalSkin" => $"Defence up and attack down for {60 + rung}s.",
            "Taunt" => $"Radius {1 + Math.Min(rung, 2)}. Mana {12 + 3 * rung}.",
            "DefensiveStance" => "Damage dealt -30%. Nearby monsters attack you.",
            "AggressiveStance" => "Damage dealt +30%. Defence falls and attacks come faster.",
            "BattleCry" => $"Mana {22 + 10 * rung}. A wider, less certain taunt.",
            _ => "",
        };
    }

    // Power per second: the base plus the rise every level adds, on the level shown
    // (a level below one counts as one).
    private static int SpellDps(SpellRow spell, int level)
    {
        // Example: Power 20, PowerPerLevel 5 at level 3 gives 30. With CooldownMs 1500 that is
        // 30*1000/1500 = 20. Without a cooldown the power itself is returned.
        if (spell == null)
        {
            return 0;
        }

        if (level < 1)
        {
            level = 1;
        }

        int power = spell.Power + (level - 1) * spell.PowerPerLevel;
        if (power < 0)
        {
            power = 0;
        }

        if (spell.CooldownMs <= 0)
        {
            return power;
        }

        // Integer division rounds down, so a positive power that would show 0 is raised to 1.
        int per = power * 1000 / spell.CooldownMs;
        return power > 0 && per < 1 ? 1 : per;
    }

    // The catalogue's icon for a spell, read off the MagIcon sheet, or MagIcon2 when the
    // first is missing.
    private MirFrame SpellIcon(SpellRow spell)
    {
        if (spell == null || spell.Icon < 0)
        {
            return null;
        }

        // The sheet is opened the first time an icon is needed. If both files are missing it stays
        // null, and the next call tries both again. Each spell's icon is frame Icon*2.
        spellIcons ??= MirLib.Open("MagIcon.mir") ?? MirLib.Open("MagIcon2.mir");
        return CropSpellIcon(spellIcons?.Frame(spell.Icon * 2));
    }

    /// <summary>
    /// Frames whose opaque area is within 2 pixels of every edge are kept as they are. Other frames
    /// are cut to the opaque area and cached by their source texture.
    /// </summary>
    private MirFrame CropSpellIcon(MirFrame frame)
    {
        if (frame?.Texture == null || frame.OpaqueW < 2 || frame.OpaqueH < 2)
        {
            return frame;
        }

        int left = frame.OpaqueX;
        int top = frame.OpaqueY;
        int right = frame.Width - (frame.OpaqueX + frame.OpaqueW);
        int bottom = frame.Height - (frame.OpaqueY + frame.OpaqueH);
        if (left < 2 && top < 2 && right < 2 && bottom < 2)
        {
            return frame;
        }

        // A cached entry is reused only while its texture is still a live Godot object; otherwise
        // the frame is cut again.
        if (croppedSpellIcons.TryGetValue(frame.Texture, out MirFrame cached) &&
            GodotObject.IsInstanceValid(cached?.Texture))
        {
            return cached;
        }

        var image = frame.Texture.GetImage();
        if (image == null)
        {
            return frame;
        }

        var cut = image.GetRegion(new Rect2I(frame.OpaqueX, frame.OpaqueY, frame.OpaqueW, frame.OpaqueH));
        cached = new MirFrame
        {
            Texture = ImageTexture.CreateFromImage(cut),
            Width = frame.OpaqueW,
            Height = frame.OpaqueH,
            OpaqueW = frame.OpaqueW,
            OpaqueH = frame.OpaqueH
        };
        croppedSpellIcons[frame.Texture] = cached;
        return cached;
    }

    /// <summary>
    /// A linear search that returns the first spell with this id, or null if there is none.
    /// </summary>
    private SpellRow FindSpell(int id)
    {
        foreach (var s in spellBook)
        {
            if (s.Id == id)
            {
                return s;
            }
        }

        return null;
    }

    /// <summary>
    /// Any level other than 2, 3 or 4, including levels above 4, shows as "1".
    /// </summary>
    private static string RankLabel(int level) => level switch
    {
        4 => "Advanced",
        3 => "3",
        2 => "2",
        _ => "1",
    };

    // The class whose swings the reader shows, or "" for all of them.
    private string SpellClassFilter()
    {
        // A missing or hidden picker means no filter. Row 0, or a negative row when nothing is
        // selected, also means all classes; row n picks ClassIds[n-1].
        if (spellClassPick == null || !spellClassPick.Visible)
        {
            return "";
        }

        int row = spellClassPick.Selected;
        return row <= 0 || row > ClassIds.Length ? "" : ClassIds[row - 1];
    }

    // The gem tier's roman numeral.
    private static string Tier(int tier) => tier switch
    {
        1 => "I",
        2 => "II",
        _ => "III",
    };

    // Keys the game itself uses, which a window may not take.
    private static bool IsReserved(Key key)
    {
        // Number keys 1 to 6, movement, menu and confirm keys cannot be bound to a window.
        return key is Key.Space
            or (>= Key.Key1 and <= Key.Key6)
            or Key.A or Key.B or Key.D or Key.E or Key.M or Key.W
            or Key.Escape or Key.Tab or Key.Enter or Key.KpEnter
            or Key.Left or Key.Up or Key.Right or Key.Down;
    }

    /// <summary>
    /// Removes the "Key" prefix, so Key1 shows as "1". Key.None shows as a dash.
    /// </summary>
    private static string KeyName(Key key)
    {
        if (key == Key.None)
        {
            return "—";
        }

        string name = key.ToString();
        return name.StartsWith("Key") ? name[3..] : name;
    }

    /// <summary>
    /// Each window's default key is used when nothing valid is stored for it.
    /// </summary>
    private void LoadWindowBinds(ConfigFile cfg)
    {
        ApplyWindowBind(cfg, "character", Key.C);
        ApplyWindowBind(cfg, "inventory", Key.I);
        ApplyWindowBind(cfg, "spells", Key.S);
        ApplyWindowBind(cfg, "group", Key.P);
        ApplyWindowBind(cfg, "guild", Key.G);
        ApplyWindowBind(cfg, "friends", Key.F);
        ApplyWindowBind(cfg, "quests", Key.Q);
    }

    // A stored key that the game reserves falls back to the window's default.
    private void ApplyWindowBind(ConfigFile cfg, string id, Key fallback)
    {
        // A missing entry takes the default. A stored value that IsReserved rejects is also
        // replaced by the default.
        if (!cfg.HasSectionKey("windowbind", id))
        {
            windowKeys[id] = fallback;
            return;
        }

        var key = (Key)cfg.GetValue("windowbind", id, (int)fallback).AsInt32();
        windowKeys[id] = IsReserved(key) ? fallback : key;
    }

    /// <summary>
    /// Only slot keys without a modifier are cleared when they match a window key. For example, a
    /// slot bound to C with Mod 1 keeps its key.
    /// </summary>
    private void ClearSpellKeysUsedByWindows()
    {
        for (int i = 0; i < actions.Length; i++)
        {
            if (actions[i].Mod == 0 && actions[i].Key != Key.None)
            {
                foreach (var windowKey in windowKeys.Values)
                {
                    if (windowKey == actions[i].Key)
                    {
                        actions[i].Key = Key.None;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns early if the file cannot be loaded. Window binds load next, even when the bar was
    /// never saved; the "ready" flag guards the slot data, and without it the current slots are
    /// left as they are.
    /// </summary>
    private void LoadBar()
    {
        var config = new ConfigFile();
        if (config.Load("user://ui_layout.cfg") != Error.Ok)
        {
            return;
        }

        LoadWindowBinds(config);
        if (!config.HasSectionKey("barbind", "ready"))
        {
            return;
        }

        for (int i = 0; i < actions.Length; i++)
        {
            actions[i].SpellId = config.GetValue("barbind", $"spell{i}", 0).AsInt32();
            // Default keys run F1 to F9 and repeat for each group of nine slots, with Mod set to
            // the group number. Slot 10 therefore defaults to F2 with Mod 1.
            int defaultKey = (int)Key.F1 + i % 9;
            actions[i].Key = (Key)config.GetValue("barbind", $"key{i}", defaultKey).AsInt32();
            actions[i].Mod = config.GetValue("barbind", $"mod{i}", i / 9).AsInt32();
            // A stored number key from 1 to 6 is cleared, since IsReserved treats those keys as
            // the game's own.
            if (actions[i].Key is >= Key.Key1 and <= Key.Key6)
            {
                actions[i].Key = Key.None;
            }
        }

        barReady = true;
        // Clashes are cleared only after both window keys and slot keys are loaded.
        ClearSpellKeysUsedByWindows();
        // The bar count is kept between 1 and 3. The toggles are set without emitting signals, so
        // their press handlers do not fire during loading.
        barsShown = Mathf.Clamp(config.GetValue("barbind", "bars", 1).AsInt32(), 1, 3);
        bar2Toggle?.SetPressedNoSignal(barsShown >= 2);
        bar3Toggle?.SetPressedNoSignal(barsShown >= 3);
        PlaceSkillRows();
    }

    private void SaveBar()
    {
        var config = new ConfigFile();
        // The load result is ignored: if the file is missing, writing starts from empty, and if it
        // exists, its other sections are kept.
        config.Load("user://ui_layout.cfg");
        config.SetValue("barbind", "ready", true);
        config.SetValue("barbind", "bars", barsShown);
        config.SetValue("windowbind", "character", (int)windowKeys["character"]);
        config.SetValue("windowbind", "inventory", (int)windowKeys["inventory"]);
        config.SetValue("windowbind", "spells", (int)windowKeys["spells"]);
        config.SetValue("windowbind", "group", (int)windowKeys["group"]);
        config.SetValue("windowbind", "guild", (int)windowKeys["guild"]);
        config.SetValue("windowbind", "friends", (int)windowKeys["friends"]);
        if (windowKeys.TryGetValue("quests", out var quests))
        {
            config.SetValue("windowbind", "quests", (int)quests);
        }

        for (int i = 0; i < actions.Length; i++)
        {
            config.SetValue("barbind", $"spell{i}", actions[i].SpellId);
            config.SetValue("barbind", $"key{i}", (int)actions[i].Key);
            config.SetValue("barbind", $"mod{i}", actions[i].Mod);
        }

        config.Save("user://ui_layout.cfg");
        // Every save also sends the bar through PushActionBar when this client owns it.
        PushActionBar();
    }

    /// <summary>
    /// The given ids fill the slots by position. Slots past the end of the list are cleared, and
    /// extra ids are ignored. Keys are left unchanged. Marking the bar as owned lets later changes
    /// be pushed back.
    /// </summary>
    public void ApplyActionBar(IList<int> spells)
    {
        if (spells == null)
        {
            return;
        }

        for (int i = 0; i < actions.Length; i++)
        {
            actions[i].SpellId = i < spells.Count ? spells[i] : 0;
        }

        barReady = true;
        barOwned = true;
        RefreshBar();
    }

    public void ClaimActionBar()
    {
        barOwned = true;
        PushActionBar();
    }

    /// <summary>
    /// Does nothing until the bar is owned. When it is, it sends a fresh array of the slot spell
    /// ids through BarChanged.
    /// </summary>
    public void PushActionBar()
    {
        if (!barOwned)
        {
            return;
        }

        var spells = new int[actions.Length];
        for (int i = 0; i < actions.Length; i++)
        {
            spells[i] = actions[i].SpellId;
        }

        BarChanged?.Invoke(spells);
    }

    /// <summary>
    /// Levels below 1 are shown as 1.
    /// </summary>
    public void SetProgress(int level, int xp, int xpToNext)
    {
        if (level < 1)
        {
            level = 1;
        }

        // The level is stored and the carry caps follow it even when there is no label to update;
        // bag, class and data changes weigh again on their own.
        if (level != playerLevel)
        {
            playerLevel = level;
            RefreshCarry();
        }
        if (levelLabel == null)
        {
            return;
        }

        levelLabel.Text = level.ToString();
        // For example, 30 of 120 experience gives a share of 0.25, shown as 25%. When xpToNext is
        // 0 or less, the share is 0 and only the percentage appears.
        float share = xpToNext <= 0 ? 0 : Mathf.Clamp((float)xp / xpToNext, 0f, 1f);
        int filled = Mathf.RoundToInt(share * 100f);
        string words = xpToNext > 0 ? $"Level {level}\n{filled}%    {xp} / {xpToNext}" : $"Level {level}\n{filled}%";
        levelLabel.TooltipText = words;
        if (levelMedal != null)
        {
            levelMedal.TooltipText = words;
        }

        if (expMeter != null)
        {
            expMeter.Ratio = share;
            expMeter.TooltipText = words;
        }
    }

    // Shows the stack under the cursor as a row of cards that follows the mouse.
    public void ShowGround(List<ItemFact> facts, List<Texture2D> icons)
    {
        // Nothing to show, or a hidden play layer, hides the row instead.
        if (play == null || !play.Visible || facts == null || facts.Count == 0)
        {
            HideGround();
            return;
        }

        // The row is created once, and its cards are reused from then on. When fewer items are
        // shown, the extra cards are hidden rather than removed.
        if (groundRow == null)
        {
            groundRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false, ZIndex = 95 };
            groundRow.AddThemeConstantOverride("separation", 8);
            play.AddChild(groundRow);
        }

        while (groundCards.Count < facts.Count)
        {
            var card = new ItemCard { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 95 };
            groundCards.Add(card);
            groundRow.AddChild(card);
        }

        for (int i = 0; i < groundCards.Count; i++)
        {
            bool used = i < facts.Count;
            groundCards[i].Visible = used;
            if (!used)
            {
                continue;
            }

            Texture2D icon = icons != null && i < icons.Count ? icons[i] : null;

            groundCards[i].Present(facts[i], icon);
        }

        groundRow.Visible = true;
        // Moving the row to the last child makes it draw above the other children of play.
        play.MoveChild(groundRow, play.GetChildCount() - 1);

        // The row hangs off the cursor and is kept inside the screen.
        Vector2 screen = GetViewport().GetVisibleRect().Size;
        Vector2 mouse = GetViewport().GetMousePosition();
        // ResetSize lets the row shrink to fit fewer cards. The measured size is applied only if
        // both sides are over 8 pixels.
        groundRow.ResetSize();
        Vector2 size = groundRow.GetCombinedMinimumSize();
        if (size.X > 8f && size.Y > 8f)
        {
            groundRow.Size = size;
        }

        // Example: on a 1280-wide screen, with the mouse at x 1200 and a 300-wide row, 1216+300 is
        // past 1272, so the row moves to max(8, 1200-300-14) = 886.
        Vector2 at = mouse + new Vector2(16, 18);
        if (at.X + groundRow.Size.X > screen.X - 8f)
        {
            at.X = Mathf.Max(8f, mouse.X - groundRow.Size.X - 14f);
        }

        // Near the bottom edge the row is lifted to end 8 pixels above the bottom, but it never
        // goes above y = 8.
        if (at.Y + groundRow.Size.Y > screen.Y - 8f)
        {
            at.Y = Mathf.Max(8f, screen.Y - groundRow.Size.Y - 8f);
        }

        groundRow.Position = at;
    }

    public void HideGround()
    {
        if (groundRow != null)
        {
            groundRow.Visible = false;
        }
    }
}
