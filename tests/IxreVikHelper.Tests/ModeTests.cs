/*
 * Runs the built exe in its command-line modes, each in a fresh home folder from Stand.NewFolder,
 * and reads the files, run entries and log it leaves. Succeeds expects a clean exit, while RunExe
 * hands back the exit code and stderr. StandInServer refuses every licence, so a mode that goes on
 * to the plugin ends in the licence refusal, and finding that sentence in the log shows the plugin
 * step was reached. The last test calls Installer directly to cover the step past the licence
 * check.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using PremiereCommandCenter.Helper.Setup;

namespace IxreVikHelper.Tests;

/// <summary>The command-line modes, each run from the exe in a home folder of its own.</summary>
public class ModeTests
{
    /// <summary>
    /// The same sentence that Licensing.RequireForInstall throws and the Hub's install request
    /// shows.
    /// </summary>
    private const string Refusal = "FastBar needs a license. Activate it in IxreVik Hub › Licenses first.";

    [Fact]
    public void Silent_setup_installs_the_hub_with_its_run_entry_and_reports_a_failure_on_stderr()
    {
        var home = Stand.NewFolder();
        Stand.Succeeds(home, "--setup", "--silent");
        Assert.True(File.Exists(Stand.InstalledExe(home)));
        // The run entry, as Stand.RunEntries gives it, has its quotes escaped as &quot;, around
        // the installed exe path followed by --autostart.
        Assert.Contains($"&quot;{Stand.InstalledExe(home)}&quot; --autostart", Stand.RunEntries(home));

        // A file where the install folder should be.
        var blocked = Stand.NewFolder();
        Directory.CreateDirectory(Stand.HubFolder(blocked));
        // A plain file named app in the Hub folder blocks the install folder, so setup must exit
        // with 1 and explain on stderr.
        File.WriteAllText(Path.Combine(Stand.HubFolder(blocked), "app"), "");
        var (code, error) = Stand.RunExe(blocked, "--setup", "--silent");
        Assert.Equal(1, code);
        Assert.Contains("IxreVik Hub couldn't be copied to", error);
    }

    [Fact]
    public void An_exe_named_setup_installs_silently()
    {
        var home = Stand.NewFolder();
        // Named like a Hub release, the copied exe installs with only --silent and no --setup.
        var setup = Path.Combine(home, "FastEditHub-Setup-2.0.0.exe");
        File.Copy(Stand.Exe, setup);
        Stand.Succeeds(home, setup, "--silent");
        Assert.True(File.Exists(Stand.InstalledExe(home)));
    }

    [Fact]
    public void Uninstall_removes_hub_plugin_and_run_entry_and_keeps_settings_only_when_asked()
    {
        var home = Stand.NewFolder();
        var settings = Path.Combine(home, ".config", "FastBar", "helper.json");
        // Writes a plugin manifest and a helper.json as well as installing, so each uninstall has
        // all three to remove.
        void Install()
        {
            Stand.Succeeds(home, "--setup", "--silent");
            Directory.CreateDirectory(Stand.PluginFolder(home));
            File.WriteAllText(Path.Combine(Stand.PluginFolder(home), "manifest.json"), "{\"version\":\"1.0.0\"}");
            Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
            File.WriteAllText(settings, "{}");
        }

        Install();
        // With --keep-settings the exe, plugin and run entry go but helper.json stays; the second
        // run without it deletes the settings too.
        Stand.Succeeds(home, "--uninstall", "--silent", "--keep-settings");
        Assert.False(File.Exists(Stand.InstalledExe(home)));
        Assert.False(Directory.Exists(Stand.PluginFolder(home)));
        Assert.DoesNotContain("--autostart", Stand.RunEntries(home));
        Assert.True(File.Exists(settings));

        Install();
        Stand.Succeeds(home, "--uninstall", "--silent");
        Assert.False(File.Exists(Stand.InstalledExe(home)));
        Assert.False(File.Exists(settings));
    }

    [Fact]
    public void Update_installs_the_hub_then_goes_on_to_the_licence_checked_plugin_install()
    {
        var home = Stand.NewFolder();
        // Starts true and waits for it to exit, so --update is given the id of a process that has
        // already ended.
        using var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        gone.WaitForExit();
        // The exit code is 1 because the plugin step that follows is refused, yet the Hub itself
        // is installed.
        Assert.Equal(1, Stand.RunExe(home, "--update", gone.Id.ToString(), "--and-plugin", "--quiet").Code);
        Assert.True(File.Exists(Stand.InstalledExe(home)));
        Assert.Contains("Background update failed", Stand.LogOf(home));
        Assert.Contains(Refusal, Stand.LogOf(home));
    }

    [Fact]
    public void Update_plugin_hands_off_to_a_hub_of_another_version_first()
    {
        var home = Stand.NewFolder();
        // A release at 1.0.1 made from the exe under test, so the Hub handed off to is a working
        // copy of this one.
        using var _ = Stand.Release("hub", "FastEditHub-Setup-1.0.1.exe", File.ReadAllBytes(Stand.Exe));
        Stand.Succeeds(home, "--update-plugin", "--quiet");
        // The downloaded setup is kept under app/updates in the Hub folder.
        Assert.True(File.Exists(Path.Combine(Stand.HubFolder(home), "app", "updates", "FastEditHub-Setup-1.0.1.exe")));
        // The updater waits for this process, installs itself, then tries the plugin.
        Assert.True(Stand.WaitFor(() => Stand.LogOf(home).Contains("Background update failed")), Stand.LogOf(home));
        Assert.Contains("IxreVik Hub updated to", Stand.LogOf(home));
        Assert.True(File.Exists(Stand.InstalledExe(home)));
    }

    [Fact]
    public void Update_plugin_without_a_hub_release_is_refused_by_the_licence_check()
    {
        var home = Stand.NewFolder();
        // With no Hub release in the data folder there is nothing to hand off to, so the plugin
        // update reaches the licence check and installs no plugin.
        Assert.Equal(1, Stand.RunExe(home, "--update-plugin", "--quiet").Code);
        Assert.Contains(Refusal, Stand.LogOf(home));
        Assert.False(Directory.Exists(Stand.PluginFolder(home)));
    }

    [Fact]
    public void Autostart_starts_the_plugin_update_only_when_switched_on_and_the_versions_differ()
    {
        // StandInServer offers 1.1.0, taken from the file name; the zip's contents never matter,
        // since the licence check stops the install.
        using var _ = Stand.Release("plugin", "fastbar-1.1.0.zip", new byte[100]);
        // Writes the installed plugin version into a manifest; switching auto-update off means
        // leaving an auto-update-off-fastbar file in the Hub folder.
        string Autostart(string installed, bool on)
        {
            var home = Stand.NewFolder();
            Directory.CreateDirectory(Stand.PluginFolder(home));
            File.WriteAllText(Path.Combine(Stand.PluginFolder(home), "manifest.json"), $"{{\"version\":\"{installed}\"}}");
            if (!on)
            {
                Directory.CreateDirectory(Stand.HubFolder(home));
                File.WriteAllText(Path.Combine(Stand.HubFolder(home), "auto-update-off-fastbar"), "off");
            }
            Stand.Succeeds(home, "--autostart");
            return home;
        }

        var updating = Autostart("1.0.0", on: true);
        // Switched on with 1.0.0 installed, a background update starts and ends in the licence
        // refusal; switched off, or already at 1.1.0, none starts.
        Assert.True(Stand.WaitFor(() => Stand.LogOf(updating).Contains("Background update failed")), Stand.LogOf(updating));
        Assert.DoesNotContain("in the background", Stand.LogOf(Autostart("1.0.0", on: false)));
        Assert.DoesNotContain("in the background", Stand.LogOf(Autostart("1.1.0", on: true)));
    }

    [Fact]
    public void The_plugin_step_past_the_licence_check_replaces_the_plugin_folder()
    {
        // PlacePlugin skips the licence check; placing 1.2.3 over 0.9.0 must replace the folder,
        // so old.js is gone afterwards.
        Installer.PlacePlugin(Zip("0.9.0", "old.js"));
        Installer.PlacePlugin(Zip("1.2.3", "index.js"));
        Assert.Equal("1.2.3", Installer.InstalledPluginVersion());
        var folder = Path.GetDirectoryName(PluginManifest())!;
        Assert.True(File.Exists(Path.Combine(folder, "index.js")));
        Assert.False(File.Exists(Path.Combine(folder, "old.js")));

        // UninstallPlugin gives true when it removed a plugin and false when there was none left.
        Assert.True(Installer.UninstallPlugin(removeSettings: false));
        Assert.Null(Installer.InstalledPluginVersion());
        Assert.False(Installer.UninstallPlugin(removeSettings: false));
    }

    /// <summary>
    /// The manifest path under roaming app data, in the folder named after the plugin id that Zip
    /// writes.
    /// </summary>
    private static string PluginManifest() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Adobe", "UXP", "Plugins", "External", "com.fastbar.premiere", "manifest.json");

    /// <summary>
    /// Builds the archive in memory; leaveOpen keeps the MemoryStream usable after the archive is
    /// disposed, which writes the central directory, so ToArray runs only after that block ends.
    /// </summary>
    private static byte[] Zip(string version, string file)
    {
        var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open(), Encoding.UTF8))
                w.Write($"{{\"id\":\"com.fastbar.premiere\",\"version\":\"{version}\"}}");
            using (var w = new StreamWriter(zip.CreateEntry(file).Open(), Encoding.UTF8)) w.Write("//");
        }
        return bytes.ToArray();
    }
}
