using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;
using PremiereCommandCenter.Helper.Licenses;
using PremiereCommandCenter.Helper.Logging;
using PremiereCommandCenter.Helper.Settings;

namespace PremiereCommandCenter.Helper.Setup;

/// <summary>Puts IxreVik Hub and the FastBar plugin in place, and takes them off again.</summary>
public static class Installer
{
    /// <summary>The Hub version this exe carries.</summary>
    public static string Version => AppInfo.Version;

    /// <summary>Where the installed Hub lives; licences, logs and the account stay one level up.</summary>
    public static string InstallDir { get; } = Path.Combine(Paths.Hub, "app");

    private static string PluginDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Adobe", "UXP", "Plugins", "External", "com.fastbar.premiere");

    /// <summary>Plugin: download and install FastBar. Hub: put this exe in place (in Folder when
    /// given). Autostart: start that exe with Windows.</summary>
    public sealed record Options(bool Plugin, bool Hub, bool Autostart, string? Folder);

    /// <summary>Setup installs the Hub; FastBar comes from the Hub once a licence is active.</summary>
    public static Options Defaults { get; } = new(false, true, true, null);

    public static async Task InstallAsync(Options options, IProgress<(int, string)> progress)
    {
        var exe = Path.Combine(options.Folder ?? InstallDir, AppInfo.HelperExeNames[0]);
        if (options.Hub)
        {
            progress.Report((10, "Closing IxreVik Hub…"));
            EndOtherHelpers();
            progress.Report((30, "Copying IxreVik Hub…"));
            PlaceHub(exe);
        }
        if (options.Autostart)
        {
            progress.Report((50, "Starting IxreVik Hub with Windows…"));
            Autostart.Set(true, exe);
        }
        if (options.Plugin)
        {
            progress.Report((60, "Downloading FastBar…"));
            var (version, zip) = await ServerLicenses.DownloadPluginAsync();
            progress.Report((85, $"Installing FastBar {version}…"));
            PlacePlugin(zip);
        }
        progress.Report((100, "Done."));
    }

    private static void PlaceHub(string exe)
    {
        var self = Environment.ProcessPath ?? Application.ExecutablePath;
        var folder = Path.GetDirectoryName(exe)!;
        try
        {
            // The Hub updating from its own folder is already in place.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(folder);
                File.Copy(self, exe, overwrite: true);
            }
            var old = Path.Combine(folder, AppInfo.HelperExeNames[1]);
            if (File.Exists(old)) File.Delete(old);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new IOException($"IxreVik Hub couldn't be copied to {folder}: {e.Message}", e);
        }
        Log.Info($"IxreVik Hub {Version} installed in {folder}");
    }

    /// <summary>The downloaded zip replaces whatever the plugin folder held.</summary>
    internal static void PlacePlugin(byte[] zip)
    {
        if (Directory.Exists(PluginDir)) Directory.Delete(PluginDir, recursive: true);
        Directory.CreateDirectory(PluginDir);
        using (var archive = new ZipArchive(new MemoryStream(zip)))
            archive.ExtractToDirectory(PluginDir);
        Log.Info($"FastBar {InstalledPluginVersion()} installed in {PluginDir}");
    }

    /// <summary>The installed plugin's version from its manifest; null when none is installed.</summary>
    public static string? InstalledPluginVersion()
    {
        var manifest = Path.Combine(PluginDir, "manifest.json");
        return File.Exists(manifest) ? (string?)JsonNode.Parse(File.ReadAllText(manifest))?["version"] : null;
    }

    /// <summary>Takes the plugin off; with removeSettings its data goes too. True when a plugin was
    /// there and is gone.</summary>
    public static bool UninstallPlugin(bool removeSettings)
    {
        bool had = Directory.Exists(PluginDir);
        if (had) Directory.Delete(PluginDir, recursive: true);
        if (removeSettings && Directory.Exists(Paths.FastBar)) Directory.Delete(Paths.FastBar, recursive: true);
        Log.Info($"FastBar plugin removed: {had}; settings removed: {removeSettings}");
        return had && !Directory.Exists(PluginDir);
    }

    /// <summary>Removes the plugin, the Run entry and the Hub's program files; licences, logs and the
    /// account session stay. Returns one sentence for the person.</summary>
    public static string Uninstall(bool removeSettings)
    {
        EndOtherHelpers();
        bool plugin = UninstallPlugin(removeSettings);
        Autostart.Set(false);
        bool hub = Directory.Exists(InstallDir);
        if (hub) Directory.Delete(InstallDir, recursive: true);
        if (removeSettings)
            foreach (var old in Paths.Old.Where(Directory.Exists)) Directory.Delete(old, recursive: true);
        var removed = hub && plugin ? "IxreVik Hub and the FastBar plugin were"
            : hub ? "IxreVik Hub was" : plugin ? "The FastBar plugin was" : "Nothing installed was found, so nothing was";
        var summary = $"{removed} removed, and your settings were {(removeSettings ? "removed too" : "kept")}.";
        Log.Info(summary);
        return summary;
    }

    /// <summary>Whether Premiere Pro runs, by the process names in helper.json.</summary>
    public static bool PremiereRunning() =>
        HelperSettings.Load().PremiereProcessNames.Any(name =>
        {
            var running = Process.GetProcessesByName(name);
            foreach (var p in running) p.Dispose();
            return running.Length > 0;
        });

    // Other Hubs would hold the exe open or come back with the old version.
    private static void EndOtherHelpers()
    {
        int self = Environment.ProcessId;
        foreach (var p in Process.GetProcessesByName(AppInfo.HelperProcessName)
                     .Concat(Process.GetProcessesByName(AppInfo.OldHelperProcessName)))
            using (p)
            {
                if (p.Id == self) continue;
                try { p.Kill(); p.WaitForExit(5000); }
                catch (Exception e) { Log.Warn($"Could not end process {p.Id}: {e.Message}"); }
            }
    }
}
