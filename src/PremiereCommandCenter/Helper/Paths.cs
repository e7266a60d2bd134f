using System.IO;

namespace PremiereCommandCenter.Helper;

/// <summary>
/// Folder layout: FastBar's data (helper.json) in %APPDATA%\FastBar, the shared
/// IxreVik Hub folder in %LOCALAPPDATA%\FastEdit Hub with its logs in logs\.
/// <see cref="Old"/> lists the roots of earlier installs.
/// </summary>
public static class Paths
{
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    private static string OldFastBar => Path.Combine(Local, "FastBar");
    private static string OldRoaming => Path.Combine(Roaming, "PremiereCommandCenter");
    private static string OldFastHub => Path.Combine(Local, "FastHub");

    // Roots of earlier installs.
    public static string[] Old { get; } = {
        Path.Combine(Local, "FastBar"),
        Path.Combine(Local, "PremiereCommandCenter"),
        Path.Combine(Roaming, "PremiereCommandCenter"),
        Path.Combine(Local, "FastHub"),
    };

    public static string FastBar { get; } = Path.Combine(Roaming, "FastBar");
    public static string Hub { get; } = Path.Combine(Local, "IxreVik Hub");
    public static string Logs { get; } = Path.Combine(Hub, "logs");

    // Carries the license caches and helper.json over from the old roots once
    // (an existing target is never overwritten), then deletes obsolete tool folders.
    public static void Migrate()
    {
        // OldFastHub comes first, so its files win over OldFastBar's because Carry never
        // overwrites.
        foreach (var from in new[] { OldFastHub, OldFastBar })
        {
            Carry(Path.Combine(from, "licenses.json"), Path.Combine(Hub, "licenses.json"));
            Carry(Path.Combine(from, "license-server.json"), Path.Combine(Hub, "license-server.json"));
        }
        Carry(Path.Combine(OldRoaming, "helper.json"), Path.Combine(FastBar, "helper.json"));
        // Obsolete model folders under tools.
        foreach (var modelDir in new[] { "spleeter", "spleeter4", "umxhq" })
            try { var junk = Path.Combine(Hub, "tools", modelDir); if (Directory.Exists(junk)) Directory.Delete(junk, true); } catch { /* optional cache dir; missing or in use is fine */ }
    }

    private static void Carry(string from, string to)
    {
        try
        {
            // Copy, never move: the old file stays, and a target that already exists is kept.
            if (!File.Exists(from) || File.Exists(to)) return;
            // The new root may not exist yet on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to);
        }
        catch { /* best effort */ }
    }
}
