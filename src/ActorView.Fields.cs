using System.Collections.Generic;
using Godot;

namespace MirNext;

public partial class ActorView : Node2D
{
    public enum Pose { None, Attack, Struck, Die, Spell, Shove }

    /// "player", "npc", "mob", "summon", "dummy" or "item".
    public string Kind { get; private set; } = "";
    public string ClassId { get; private set; } = "";
    public int MaxHp { get; private set; }
    public string RawName { get; private set; } = "";

    // the art name: a monster's library, "npc/N" for townsfolk art N
    private string spriteKey = "";
    private string shownGrade = "", shownAilment = "", shownName = "";
    private string questKind = "";
    private string armourId = "00";
    // the heading a readied or landing strike faces; -1 = none
    private int strikeDir = -1;
    // the library action of the last swing, and a swing queued for the step's end (-1 = none)
    private int attackAction, queuedAttackDir = -1, pendingAction = ActAttack;
    // ms per townsfolk frame
    private int npcInterval = 450;
    private int facingBeforeStep;
    private float poseLimit, castPoseSeconds = SpellFx.CastSeconds;
    private float moveSeconds = 0.6f, walkPace = 1f;
    private readonly Queue<Vector2I> dashLeft = new();
    private readonly Queue<Vector2> dashWorld = new();
}

/// <summary>
/// The timed marks a body carries (poison, bleed, burn, cold, shock): one EffectLayer per body
/// condition in the ailment tag, painted over the body each tick.
/// </summary>
public partial class AfflictionRig : Node2D
{
    private readonly Dictionary<string, EffectLayer> layers = new();
    private string shown = "";

    public void Tick(string ailment, bool suppressed, Sprite2D? body)
    {
        string tag = suppressed ? "" : ailment;
        if (tag != shown)
        {
            shown = tag;
            var want = new List<string>(AuraLook.Visuals(tag).Split(',', System.StringSplitOptions.RemoveEmptyEntries));
            foreach (var name in new List<string>(layers.Keys))
                if (!want.Contains(name)) { layers[name].QueueFree(); layers.Remove(name); }
            foreach (var name in want)
                if (!layers.ContainsKey(name)) AddChild(layers[name] = new EffectLayer(name));
        }
        float time = Time.GetTicksMsec() / 1000f;
        foreach (var layer in layers.Values) layer.Paint(time, body, this);
    }
}
