using System.IO;
using PremiereCommandCenter.Helper.Licenses;

namespace PremiereCommandCenter.Helper.Logging;

/// <summary>The Hub's log (logs\hub.log): one timestamped line per entry. Writing never throws.</summary>
public static class Log
{
    public static string Folder => Paths.Logs;
    public static string FilePath => Path.Combine(Folder, "hub.log");

    // Setup, the Hub window and background work can all log at once.
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    /// <summary>Also reports the failure; ReportErrorAsync honours the error-reports switch and its caps.</summary>
    public static void Error(string message, Exception ex)
    {
        Write("ERROR", message + ": " + ex);
        // Not awaited: logging must not wait on the network.
        _ = Task.Run(() => ServerLicenses.ReportErrorAsync(message, ex.Message, ex.ToString(),
            ServerLicenses.FastBarVersion() ?? "", ""));
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch { /* a log that can't be written is no reason to fail */ }
    }
}
