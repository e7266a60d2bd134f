/*
 * Reads and writes one string value under the current user's Run key. Set writes the quoted exe
 * path followed by --autostart, or deletes the value. IsEnabled checks whether the stored command
 * names this exe's file, and Command returns the raw value or an empty string.
 */
using Microsoft.Win32;

namespace PremiereCommandCenter.Helper.Settings;

/// <summary>
/// The per-user Run entry that starts the helper with Windows.
/// </summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "FastBarHelper";

    private static string ExePath => Environment.ProcessPath ?? Application.ExecutablePath;

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key, a missing value or a non-string value reads as disabled.
            if (key?.GetValue(ValueName) is not string v) return false;
            // Any entry naming this exe's file counts, with or without --autostart.
            return v.Contains(Path.GetFileName(ExePath), StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string Command
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) as string ?? "";
        }
    }

    public static void Set(bool enabled, string? exePath = null)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // CreateSubKey opens the key or creates it, so enabling works even when the Run key is
            // absent; removing a value that is already missing raises no error.
            if (enabled)
                key.SetValue(ValueName, $"\"{exePath ?? ExePath}\" --autostart");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            Logging.Log.Info($"Start with Windows: {enabled}");
        }
        catch (Exception ex)
        {
            Logging.Log.Error("Could not change autostart", ex);
        }
    }
}
