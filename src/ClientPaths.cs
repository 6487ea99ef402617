using System.IO;
using Godot;

namespace MirNext;

/// <summary>Where this build's game files live (GameData, assets) — beside a game export, never another install's.</summary>
public static class ClientPaths
{
    public static string InstallRoot()
    {
        // In the editor the project folder is the root, because the executable is the editor's
        // own.
        if (OS.HasFeature("editor"))
        {
            var editorRoot = ProjectSettings.GlobalizePath("res://");
            if (!string.IsNullOrWhiteSpace(editorRoot)) return editorRoot.TrimEnd('\\', '/');
        }

        var exeDir = Path.GetDirectoryName(OS.GetExecutablePath());
        // macOS: executable is in Contents/MacOS; pak lives in Contents/Resources — path differs from Windows/Linux.
        if (OS.GetName() == "macOS" && !string.IsNullOrEmpty(exeDir))
        {
            var resources = Path.GetFullPath(Path.Combine(exeDir, "..", "Resources"));
            // This counts only when the pack is really there; otherwise the general fallbacks
            // below decide.
            if (File.Exists(Path.Combine(resources, "MirNext.pck"))) return resources;
        }

        // In an export this globalises to the executable's folder; the current directory is used
        // only when even the executable path has no folder.
        var projectRoot = ProjectSettings.GlobalizePath("res://");
        if (!string.IsNullOrWhiteSpace(projectRoot)) return projectRoot.TrimEnd('\\', '/');
        return string.IsNullOrEmpty(exeDir) ? Directory.GetCurrentDirectory() : exeDir;
    }
}
