/*
 * Tests the licence client, the Hub download and the error reports against StandInServer. That
 * server answers every activate and validate call with 404, the sentence "This license key isn't
 * valid." and code not_found, gives Hub release URLs as paths under /hub/, and appends each error
 * report as one line to error-reports.log in its data folder. Offline cases stop Stand and restart
 * it in finally.
 */
using System.IO;
using PremiereCommandCenter.Helper;
using PremiereCommandCenter.Helper.Licenses;
using PremiereCommandCenter.Helper.Logging;

namespace IxreVikHelper.Tests;

/// <summary>The licence client and the error reports, against the stand-in server.</summary>
public class ServerTests
{
    [Fact]
    public async Task ActivateAsync_asks_for_a_key_and_passes_on_the_servers_refusal()
    {
        // A key of only a space, a dash and a space counts as empty and is refused before any
        // activation.
        var empty = await Assert.ThrowsAsync<LicenseException>(() => Licensing.Provider.ActivateAsync(" - "));
        Assert.Equal("Paste a license key.", empty.Message);
        // The server's error sentence comes through as the exception message, and the refusal
        // stores nothing.
        var refused = await Assert.ThrowsAsync<LicenseException>(() => Licensing.Provider.ActivateAsync("ABCD-EFGH-1234"));
        Assert.Equal("This license key isn't valid.", refused.Message);
        Assert.Empty(LicenseStore.Entries());
    }

    [Fact]
    public async Task DeactivateAsync_with_nothing_stored_removes_locally_without_a_call()
    {
        // With the server down the call still completes, since nothing is stored to deactivate.
        Stand.Stop();
        try { await Licensing.Provider.DeactivateAsync("fastbar"); }
        finally { Stand.Run(); }
        Assert.Empty(LicenseStore.Entries());
    }

    [Fact]
    public async Task RefreshAsync_keeps_an_entry_while_offline_and_removes_it_when_the_server_calls_it_gone()
    {
        LicenseStore.Save(new LicenseEntry("fastbar", "ABCDEFGH", "old-token"));
        Stand.Stop();
        // Offline, the refresh can't learn anything, so the entry stays.
        try { await Licensing.Provider.RefreshAsync(force: true); }
        finally { Stand.Run(); }
        Assert.Single(LicenseStore.Entries());

        // Online, the validate call gets not_found, and the entry is removed.
        await Licensing.Provider.RefreshAsync(force: true);
        Assert.Empty(LicenseStore.Entries());
    }

    [Fact]
    public async Task LatestHubAsync_joins_its_url_to_the_server_and_DownloadHubAsync_checks_the_hash()
    {
        using var _ = Stand.Release("hub", "FastEditHub-Setup-9.9.9.exe", new byte[300_000]);
        var latest = await ServerLicenses.LatestHubAsync();
        Assert.Equal("9.9.9", latest!.Version);
        // The URL from the server is a path, so the client must put the server's address in front
        // of it.
        Assert.Equal(Stand.Url + "/hub/FastEditHub-Setup-9.9.9.exe", latest.Url);

        var file = Path.Combine(Stand.NewFolder(), "setup.exe");
        var percents = new List<int>();
        // SyncProgress fills the list before the await returns, so the last percentage can be read
        // at once.
        await ServerLicenses.DownloadHubAsync(latest, file, new SyncProgress(percents.Add));
        Assert.Equal(300_000, new FileInfo(file).Length);
        Assert.Equal(100, percents.Last());

        var damaged = await Assert.ThrowsAsync<LicenseException>(() =>
            ServerLicenses.DownloadHubAsync(latest with { Sha256 = new string('0', 64) }, file, new SyncProgress(_ => { })));
        Assert.Equal("The download was damaged. Try again.", damaged.Message);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void CleanReport_strips_paths_urls_and_the_user_name()
    {
        var user = Environment.UserName;
        // The user name is hidden only when it has at least three characters; a shorter one is
        // left as it stands.
        var hidden = user.Length >= 3 ? "<user>" : user;
        var cleaned = ServerLicenses.CleanReport(
            $"at C:\\Users\\{user}\\Videos\\cut.prproj\nfrom https://cdn.example.com/a?b=1\nin /home/users/{user}/log\nby {user}");
        // A Windows path becomes its extension only, a URL its host only, and a Unix path keeps
        // its folders with the user name hidden.
        Assert.Equal($"at <path .prproj>\nfrom <url cdn.example.com>\nin /home/users/<user>/log\nby {hidden}", cleaned);
    }

    [Fact]
    public void Log_Error_sends_a_report_while_ErrorReports_is_on_and_none_when_it_is_off()
    {
        var reports = Path.Combine(Stand.Data, "error-reports.log");
        string Sent() => File.Exists(reports) ? File.ReadAllText(reports) : "";
        // A unique marker per run, so a line left by an earlier run can't satisfy the check.
        var on = "on-" + Guid.NewGuid();
        Log.Error("Report test", new InvalidOperationException(on));
        // Reports are sent in the background, so the log file is polled until the marker shows.
        Assert.True(Stand.WaitFor(() => Sent().Contains(on), 20));

        var off = "off-" + Guid.NewGuid();
        ServerLicenses.ErrorReports = false;
        try
        {
            Log.Error("Report test", new InvalidOperationException(off));
            // The extra log line and the two-second wait give a wrongly sent report time to arrive
            // before its absence is checked.
            Log.Info("flush");
            Thread.Sleep(2000);
        }
        finally { ServerLicenses.ErrorReports = true; }
        Assert.DoesNotContain(off, Sent());
        // With reports off the error is still written to the local log.
        Assert.Contains(off, File.ReadAllText(Log.FilePath));
    }

    /// <summary>Reports at once, unlike Progress, which posts.</summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
