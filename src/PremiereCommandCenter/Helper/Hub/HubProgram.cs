using System.Diagnostics;
using System.IO;
using PremiereCommandCenter.Helper.Licenses;
using PremiereCommandCenter.Helper.Logging;
using PremiereCommandCenter.Helper.Setup;

namespace PremiereCommandCenter.Helper.Hub;

/// <summary>The Hub's own start: the window, or with --autostart the quiet update check.</summary>
internal static class HubProgram
{
    public static int Run(string[] args)
    {
        if (args.Contains("--autostart"))
        {
            CheckPluginUpdate();
            return 0;
        }
        int i = Array.IndexOf(args, "--hub");
        var page = i >= 0 && i + 1 < args.Length ? args[i + 1] : "products";
        Application.Run(new HubForm(HubForm.Pages.Contains(page) ? page : "products"));
        return 0;
    }

    /// <summary>Starts the installed Hub (this exe when none is installed) as its own process.</summary>
    public static void Launch(string? page = null)
    {
        var installed = Path.Combine(Installer.InstallDir, AppInfo.HelperExeNames[0]);
        var psi = new ProcessStartInfo(File.Exists(installed) ? installed : Environment.ProcessPath ?? Application.ExecutablePath)
        {
            UseShellExecute = false,
        };
        psi.ArgumentList.Add("--hub");
        if (page is not null) psi.ArgumentList.Add(page);
        Process.Start(psi)?.Dispose();
    }

    // With Windows: when FastBar may update itself and the server has another version, the
    // background worker (--update-plugin --quiet) does it.
    private static void CheckPluginUpdate()
    {
        var installed = Installer.InstalledPluginVersion();
        if (!ServerLicenses.AutoUpdate("fastbar") || installed is null) return;
        var latest = ServerLicenses.LatestPluginAsync().GetAwaiter().GetResult();
        if (latest is null || HubBridge.CompareVersions(latest.Version, installed) == 0) return;
        Log.Info($"FastBar {latest.Version} is out (installed: {installed}); updating in the background");
        var psi = new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath) { UseShellExecute = false };
        psi.ArgumentList.Add("--update-plugin");
        psi.ArgumentList.Add("--quiet");
        Process.Start(psi)?.Dispose();
    }
}
