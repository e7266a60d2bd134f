using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using PremiereCommandCenter.Helper.Licenses;
using PremiereCommandCenter.Helper.Logging;
using PremiereCommandCenter.Helper.PremiereDetection;
using PremiereCommandCenter.Helper.Setup;

namespace PremiereCommandCenter.Helper.Hub;

/// <summary>The contract between the Hub window and the install/licence core. Keep one
/// instance per window — it tracks the operation in progress.</summary>
internal sealed class HubBridge
{
    private readonly Action<string, object?> emit;       // pushes a message into the window
    private readonly Action closeHub;                    // closes the Hub (update handoff)
    /// <summary>
    /// Not thread-safe: it assumes requests arrive on one thread, as with page messages dispatched
    /// on the UI thread.
    /// </summary>
    private bool _busy;

    /// <summary>The latest plugin release, memoised for ten minutes — the Hub asks for its
    /// state often, and one download per release beats a call each time.</summary>
    private static ServerLicenses.PluginRelease? _latestPlugin;
    private static DateTime _latestPluginAt = DateTime.MinValue;
    private static readonly object _latestPluginLock = new();
    private static ServerLicenses.PluginRelease? LatestPlugin()
    {
        // State runs on pool threads: one lookup at a time, so a request that comes in during it
        // waits for its answer instead of reading the stamp without the release.
        lock (_latestPluginLock)
        {
            // Within ten minutes the cached value is returned, even null, so a failed lookup isn't
            // retried on every state request.
            if (DateTime.UtcNow - _latestPluginAt < TimeSpan.FromMinutes(10)) return _latestPlugin;
            // Stamped before the call, so a slow or failing request still waits the full ten minutes
            // before trying again.
            _latestPluginAt = DateTime.UtcNow;
            // Blocks the calling thread; State runs on the thread pool via Task.Run, so the window
            // isn't held.
            var fresh = Task.Run(() => ServerLicenses.LatestPluginAsync()).GetAwaiter().GetResult();
            // A failed lookup keeps the last known release rather than dropping to "no release".
            if (fresh is not null || _latestPlugin is null) _latestPlugin = fresh;
            return _latestPlugin;
        }
    }

    public HubBridge(Action<string, object?> emit, Action closeHub)
    {
        this.emit = emit;
        this.closeHub = closeHub;
    }

    /// <summary>One query from the page. <paramref name="method"/> names the action;
    /// the return value goes back as its reply.</summary>
    public async Task<object?> CallAsync(string method, JsonElement p)
    {
        switch (method)
        {
            case "state":
                return await Task.Run(State);

            // ---- Install ----
            case "install":
                return await RunBusy(async () =>
                {
                    // Checked before any download, so an unlicensed computer fails with the
                    // licence message and nothing is installed.
                    Licensing.RequireForInstall("fastbar", true, "FastBar");
                    var options = new Installer.Options(true, true, true, null);
                    var progress = new Progress<(int percent, string phase)>(x
                        => emit("progress", new { percent = x.percent, phase = x.phase }));
                    await Task.Run(() => Installer.InstallAsync(options, progress));
                    // Expires the cache so the next state check fetches the release again instead
                    // of reusing the ten-minute copy.
                    _latestPluginAt = DateTime.MinValue;            // first "already current" after an update, at once
                    return await Task.Run(State);
                });

            case "uninstall":
                return await RunBusy(async () =>
                {
                    // Keeping settings is the default; only an explicit false wipes them.
                    var keepSettings = Bool(p, "keepSettings") ?? true;
                    var restored = await Task.Run(() => Installer.UninstallPlugin(!keepSettings));
                    return new { restored, state = await Task.Run(State) };
                });

            // ---- Licence ----
            case "activateLicense":
                return await RunBusy(async () =>
                {
                    var license = await Licensing.Provider.ActivateAsync(Str(p, "key") ?? "");
                    return new { product = license.Product, name = ProductName(license.Product), key = license.Key };
                });

            case "removeLicense":
                return await RunBusy(async () =>
                {
                    var product = Str(p, "product") ?? throw new HubException("Which license?");
                    await Licensing.Provider.DeactivateAsync(product);
                    // Removing the FastBar licence takes its plugin off too.
                    var removedPlugin = false;
                    if (string.Equals(product, "fastbar", StringComparison.OrdinalIgnoreCase)
                        && Installer.InstalledPluginVersion() is not null)
                    {
                        // Settings are kept when a licence removal takes the plugin off.
                        await Task.Run(() => Installer.UninstallPlugin(false));
                        removedPlugin = true;
                    }
                    return new { removedPlugin, state = await Task.Run(State) };
                });

            // ---- FastEdit Hub updates ----
            case "hubUpdate":
            {
                var latest = await ServerLicenses.LatestHubAsync();
                // Any difference counts, so a lower server version, such as a rollback, is also
                // offered as an update.
                var newer = latest is not null && CompareVersions(latest.Version, Installer.Version) != 0;
                return new
                {
                    version = Installer.Version, latest = latest?.Version, url = latest?.Url,
                    notes = latest?.Notes, update = newer, canInstall = !string.IsNullOrEmpty(latest?.Sha256),
                };
            }

            case "updateHub":
                return await RunBusy(async () =>
                {
                    var latest = await ServerLicenses.LatestHubAsync() ?? throw new HubException("Can't reach the FastEdit Hub server. Try again later.");
                    // Without a published hash the download can't be checked, so it is refused;
                    // the "hubUpdate" reply shows the same as canInstall.
                    if (string.IsNullOrEmpty(latest.Sha256))
                        throw new HubException("This update can't be installed from here.");
                    await StartHubUpdateAsync(latest, new Progress<int>(percent => emit("hubUpdateProgress", new { percent })));
                    // The setup was started with this process's id and expects this window to
                    // close; returning after the close still sends the reply.
                    closeHub();
                    return new { version = latest.Version };
                });

            // ---- What's new ----
            case "changelog":
                return await ServerLicenses.ChangelogAsync()
                       ?? throw new HubException("Can't reach the FastEdit Hub server. Check your internet connection.");

            // ---- Update channel and reports ----
            case "setBeta":
                ServerLicenses.Beta = Bool(p, "on") ?? false;
                // Switching channels invalidates the cached plugin release so the new channel is
                // fetched at once.
                _latestPluginAt = DateTime.MinValue;
                return await Task.Run(State);

            case "setAutoUpdate":
            {
                // A missing, null or empty product falls back to "fastbar".
                var product = p.TryGetProperty("product", out var productEl) && productEl.GetString() is { Length: > 0 } name
                    ? name : "fastbar";
                ServerLicenses.SetAutoUpdate(product, Bool(p, "on") ?? true);
                return await Task.Run(State);
            }

            case "setErrorReports":
                ServerLicenses.ErrorReports = Bool(p, "on") ?? true;
                return await Task.Run(State);

            // Re-ask the server for the packaged licences — reopening the Hub is the natural moment.
            case "refreshLicenses":
                await Licensing.Provider.RefreshAsync(true);
                return await Task.Run(State);

            // ---- Account: who this computer is signed in as, and the seats it manages ----
            case "account":
                return new { signedIn = HubAccount.SignedIn, me = await HubAccount.MeAsync() };

            case "accountCode":
                await HubAccount.SendCodeAsync(Str(p, "email") ?? "");
                return null;

            case "accountSignIn":
                await HubAccount.SignInAsync(Str(p, "email") ?? "", Str(p, "code") ?? "");
                return new { signedIn = HubAccount.SignedIn, me = await HubAccount.MeAsync() };

            case "accountSignOut":
                await HubAccount.SignOutAsync();
                return new { signedIn = false, me = (object?)null };

            // The page names the plugin whose panel is open.
            case "accountActivate":
                return await RunBusy(async () =>
                {
                    var license = await HubAccount.ActivateAsync(Str(p, "product") ?? "fastbar");
                    return new
                    {
                        name = ProductName(license.Product),
                        signedIn = HubAccount.SignedIn, me = await HubAccount.MeAsync(), state = await Task.Run(State),
                    };
                });

            case "accountRemoveComputer":
            {
                // Ids are 64-bit; a missing or non-integer value is refused before any server
                // call.
                if (!p.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt64(out var id))
                    throw new HubException("Which computer?");
                await HubAccount.ReleaseAsync(id);
                return new { signedIn = HubAccount.SignedIn, me = await HubAccount.MeAsync() };
            }

            // ---- Host actions ----
            case "openUrl":
                OpenUrl(Str(p, "url") ?? "");
                return null;

            case "openFolder":          // "logs"
            {
                // Only the log folder can be opened; the page can't name an arbitrary path.
                var folder = Str(p, "which") == "logs" ? Log.Folder : throw new HubException("Unknown folder");
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = false })?.Dispose();
                return null;
            }

            default:
                throw new HubException($"Unknown request \"{method}\"");
        }
    }

    // ---- State for the page ----

    private static object State()
    {
        var installed = Installer.InstalledPluginVersion();
        var featured = LatestPlugin()?.Version;
        // As with Hub updates, any version difference reads as "update", including an older
        // release on the server.
        var pluginState = installed is null ? "notInstalled"
            : featured is not null && CompareVersions(featured, installed) != 0 ? "update"
            : "installed";

        // Every license on disk, the FastBar one featured above the rest.
        var all = Licensing.Provider.Current();
        // Compared without regard to case, matching ProductName and removeLicense.
        var fastbar = all.FirstOrDefault(l => string.Equals(l.Product, "fastbar", StringComparison.OrdinalIgnoreCase));

        return new
        {
            version = Installer.Version,
            beta = ServerLicenses.Beta,
            errorReports = ServerLicenses.ErrorReports,
            plugin = new
            {
                state = pluginState,
                installed,
                featured,
                changes = LatestPlugin()?.Beta ?? false,
                autoUpdate = ServerLicenses.AutoUpdate("fastbar"),
                canInstall = featured is not null,    // a manifest has loaded; else Install can't work
                license = new
                {
                    product = "fastbar", featured = true, licensed = fastbar is not null,
                    key = fastbar?.Key, issued = fastbar?.Issued, keyTail = fastbar?.KeyTail,
                },
            },
            ixp = new { running = Installer.PremiereRunning(), found = PremiereInstall.Folders().Count > 0 },
            // One bar per other license; the FastBar one is featured in the plugin block.
            bars = all.Where(l => l != fastbar).Select(l => new
            {
                product = l.Product, name = ProductName(l.Product),
                key = l.Key, issued = l.Issued, seat = l.Id, keyTail = l.KeyTail,
            }),
        };
    }

    // ---- Helpers ----

    /// <summary>Runs one long operation at a time and turns its failures into messages for
    /// the page.</summary>
    private async Task<object?> RunBusy(Func<Task<object?>> work)
    {
        // The check and set run back to back with no await between, so two page requests on the UI
        // thread can't both start.
        if (_busy) throw new HubException("Wait for the current operation to finish.");
        _busy = true;
        try
        {
            return await work();
        }
        catch (LicenseException e)
        {
            // Licence errors already carry a message for the person, so they are passed through
            // without logging.
            throw new HubException(e.Message);
        }
        catch (Exception e) when (e is not HubException)
        {
            Log.Error("FastEdit Hub operation failed", e);
            // Unexpected failures are logged with their stack, and only the message reaches the
            // page.
            throw new HubException(e.Message);
        }
        finally { _busy = false; }
    }

    private static string ProductName(string product) =>
        string.Equals(product, "fastbar", StringComparison.OrdinalIgnoreCase) ? "FastBar"
        : product;

    /// <summary>Compares dotted versions ignoring any -suffix (-beta). Unparseable counts as oldest.</summary>
    public static int CompareVersions(string a, string b)
    {
        // "2.1.0-beta" and "2.1.0" compare equal; "abc" becomes 0.0 and sorts below any real
        // version.
        static Version V(string s) => Version.TryParse(s.Split('-', '+')[0], out var v) ? v : new Version(0, 0);
        return V(a).CompareTo(V(b));
    }

    /// <summary>Downloads the hub setup for <paramref name="latest"/> beside the running install
    /// and starts it in <c>--update</c> mode with this process's id; the caller exits right after.
    /// <paramref name="extraArgs"/> are passed along to the setup.</summary>
    public static async Task StartHubUpdateAsync(
        ServerLicenses.HubRelease latest, IProgress<int> progress, params string[] extraArgs)
    {
        var folder = Path.Combine(Installer.InstallDir, "updates");
        if (Directory.Exists(folder))                         // clear downloads left by older versions
            foreach (var file in Directory.GetFiles(folder)) TryDelete(file);
        var path = Path.Combine(folder, $"FastEditHub-Setup-{latest.Version}.exe");
        await ServerLicenses.DownloadHubAsync(latest, path, progress);
        // Started without the shell, so the path runs only as the program just downloaded, with
        // arguments passed unparsed.
        var psi = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = folder };
        psi.ArgumentList.Add("--update");
        psi.ArgumentList.Add(Environment.ProcessId.ToString());
        foreach (var extra in extraArgs) psi.ArgumentList.Add(extra);
        Process.Start(psi)?.Dispose();
        Log.Info($"FastEdit Hub {latest.Version} downloaded; updating");
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch { /* in use — stays for next time */ } }

    public static void OpenUrl(string url)
    {
        // Only web and mail links leave the page — never other schemes (file:, cmd:)
        // relayed into the shell.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeMailto)) return;
        // AbsoluteUri is the normalised form of the link that passed the scheme check above.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Warn($"Could not open {uri}: {e.Message}"); }
    }

    /// <summary>
    /// Returns null for a non-object payload, a missing field or a non-string value, so callers can
    /// apply their own default.
    /// </summary>
    private static string? Str(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>Reads an optional boolean field off a request payload — null when absent.</summary>
    private static bool? Bool(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) &&
        v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
}
