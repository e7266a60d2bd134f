/*
 * Holds the helper's mutex, quit-event, process and exe names, current and older, plus its version
 * text taken from the entry assembly or, failing that, this one.
 */
using System.Reflection;

namespace PremiereCommandCenter.Helper;

public static class AppInfo
{
    // Session-local names.
    public const string HelperMutexName = @"Local\PremiereCommandCenter.Helper";
    public const string HelperQuitEventName = @"Local\PremiereCommandCenter.Helper.Quit";
    public const string HelperProcessName = "IxreVikHelper";      // current name
    public const string OldHelperProcessName = "FastBarHelper";    // older name
    public static readonly string Version = VersionText((Assembly.GetEntryAssembly()
        ?? typeof(AppInfo).Assembly).GetName().Version);

    private static string VersionText(Version? v) =>
        v is null ? "0.1.0" : v.Revision > 0 ? v.ToString(4) : v.ToString(3);
    public static readonly string[] HelperExeNames = { "IxreVikHelper.exe", "FastBarHelper.exe" };
}
