using System.Diagnostics;
using System.IO;
using PremiereCommandCenter.Helper.Hub;
using PremiereCommandCenter.Helper.Licenses;
using PremiereCommandCenter.Helper.Logging;
using PremiereCommandCenter.Helper.Setup;

namespace PremiereCommandCenter.Helper;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The license client reads the installed FastBar version through this.
        ServerLicenses.FastBarVersion = () => Installer.InstalledPluginVersion();
        // Runs first so the old caches are in the new folders before setup, update or the Hub
        // reads them.
        Paths.Migrate();
        bool silent = args.Contains("--silent");

        // The exe's own name decides between setup and the Hub further down.
        string procName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");

        // Handled before the other switches so rendering never installs or starts anything.
        if (args.Length is 2 or 3 && args[0] == "--render-setup")
        {
            SetupForm.RenderToPng(args[1], args.Length == 3 ? args[2] : null);
            return 0;
        }
        if (args.Contains("--uninstall")) return RunUninstall(silent, args.Contains("--keep-settings"));
        // In-app IxreVik Hub update: started with --update <hub PID>.
        if (args.Contains("--update")) return RunUpdate(args);
        // --update-plugin: the Hub's "Update" button. --quiet keeps the background
        // worker from opening the Hub on failure.
        if (args.Contains("--update-plugin"))
            return RunPluginUpdate(quiet: args.Contains("--quiet"));
        if (args.Contains("--hub")) return HubProgram.Run(args);
        // Setup runs with --setup or from an exe whose name contains "setup".
        bool setup = args.Contains("--setup")
            || procName.Contains("setup", StringComparison.OrdinalIgnoreCase);
        return setup ? RunSetup(silent) : HubProgram.Run(args);
    }

    private static int RunPluginUpdate(bool quiet)
    {
        // The Hub updater carries on with the plugin install, so this process must not install it
        // as well.
        if (StartHubUpdateFirst(quiet)) return 0;   // Hub update in progress; it resumes the install
        return InstallPluginInBackground(quiet);
    }

    // True when the server offers a IxreVik Hub of another version and its updater
    // was started. The updater carries --and-plugin (and --quiet when given), so it
    // runs the plugin install itself once it has replaced the Hub.
    private static bool StartHubUpdateFirst(bool quiet)
    {
        try
        {
            var hub = ServerLicenses.LatestHubAsync().GetAwaiter().GetResult();
            // Any version difference counts, older or newer; a missing hash means no update is
            // tried.
            if (hub is null || string.IsNullOrEmpty(hub.Sha256)
                || HubBridge.CompareVersions(hub.Version, Installer.Version) == 0)
                return false;
            Log.Info($"Background update: IxreVik Hub {hub.Version} first (this is {Installer.Version})");
            var extra = quiet ? new[] { "--and-plugin", "--quiet" } : new[] { "--and-plugin" };
            // Blocks until the updater has been started; progress is discarded.
            HubBridge.StartHubUpdateAsync(hub, new Progress<int>(_ => { }), extra).GetAwaiter().GetResult();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure here falls back to installing the plugin directly.
            Log.Warn($"Background update: IxreVik Hub update skipped ({ex.Message})");
            return false;
        }
    }

    private static int InstallPluginInBackground(bool quiet = false)
    {
        try
        {
            var progress = new Progress<(int Done, string Message)>(p => Log.Info($"Background update: {p.Done}% {p.Message}"));
            Installer.InstallAsync(new Installer.Options(true, false, false, null), progress).GetAwaiter().GetResult();
            Log.Info("Background update: FastBar " + Installer.InstalledPluginVersion() + " installed");
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("Background update failed", ex);
            // Without --quiet, hand off to the Hub's products page.
            if (!quiet)
            {
                try { HubProgram.Launch("products"); }
                catch (Exception ex2) { Log.Warn("Couldn't open IxreVik Hub: " + ex2.Message); }
            }
            return 1;
        }
    }

    // IxreVik Hub's in-app update: waits for the Hub process named after --update
    // to exit (ending it after 20 s), installs, then reopens the Hub or, with
    // --and-plugin, goes on to the plugin install. Failures are logged and, when
    // the Hub is reopened, also shown.
    private static int RunUpdate(string[] args)
    {
        bool andPlugin = args.Contains("--and-plugin");
        bool quietPlugin = args.Contains("--quiet");
        // Without a valid PID after --update, the wait is skipped and the install runs right away.
        int i = Array.IndexOf(args, "--update");
        if (i + 1 < args.Length && int.TryParse(args[i + 1], out int hubPid))
        {
            try
            {
                using var proc = Process.GetProcessById(hubPid);
                // The Hub must be gone before its files are replaced; it gets 20 s to exit, then 5
                // s more after being killed.
                if (!proc.WaitForExit(20000))
                {
                    Log.Warn($"IxreVik Hub (process {hubPid}) didn't close in 20 s; ending it");
                    proc.Kill();
                    proc.WaitForExit(5000);
                }
            }
            catch (ArgumentException) { /* already gone */ }
            catch (Exception ex) { Log.Warn($"Could not wait for IxreVik Hub (process {hubPid}): {ex.Message}"); }
        }

        var progress = new Progress<(int Done, string Message)>(p => Log.Info("Update: " + p.Message));
        int rc = 0;
        try
        {
            Installer.InstallAsync(new Installer.Options(false, true, true, null), progress).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Error("IxreVik Hub update failed", ex);
            rc = 1;
            if (andPlugin)
                return InstallPluginInBackground(quietPlugin);
            MessageBox.Show(
                $"IxreVik Hub couldn't update to {Installer.Version}.\n\n" +
                $"{ex.Message}\n\nClose IxreVik Hub, then download and run the installer " +
                $"from https://download.vendor.example.\n\nLog: {Log.FilePath}",
                "IxreVik Hub update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The old Hub is reopened even after a failure, so the user is not left without it.
        Log.Info(rc == 0 ? "IxreVik Hub updated to " + Installer.Version : "IxreVik Hub update failed; opening the old Hub");
        if (andPlugin)
            return InstallPluginInBackground(quietPlugin);
        try
        {
            HubProgram.Launch();
        }
        catch (Exception ex)
        {
            Log.Warn("Could not open IxreVik Hub after the update: " + ex.Message);
        }
        // Returns 1 after a failed install even when the Hub reopens.
        return rc;
    }

    // Installing FastBar: the setup form, or, with --silent, Installer.InstallAsync
    // with its defaults, logging progress and writing a failure to stderr.
    private static int RunSetup(bool silent)
    {
        if (!silent)
        {
            // The interactive form reports its own results, so the exit code is always 0.
            Application.Run(new SetupForm());
            return 0;
        }
        try
        {
            Installer.InstallAsync(Installer.Defaults, new Progress<(int Done, string Message)>(p => Log.Info("Setup: " + p.Message))).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("Silent setup failed", ex);
            // Silent runs also write the failure to stderr for the calling process.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    // Removes the Hub and the plugin after a confirmation (skipped with --silent);
    // --keep-settings leaves the user's settings in place.
    private static int RunUninstall(bool silent, bool keepSettings)
    {
        if (!silent && MessageBox.Show(
                "Remove IxreVik Hub and the FastBar plugin for Premiere Pro?\n\nYour FastBar macros, favorites and settings are removed too.",
                "Uninstall FastBar", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return 1;
        try
        {
            // Settings are removed unless --keep-settings is given.
            string summary = Installer.Uninstall(!keepSettings);
            if (!silent)
                MessageBox.Show(summary, "FastBar removed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("Uninstall failed", ex);
            if (!silent)
                MessageBox.Show(ex.Message, "Uninstall FastBar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

}
