using System.IO;
using System.Text.Json;

namespace PremiereCommandCenter.Helper.Settings;

/// <summary>The helper's persisted settings (helper.json).</summary>
public sealed class HelperSettings
{
    /// <summary>
    /// Written when helper.json is missing, unreadable or lacks a port, so a first run and a
    /// corrupt file both listen on the same port.
    /// </summary>
    public const int DefaultPort = 47821;

    static string FilePath => Path.Combine(Folder, "helper.json");

    public static string Folder { get; } = Paths.FastBar;

    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public int Port { get; set; } = DefaultPort;

    /// <summary>Terminate running actions and drop further triggers.</summary>
    public bool Paused { get; set; }

    public bool EnableKeyboardHook { get; set; }

    /// <summary>Process names that count as "Premiere is in front".</summary>
    public List<string> PremiereProcessNames { get; set; } = ["Adobe Premiere Pro"];

    /// <summary>While a plain key (no modifier) is held, don't fire.</summary>
    public bool SkipPlainKeysWhileTyping { get; set; } = true;

    public bool FirstRunDone { get; set; }

    /// <summary>
    /// Never throws: a missing file, bad JSON or a literal null all yield defaults, so startup
    /// cannot fail on settings.
    /// </summary>
    public static HelperSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<HelperSettings>(File.ReadAllText(FilePath), JsonOptions)
                       ?? new HelperSettings();
        }
        catch (Exception ex)
        {
            Logging.Log.Warn($"helper.json unreadable, using defaults: {ex.Message}");
        }
        return new HelperSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Serializes every public property, including FirstRunDone and Paused, so a partial
            // object here overwrites the whole file.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception ex)
        {
            Logging.Log.Error("Could not save helper.json", ex);
        }
    }

    /// <summary>Fresh connection token.</summary>
    public static string NewToken() =>
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    static string IpcFilePath => Path.Combine(Folder, "ipc.json");

    /// <summary>
    /// Empty until WriteIpcFile runs; SyncPluginIpcFiles treats empty as "nothing published yet"
    /// and writes nothing.
    /// </summary>
    static string _ipcJson = "";

    /// <summary>Publishes the port/token for the panels.</summary>
    public static void WriteIpcFile(int port, string token, string version)
    {
        // The folder must exist before the write, because WriteAllText does not create
        // directories.
        Directory.CreateDirectory(Folder);
        // The process id lets a panel tell whether the published token belongs to a helper that is
        // still running.
        _ipcJson = JsonSerializer.Serialize(new { port, token, pid = Environment.ProcessId, version, v = 1 }, JsonOptions);
        File.WriteAllText(IpcFilePath, _ipcJson);
        // Mirrors to the panels right away; plugins installed later are caught by the timer-driven
        // sync.
        SyncPluginIpcFiles();
    }

    /// <summary>
    /// Every FastBar Premiere panel's write-allowed folder
    /// (%APPDATA%\Adobe\UXP\PluginsStorage\PPRO\...\com.fastbar.premiere\PluginData\).
    /// The plugin folders are discovered instead of hard-coded.
    /// </summary>
    static IEnumerable<string> PluginDataFolders()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "Adobe", "UXP", "PluginsStorage", "PPRO");
        if (!Directory.Exists(root)) yield break;
        // Two levels are walked, each profile folder then each plugin folder, because neither name
        // is fixed.
        foreach (var profile in Directory.EnumerateDirectories(root))
            foreach (var plugin in Directory.EnumerateDirectories(profile))
            {
                var data = Path.Combine(plugin, "com.fastbar.premiere", "PluginData");
                if (Directory.Exists(data)) yield return data;
            }
    }

    /// <summary>Newly installed plugins have no PluginData folder until next launch — sync from a timer.</summary>
    public static void SyncPluginIpcFiles()
    {
        if (_ipcJson.Length == 0) return;
        foreach (var data in PluginDataFolders())
        {
            var p = Path.Combine(data, "ipc.json");
            try
            {
                // Compares the text before writing, so a timer firing repeatedly causes no write
                // and no log line once the mirror matches.
                if (!File.Exists(p) || File.ReadAllText(p) != _ipcJson)
                {
                    File.WriteAllText(p, _ipcJson);
                    Logging.Log.Info($"Connection info written to {data}");
                }
            }
            catch (Exception ex) { Logging.Log.Warn($"Could not write {p}: {ex.Message}"); }
        }
    }

    /// <summary>Remove the mirrors on quit so a panel can't restore a stale token.</summary>
    public static void DeleteIpcFile()
    {
        // The helper's own ipc.json is appended last; each delete is isolated so one locked file
        // doesn't stop the rest.
        foreach (var p in PluginDataFolders().Select(f => Path.Combine(f, "ipc.json")).Append(IpcFilePath))
            try { if (File.Exists(p)) File.Delete(p); } catch { }
    }
}
