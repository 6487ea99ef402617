using Godot;

namespace MirNext;

/// <summary>
/// How solid the panel wallpapers read, plus the click-to-run preference. Persisted in
/// user://ui_look.cfg.
/// </summary>
public static class UiLook
{
    private static bool loaded;
    private static float panelOpacity = 0.78f;

    public static event System.Action Changed;

    /// <summary>
    /// Reading loads the file on first use, so reads before an explicit Load still see saved
    /// values.
    /// </summary>
    public static float PanelOpacity { get { Load(); return panelOpacity; } }

    public static void Load()
    {
        if (loaded) return;
        loaded = true;
        var cfg = new ConfigFile();
        if (cfg.Load("user://ui_look.cfg") != Error.Ok) return;
        // Saved values are clamped as well, so a hand-edited file cannot go below 0.35 or above 1.
        panelOpacity = Mathf.Clamp((float)cfg.GetValue("look", "panel_opacity", 0.78f), 0.35f, 1f);
        approachRun = (bool)cfg.GetValue("look", "approach_run", true);
    }

    public static void SetPanelOpacity(float value)
    {
        Load();
        var clamped = Mathf.Clamp(value, 0.35f, 1f);
        // Approximate compare, so tiny slider jitter does not rewrite the file or fire Changed.
        if (Mathf.IsEqualApprox(panelOpacity, clamped)) return;
        panelOpacity = clamped;
        Commit();
        // Changed fires only for opacity; switching ApproachRun saves the file but tells nobody.
        Changed?.Invoke();
    }

    private static bool approachRun = true;
    // Running to where you're clicking, even onto a target that's out of reach yet.
    // On by default; off restores the plain have-to-be-in-reach-first behaviour.
    public static bool ApproachRun { get { Load(); return approachRun; } }

    public static void SetApproachRun(bool on)
    {
        Load();
        if (approachRun == on) return;
        approachRun = on;
        Commit();
    }

    private static void Commit()
    {
        var cfg = new ConfigFile();
        cfg.SetValue("look", "panel_opacity", panelOpacity);
        cfg.SetValue("look", "approach_run", approachRun);
        // Both keys are always written together, so saving one setting also stores the current
        // value of the other.
        cfg.Save("user://ui_look.cfg");
    }
}
