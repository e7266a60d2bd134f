using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using FastBar.Licensing;
using PremiereCommandCenter.Helper.Logging;

namespace PremiereCommandCenter.Helper.Licenses;

/// <summary>
/// The license server behind the Hub: activation over HTTPS with a signed answer, the stored
/// tokens, and a quiet check that keeps them honest (revocation and expiry).
/// <para>
/// The server address defaults to <see cref="DefaultServer"/>; the <c>FASTBAR_LICENSE_SERVER</c>
/// environment variable or a small <c>license-server.json</c> next to the store can override it.
/// Every answer is checked with <see cref="LicenseToken"/>.
/// </para>
/// </summary>
internal sealed class ServerLicenses : ILicenseProvider
{
    /// <summary>The one address the app talks to (overridable with license-server.json).</summary>
    public const string DefaultServer = "https://license-server.example";

    /// <summary>
    /// This is resolved once per process. Changing the environment variable or the file later has
    /// no effect until restart.
    /// </summary>
    public static string ServerUrl { get; } = ResolveServer();

    /// <summary>
    /// Short timeouts keep license calls from hanging. A timeout surfaces as TaskCanceledException,
    /// which callers treat as unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Downloads get their own client, because a large installer can't finish within the 10-second
    /// timeout.
    /// </summary>
    private static readonly HttpClient Downloads = new() { Timeout = TimeSpan.FromMinutes(15) };
    private readonly SemaphoreSlim _refreshing = new(1, 1);
    private DateTimeOffset _lastRefresh;
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(12);

    /// <summary>Server answers that mean the license is gone for this machine.</summary>
    private static readonly HashSet<string> GoneCodes = new() { "not_found", "revoked", "expired", "not_activated" };

    /// <summary>
    /// This count is shared across instances and only resets when the process restarts.
    /// </summary>
    private static int _reportsThisRun;

    /// <summary>Tokens that verify locally, match their product, belong to this machine and
    /// haven't expired — so the Hub works offline.</summary>
    public IReadOnlyList<StoredLicense> Current()
    {
        var now = DateTimeOffset.UtcNow;
        var licenses = new List<StoredLicense>();
        foreach (var entry in LicenseStore.Entries())
        {
            var p = LicenseToken.Verify(entry.Token);
            // The token's product must match the entry's product, so a token copied under another
            // product's entry is ignored.
            if (p == null || !string.Equals(p.Product, entry.Product, StringComparison.OrdinalIgnoreCase)) continue;
            // Tokens for another machine or past ValidUntil are skipped but not deleted. Removal
            // is left to RefreshAsync and DeactivateAsync.
            if (p.MachineId != MachineId.Current || p.ValidUntil < now) continue;
            licenses.Add(ToStored(p, entry.Key));
        }
        return licenses;
    }

    /// <summary>The first saved token for <paramref name="product"/> that is valid and for this machine.</summary>
    public static string? TokenFor(string product)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in LicenseStore.Entries())
        {
            var payload = LicenseToken.Verify(entry.Token);
            if (payload == null || !string.Equals(payload.Product, product, StringComparison.OrdinalIgnoreCase)) continue;
            // Only the first verified, matching token for this machine is returned. Entries for
            // other machines or with expired tokens do not stop the search.
            if (payload.MachineId == MachineId.Current && payload.ValidUntil >= now) return entry.Token;
        }
        return null;
    }

    /// <summary>This machine's id — what an activation is bound to.</summary>
    public static string ThisMachine => MachineId.Current;

    // ---- activation & deactivation --------------------------------------------------

    /// <summary>
    /// Activates a key with the server and stores the signed answer. Throws
    /// <see cref="LicenseException"/> with a sentence the customer can act on.
    /// </summary>
    public async Task<StoredLicense> ActivateAsync(string key, CancellationToken cancel = default)
    {
        var normalized = LicenseKeys.Normalize(key);
        if (normalized.Length == 0) throw new LicenseException("Paste a license key.");
        var reply = await PostAsync("activate", normalized, cancel)
                    ?? throw new LicenseException("Can't reach the FastBar license server. Check your internet connection and try again.");
        // reply.Error is always set on a refusal, either from the server or from the fallback
        // sentences in PostAsync.
        if (!reply.Ok) throw new LicenseException(reply.Error);
        // The token is verified before it is saved, so the store only gains tokens that pass
        // LicenseToken.Verify.
        var payload = LicenseToken.Verify(reply.Token)
                      ?? throw new LicenseException("The license server's answer couldn't be checked. Update FastBar and try again.");
        LicenseStore.Save(new LicenseEntry(payload.Product, normalized, reply.Token));
        Log.Info($"License activated: {payload.Product} (license {payload.LicenseId}, key {payload.KeyTail})");
        return ToStored(payload, normalized);
    }

    /// <summary>
    /// Releases this machine's activation and forgets the local token. A server that's
    /// unreachable throws with a sentence about trying again later; an already-gone activation
    /// still clears locally (the server told us there's nothing to hold).
    /// </summary>
    public async Task DeactivateAsync(string product, CancellationToken cancel = default)
    {
        var entry = LicenseStore.Entries().FirstOrDefault(e =>
            string.Equals(e.Product, product, StringComparison.OrdinalIgnoreCase));
        // With no stored entry, the server is never contacted, and Remove still runs for the
        // product.
        if (entry != null)
        {
            var reply = await PostAsync("deactivate", entry.Key, cancel)
                        ?? throw new LicenseException("Can't reach the FastBar license server, so the license can't be removed right now. Try again when you're online.");
            // A "gone" code still clears the local entry, because the server holds nothing to
            // release. Any other refusal keeps the token and throws.
            if (!reply.Ok && !GoneCodes.Contains(reply.Code)) throw new LicenseException(reply.Error);
        }
        LicenseStore.Remove(product);
        Log.Info("License removed: " + product);
    }

    // ---- the quiet check ------------------------------------------------------------

    /// <summary>
    /// Re-validates every stored key (at most every 12 hours unless forced) and keeps their
    /// tokens fresh. Deliberate answers (revoked, expired, no activation for this machine)
    /// remove the token; an unreachable server changes nothing and is never an error.
    /// </summary>
    public async Task RefreshAsync(bool force = false, CancellationToken cancel = default)
    {
        // _lastRefresh starts at its default value, so the first call on an instance always runs.
        if (!force && DateTimeOffset.UtcNow - _lastRefresh < RefreshEvery) return;
        // A zero wait means a second caller skips the check while one is running instead of
        // queueing behind it.
        if (!await _refreshing.WaitAsync(0, cancel)) return;
        try
        {
            foreach (var entry in LicenseStore.Entries())
            {
                var reply = await PostAsync("validate", entry.Key, cancel);
                // Returning here leaves _lastRefresh unchanged, so the next call tries again
                // instead of waiting another 12 hours. Later keys in the loop are not checked
                // either.
                if (reply == null) return; // can't reach it — nothing is decided
                // A reply that is Ok but whose token fails verification falls through both
                // branches, and the stored token stays as it was.
                if (reply.Ok && LicenseToken.Verify(reply.Token) != null)
                {
                    if (reply.Token != entry.Token) LicenseStore.Save(entry with { Token = reply.Token });
                }
                else if (GoneCodes.Contains(reply.Code))
                {
                    Log.Warn($"License for {entry.Product} is no longer valid ({reply.Code}): {reply.Error}");
                    LicenseStore.Remove(entry.Product);
                }
            }
            // This is set only after every key got an answer, so a partial pass never counts as a
            // refresh.
            _lastRefresh = DateTimeOffset.UtcNow;
        }
        finally { _refreshing.Release(); }
    }

    /// <summary>The version history as the server sends it, or null when the server can't be reached.</summary>
    public static async Task<JsonNode?> ChangelogAsync(CancellationToken cancel = default)
    {
        try
        {
            var body = await Http.GetStringAsync(ServerUrl + "/api/v1/changelog", cancel);
            return JsonNode.Parse(body);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Warn("Changelog unavailable: " + e.Message);
            return null;
        }
    }

    /// <summary>Does the license server answer?</summary>
    public static async Task<bool> PingAsync(CancellationToken cancel = default)
    {
        try
        {
            using var response = await Http.GetAsync(ServerUrl + "/api/v1/health", cancel);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    private static StoredLicense ToStored(LicenseTokenPayload p, string key) =>
        new(p.Product, FormatKey(key), p.Created, p.LicenseId.ToString(), p.KeyTail);

    /// <summary>The normalized key, split into groups with dashes.</summary>
    public static string FormatKey(string key)
    {
        var k = LicenseKeys.Normalize(key);
        // Groups are a quarter of the key when its length divides by 4, otherwise 5 characters. A
        // 16-character key gives four groups of 4, and a 22-character key gives groups of 5, 5, 5,
        // 5 and 2. An empty key yields no groups and an empty string.
        var group = k.Length % 4 == 0 ? k.Length / 4 : 5;
        // (k.Length + group - 1) / group rounds up, so a short last group is kept rather than
        // dropped.
        return string.Join("-", Enumerable.Range(0, (k.Length + group - 1) / group)
            .Select(i => k.Substring(i * group, Math.Min(group, k.Length - i * group))));
    }

    // ---- beta channel ---------------------------------------------------------------

    private static string BetaFile => Path.Combine(Paths.Hub, "beta-builds");

    /// <summary>The beta channel: a flag file that makes every release-picking request ask the server
    /// for beta builds too.</summary>
    public static bool Beta
    {
        get => File.Exists(BetaFile);
        set
        {
            // The directory is created first, because Paths.Hub may not exist yet when the flag is
            // first written.
            if (value) { Directory.CreateDirectory(Path.GetDirectoryName(BetaFile)!); File.WriteAllText(BetaFile, "on"); }
            else if (File.Exists(BetaFile)) File.Delete(BetaFile);
            Log.Info("Beta builds " + (value ? "on" : "off"));
        }
    }

    /// <summary>The query string that adds the beta channel to a release-picking request.</summary>
    private static string Channel => Beta ? "?channel=beta" : "";

    // ---- error reports --------------------------------------------------------------

    /// <summary>The version sent with every license request (the app's version unless replaced).</summary>
    public static Func<string> FastBarVersion { get; set; } = () => AppInfo.Version;

    /// Reports already sent from this Hub (product + error), so the same crash loop can't flood the server.
    private static readonly Dictionary<string, DateTime> SentReports = [];

    /// <summary>Strips what points at the customer and their machine: URLs (keeping their host),
    /// every filesystem path (keeping only its file type) and the account name.</summary>
    internal static string CleanReport(string s)
    {
        // Real URLs — including file://, which the plain path pass below would otherwise mistake
        // for a Windows drive.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)\b[a-z][a-z0-9+.-]*://[^\s""'<>]*",
            m => Uri.TryCreate(m.Value, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? "<url " + uri.Host + ">" : "<url>");
        // Local AND network paths: drives (C:\ or C:/) and UNC shares. The path runs on to a quote
        // or a line end; only its extension is kept.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?:\\\\\?\\)?(?:(?<![A-Za-z])[A-Za-z]:[\\/]|\\\\[^\\\s""']+[\\/])[^""'\r\n]*",
            m =>
            {
                // The extension is the last dotted run of 1–6 characters with no separator after
                // it. For "C:\a\b.txt", ".txt" is kept.
                var ext = System.Text.RegularExpressions.Regex.Match(m.Value, @"\.([A-Za-z0-9]{1,6})(?=[^\\/.]*$|[\s:,)])").Groups[1].Value;
                return ext.Length > 0 ? "<path ." + ext.ToLowerInvariant() + ">" : "<path>";
            });
        // …and every Users\<name>\ anywhere else (logs, stacks) loses the account name.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)([\\/]users[\\/])[^\\/\s""']+", "$1<user>");
        // Names shorter than 3 characters are skipped, because replacing them would garble
        // ordinary words all through the report.
        if (Environment.UserName.Length >= 3) s = s.Replace(Environment.UserName, "<user>", StringComparison.OrdinalIgnoreCase);
        return s;
    }

    private static string NoReportsFile => Path.Combine(Paths.Hub, "no-error-reports");

    /// <summary>Whether crashes are reported at all — on until a flag file switches it off.</summary>
    public static bool ErrorReports
    {
        get => !File.Exists(NoReportsFile);
        set
        {
            if (!value) { Directory.CreateDirectory(Path.GetDirectoryName(NoReportsFile)!); File.WriteAllText(NoReportsFile, "off"); }
            else if (File.Exists(NoReportsFile)) File.Delete(NoReportsFile);
            Log.Info("Error reports " + (value ? "on" : "off"));
        }
    }

    /// <summary>True while a product is allowed to update itself. On by default; a flag file per
    /// product turns it off.</summary>
    public static bool AutoUpdate(string product) => !File.Exists(NoAutoUpdateFile(product));

    /// <summary>Switches automatic updates for one product on or off.</summary>
    public static void SetAutoUpdate(string product, bool on)
    {
        var path = NoAutoUpdateFile(product);
        if (!on)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "off");
        }
        else if (File.Exists(path)) File.Delete(path);
        Log.Info("Auto-update for " + product + " " + (on ? "on" : "off"));
    }

    /// <summary>
    /// Only letters and digits are kept, lowercased, so "Fast-Bar" and "fastbar" share one flag
    /// file and a product name can't add path separators.
    /// </summary>
    private static string NoAutoUpdateFile(string product) =>
        Path.Combine(Paths.Hub, "auto-update-off-" + new string(product.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant());

    /// <summary>A crash, reported once per distinct message within 6h and at most 20 times per run.
    /// Message and stack are cleaned of the customer's paths and URLs first, and the machine identity
    /// is hashed — never the raw id or account.</summary>
    public static async Task ReportErrorAsync(string where, string message, string detail, string version, string premiere)
    {
        if (!ErrorReports) return;
        var sig = where + "|" + message;
        lock (SentReports)
        {
            // The cap is counted before sending, so failed sends also use up one of the 20
            // reports.
            if (_reportsThisRun >= 20) return;                        // this run's cap — never a flood
            // Reports are deduplicated on where plus message before cleaning. Within 6 hours the
            // same pair is dropped even if the detail differs.
            if (SentReports.TryGetValue(sig, out var last) && DateTime.UtcNow - last < TimeSpan.FromHours(6)) return;
            // The timestamp is recorded before the send, so a failed send still blocks that
            // signature for 6 hours.
            SentReports[sig] = DateTime.UtcNow;
            _reportsThisRun++;
        }
        try
        {
            // A "report:" prefix and SHA-256 keep the raw machine id off the wire. The first 12
            // hex characters are 48 bits of the digest.
            var machine = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("report:" + MachineId.Current)))[..12];
            using var response = await Http.PostAsJsonAsync(ServerUrl + "/api/v1/error-report", new
            {
                product = "fastbar",
                productVersion = version, hubVersion = AppInfo.Version, host = premiere,
                os = Environment.OSVersion.VersionString,
                where = CleanReport(where), message = CleanReport(message), detail = CleanReport(detail),
                machine,
            });
            Log.Info($"Error report sent: {message} ({(int)response.StatusCode})");
        }
        catch (Exception e)
        {
            Log.Warn("Error report not sent: " + e.Message); // reporting must never itself become an incident
        }
    }

    // ---- the plugin download --------------------------------------------------------

    /// The plugin's newest release as the license server reports it (channel-aware: beta builds only with the beta switch on): what's out,
    /// its hash and size. Null when the server can't be reached — the caller treats that as "no update available".
    public static async Task<PluginRelease?> LatestPluginAsync(CancellationToken cancel = default)
    {
        try
        {
            // The channel query is read at call time, so turning on beta applies to the next
            // request.
            var body = await Http.GetStringAsync(ServerUrl + "/api/v1/plugin/latest" + Channel, cancel);
            var node = JsonNode.Parse(body);
            var version = (string?)node?["version"];
            // A reply without "version" means no release. A missing hash gives "", and size and
            // beta default to 0 and false.
            return version == null ? null : new PluginRelease(
                version, (string?)node?["sha256"] ?? "", (long?)node?["size"] ?? 0, (bool?)node?["beta"] ?? false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the plugin build (zip) from the license server: throws
    /// <see cref="LicenseException"/> with a readable sentence when there's no license, the server
    /// refuses or the hash doesn't match.
    /// </summary>
    public static async Task<(string Version, byte[] Zip)> DownloadPluginAsync(CancellationToken cancel = default)
    {
        var stored = LicenseStore.Entries().FirstOrDefault(e =>
                         string.Equals(e.Product, "fastbar", StringComparison.OrdinalIgnoreCase))
                     ?? throw new LicenseException("FastBar needs a license. Activate it in IxreVik Hub › Licenses first.");
        HttpResponseMessage response;
        try
        {
            response = await Downloads.PostAsJsonAsync(ServerUrl + "/api/v1/plugin/download" + Channel, new
            {
                key = stored.Key,
                machineId = MachineId.Current,
                machineName = Environment.MachineName,
                hubVersion = AppInfo.Version,
            }, cancel);
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !cancel.IsCancellationRequested)
        {
            throw new LicenseException("Can't reach the IxreVik Hub server to download FastBar. Check your internet connection and try again.");
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string? error = null;
                try
                {
                    var body = await response.Content.ReadAsStringAsync(cancel);
                    // A JSON body without an "error" field, or a literal null, leaves error null
                    // and falls back to the status-code sentence.
                    error = (string?)JsonNode.Parse(body)?["error"];
                }
                catch (JsonException) { }
                throw new LicenseException(error ?? $"The IxreVik Hub server refused the download ({(int)response.StatusCode}).");
            }

            var zip = await response.Content.ReadAsByteArrayAsync(cancel);
            var sha = response.Headers.TryGetValues("X-FastBar-Sha256", out var shaValues) ? shaValues.FirstOrDefault() : null;
            var actual = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
            // A missing hash header counts as damage, so a zip is only returned when its SHA-256
            // matches the one the server names.
            if (sha == null || !string.Equals(sha, actual, StringComparison.OrdinalIgnoreCase))
                throw new LicenseException("The download was damaged. Try again.");

            var version = response.Headers.TryGetValues("X-FastBar-Version", out var v) ? v.FirstOrDefault() ?? "?" : "?";
            Log.Info($"Plugin {version} downloaded ({zip.Length / 1024} KB)");
            return (version, zip);
        }
    }

    /// <summary>Downloads a Hub release installer to <paramref name="file"/>, reporting percent
    /// steps to <paramref name="progress"/> — the same hash check as the plugin's: the installer
    /// the server offers has to be the one it names.</summary>
    public static async Task DownloadHubAsync(HubRelease release, string file, IProgress<int> progress,
        CancellationToken cancel = default)
    {
        using var response = await Downloads.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        // When there is neither a Content-Length header nor a size in the release, total is 0, and
        // progress stays at 0 until the end.
        var total = response.Content.Headers.ContentLength ?? release.Size;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var input = await response.Content.ReadAsStreamAsync(cancel))
        using (var output = File.Create(file))
        {
            var buffer = new byte[81920];
            long done = 0;
            int last = -1;
            int read;
            while ((read = await input.ReadAsync(buffer, cancel)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                sha.AppendData(buffer, 0, read);
                done += read;
                // done * 100 is computed in long, so large installers don't overflow. For
                // 5,000,000 of 20,000,000 bytes the result is 25.
                var percent = total > 0 ? (int)(done * 100 / total) : 0;
                // A report is sent only when the whole percent changes, so at most about 101
                // reports go out however small the reads are.
                if (percent != last) progress.Report(last = percent);
            }
        }
        // The file is written before the hash is checked, so a mismatch deletes it rather than
        // leaving a bad installer in place.
        if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant(), release.Sha256,
                StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(file);
            throw new LicenseException("The download was damaged. Try again.");
        }
    }

    // ---- Hub self-update: the public latest.json -----------------------------------

    /// The Hub's newest release from the public channel file — version, installer URL, notes and
    /// hash — or null when the server can't be reached / the file isn't there (an honest
    /// "nothing to offer right now").
    public static async Task<HubRelease?> LatestHubAsync(CancellationToken cancel = default)
    {
        try
        {
            var body = await Http.GetStringAsync(ServerUrl + "/hub/latest.json", cancel);
            var node = JsonNode.Parse(body);
            var version = (string?)node?["version"];
            if (version == null) return null;
            var url = (string?)node?["url"] ?? "";
            // A URL starting with "/" is joined to ServerUrl. ServerUrl never ends with "/", so no
            // double slash appears.
            if (url.StartsWith('/')) url = ServerUrl + url; // relative to the channel
            return new HubRelease(version, url, (string?)node?["notes"] ?? "", (string?)node?["sha256"] ?? "",
                (long?)node?["size"] ?? 0);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// The plugin's newest release as the license server reports it. Version and Sha256 decide whether there's one to install;
    /// Size tells the download screen how much to expect.
    public sealed record PluginRelease(string Version, string Sha256, long Size, bool Beta = false);

    /// <summary>The Hub's newest release as the channel file reports it.</summary>
    public sealed record HubRelease(string Version, string Url, string Notes, string Sha256, long Size);

    private sealed record Reply(bool Ok, string? Token, string Error, string Code);

    private static async Task<Reply?> PostAsync(string action, string key, CancellationToken cancel)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(ServerUrl + "/api/v1/" + action, new
            {
                key,
                machineId = MachineId.Current,
                machineName = Environment.MachineName,
                hubVersion = FastBarVersion(),
            }, cancel);
            var body = await response.Content.ReadAsStringAsync(cancel);
            JsonNode? node = null;
            // A non-JSON body becomes a "server" reply, not null, so a proxy error page is never
            // treated as offline. "server" is not in GoneCodes, so RefreshAsync keeps the token.
            try { node = JsonNode.Parse(body); } catch (JsonException) { /* not for us (a proxy page, say) */ }
            if (node == null) return new Reply(false, null,
                $"The license server answered with an error ({(int)response.StatusCode}). Try again later.", "server");
            // A success status with no "token" field yields Ok with a null token, which fails
            // verification in both callers.
            return response.IsSuccessStatusCode
                ? new Reply(true, (string?)node["token"], "", "")
                : new Reply(false, null, (string?)node["error"] ?? "The license server refused the request.", (string?)node["code"] ?? "");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancel.IsCancellationRequested)
        {
            Log.Warn($"License server {ServerUrl} unreachable ({action}): {e.Message}");
            return null; // offline (or a dead server): nothing is decided
        }
    }

    /// <summary>The server address: the environment variable, else license-server.json next to the
    /// store, else <see cref="DefaultServer"/> — without a trailing slash.</summary>
    private static string ResolveServer()
    {
        var url = Environment.GetEnvironmentVariable("FASTBAR_LICENSE_SERVER");
        if (string.IsNullOrWhiteSpace(url))
        {
            try
            {
                var file = Path.Combine(Path.GetDirectoryName(LicenseStore.File)!, "license-server.json");
                // A missing or unreadable file, or one with no "url" string, falls back to
                // DefaultServer rather than failing startup.
                if (File.Exists(file)) url = (string?)JsonNode.Parse(File.ReadAllText(file))?["url"];
            }
            catch (Exception e)
            {
                Log.Warn("license-server.json could not be read: " + e.Message);
            }
        }
        // The address is trimmed and its trailing slashes removed, because every request appends
        // "/api/..." or "/hub/..." directly.
        return (string.IsNullOrWhiteSpace(url) ? DefaultServer : url.Trim()).TrimEnd('/');
    }
}
