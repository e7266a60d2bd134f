/*
 * Drives the Hub window's requests through HubBridge.CallAsync against the StandInServer that the
 * Stand helper runs. Each payload goes in as a JsonElement and each reply comes back as a
 * JsonNode, so a test reads fields by name; a refusal surfaces as a HubException whose message is
 * compared word for word with the sentence the window shows. Tests that need a silent or slow
 * server stop Stand, bind a raw TcpListener to the same port and restart Stand in finally, so
 * later tests find the server again. Tests that change saved switches put them back in finally.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PremiereCommandCenter.Helper.Hub;
using PremiereCommandCenter.Helper.Licenses;
using PremiereCommandCenter.Helper.Setup;

namespace IxreVikHelper.Tests;

/// <summary>The Hub window's requests, through HubBridge as the window joins it.</summary>
public class HubBridgeTests
{
    /// <summary>
    /// Both callbacks given to the bridge do nothing; the tests read only what CallAsync returns or
    /// throws.
    /// </summary>
    private readonly HubBridge _bridge = new((_, _) => { }, () => { });

    /// <summary>
    /// A null payload is sent as an empty object, so a handler reading a field finds it missing
    /// rather than meeting a JSON null. A null reply, as from openFolder, stays null; any other
    /// reply is serialized by its runtime type, so the properties of the actual reply type appear
    /// and not just those of object.
    /// </summary>
    private async Task<JsonNode?> Call(string method, object? payload = null)
    {
        var reply = await _bridge.CallAsync(method, JsonSerializer.SerializeToElement(payload ?? new { }));
        return reply is null ? null : JsonSerializer.SerializeToNode(reply, reply.GetType());
    }

    /// <summary>
    /// Fails the test unless the call throws HubException, then hands back its message for an exact
    /// comparison.
    /// </summary>
    private async Task<string> Refusal(string method, object? payload = null) =>
        (await Assert.ThrowsAsync<HubException>(() => Call(method, payload))).Message;

    /// <summary>
    /// With no plugin installed and no licence stored, the plugin shows notInstalled with no
    /// installed version and no licence, there are no bars, and the reported version is
    /// Installer.Version.
    /// </summary>
    [Fact]
    public async Task State_with_nothing_installed()
    {
        var state = (await Call("state"))!;
        Assert.Equal(Installer.Version, (string?)state["version"]);
        Assert.Equal("notInstalled", (string?)state["plugin"]!["state"]);
        Assert.Null(state["plugin"]!["installed"]);
        Assert.False((bool)state["plugin"]!["license"]!["licensed"]!);
        Assert.Empty(state["bars"]!.AsArray());
        Assert.False((bool)state["ixp"]!["running"]!);
    }

    [Fact]
    public async Task A_state_request_during_the_release_lookup_gets_its_answer()
    {
        // A listener answered by hand holds the lookup open while a second request comes in.
        Stand.Stop();
        var held = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, Stand.Port);
        held.Start();
        try
        {
            // The call is started but not awaited, so its lookup is still open when the state
            // request below is made.
            var first = Call("setBeta", new { on = false });    // expires the cached release
            // Accepting a connection here shows that the first call's lookup has reached the port.
            using var lookup = await held.AcceptTcpClientAsync();
            var second = Call("state");
            // Without waiting on the lookup, the second request would be done by now; with it, this
            // only gives it the time.
            await Task.WhenAny(second, Task.Delay(500));
            var request = new StreamReader(lookup.GetStream());
            // Reads the request headers up to the blank line that ends them, so the reply below
            // goes out only after the whole request has arrived.
            while (await request.ReadLineAsync() is { Length: > 0 }) { }
            // Content-Length 19 is the byte count of {"version":"7.7.7"}; Connection: close keeps
            // the client from reusing the socket.
            var reply = System.Text.Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 19\r\nConnection: close\r\n\r\n{\"version\":\"7.7.7\"}");
            await lookup.GetStream().WriteAsync(reply, 0, reply.Length);
            // This listener answers one connection only, so the state request also showing 7.7.7
            // means it took its answer from the first call's lookup.
            Assert.Equal("7.7.7", (string?)(await first)!["plugin"]!["featured"]);
            Assert.Equal("7.7.7", (string?)(await second)!["plugin"]!["featured"]);
        }
        finally { held.Stop(); Stand.Run(); }
    }

    [Fact]
    public async Task Install_is_refused_without_a_licence_and_installs_nothing()
    {
        Assert.Equal("FastBar needs a license. Activate it in IxreVik Hub › Licenses first.", await Refusal("install"));
        Assert.Null(Installer.InstalledPluginVersion());
    }

    /// <summary>
    /// Holds an activation open and checks that an install asked for meanwhile is refused as busy
    /// rather than queued.
    /// </summary>
    [Fact]
    public async Task A_second_long_call_is_refused_while_one_runs()
    {
        // A listener that never answers holds the first call open until the test lets it go.
        Stand.Stop();
        // This listener accepts connections but never writes a reply, so the activation hangs
        // until it is stopped.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, Stand.Port);
        silent.Start();
        try
        {
            var first = Call("activateLicense", new { key = "ABCD-EFGH-1234" });
            // Awaited while the first call is still open, so this refusal is the busy message and
            // not the licence one.
            var second = await Refusal("install");
            // Stopping the listener ends the held connection, which lets the first call fail with
            // its unreachable-server message.
            silent.Stop();
            Assert.StartsWith("Can't reach the FastBar license server.", (await Assert.ThrowsAsync<HubException>(() => first)).Message);
            Assert.Equal("Wait for the current operation to finish.", second);
        }
        finally { silent.Stop(); Stand.Run(); }
        // Once the server is back, install reaches the licence check again, which shows the failed
        // call released the busy state.
        Assert.StartsWith("FastBar needs a license.", await Refusal("install"));
    }

    /// <summary>
    /// Each refusal names what is missing or unknown: a request name, the licence to remove, a
    /// computer id that is a string instead of a number, and a folder outside the known names.
    /// </summary>
    [Fact]
    public async Task Unknown_requests_and_requests_that_name_nothing_are_refused()
    {
        Assert.Equal("Unknown request \"format\"", await Refusal("format"));
        Assert.Equal("Which license?", await Refusal("removeLicense"));
        Assert.Equal("Which computer?", await Refusal("accountRemoveComputer", new { id = "one" }));
        Assert.Equal("Unknown folder", await Refusal("openFolder", new { which = "/etc" }));
    }

    [Fact]
    public async Task Open_logs_hands_the_log_folder_to_Explorer()
    {
        // Opening the log folder gives no reply, and the log folder exists afterwards.
        Assert.Null(await Call("openFolder", new { which = "logs" }));
        Assert.True(Directory.Exists(PremiereCommandCenter.Helper.Logging.Log.Folder));
    }

    [Fact]
    public async Task The_switches_show_in_the_state()
    {
        try
        {
            // Each switch call answers with the whole state, so the change is read straight from
            // its reply.
            var state = (await Call("setBeta", new { on = true }))!;
            Assert.True((bool)state["beta"]!);
            state = (await Call("setAutoUpdate", new { product = "fastbar", on = false }))!;
            Assert.False((bool)state["plugin"]!["autoUpdate"]!);
            state = (await Call("setErrorReports", new { on = false }))!;
            Assert.False((bool)state["errorReports"]!);
        }
        finally
        {
            // Puts back beta off, FastBar auto-update on and error reports on even when an
            // assertion above failed.
            ServerLicenses.Beta = false;
            ServerLicenses.SetAutoUpdate("fastbar", true);
            ServerLicenses.ErrorReports = true;
        }
        Assert.False((bool)(await Call("state"))!["beta"]!);
    }

    [Fact]
    public async Task Account_sign_in_lists_the_computers_removes_one_and_signs_out()
    {
        // The address is given in mixed case; StandInServer trims and lowercases it before storing
        // the code and printing it, which is why the pattern below looks for the lowercase form.
        Assert.Null(await Call("accountCode", new { email = "Editor@Example.com" }));
        // Takes the last match, since earlier tests may have printed codes for the same address.
        var code = Regex.Matches(Stand.Printed.ToString(), @"code for editor@example\.com: (\d{6})").Cast<Match>().Last().Groups[1].Value;
        Assert.Equal("That code isn't right. Check the mail and try again.",
            await Refusal("accountSignIn", new { email = "editor@example.com", code = code == "000000" ? "000001" : "000000" }));
        var account = (await Call("accountSignIn", new { email = "editor@example.com", code }))!;
        Assert.True((bool)account["signedIn"]!);
        Assert.Equal("editor@example.com", (string?)account["me"]!["email"]);

        // A second computer on the same account, signed in on its own.
        await SignInElsewhere("editor@example.com");
        var computers = (await Call("account"))!["me"]!["computers"]!.AsArray();
        Assert.Equal(2, computers.Count);
        // StandInServer appends computers in sign-in order, so index 1 is the other machine;
        // removing it ends only that machine's sessions, and this window stays signed in.
        account = (await Call("accountRemoveComputer", new { id = (long)computers[1]!["id"]! }))!;
        Assert.Single(account["me"]!["computers"]!.AsArray());
        // StandInServer answers every seat request with this 403 refusal.
        Assert.Equal("This account has no FastBar license to put on this computer.", await Refusal("accountActivate", new { product = "fastbar" }));

        Assert.False((bool)(await Call("accountSignOut"))!["signedIn"]!);
        Assert.Null((await Call("account"))!["me"]);
        // Signing out also leaves no account.dat in the Hub folder.
        Assert.False(File.Exists(Path.Combine(PremiereCommandCenter.Helper.Paths.Hub, "account.dat")));
    }

    /// <summary>
    /// Signs in by plain HTTP, past the Hub, with its own X-Machine-Id and X-Machine-Name headers,
    /// so StandInServer files the login under a new computer; the pattern takes the last code
    /// printed for any address.
    /// </summary>
    private static async Task SignInElsewhere(string email)
    {
        using var http = new System.Net.Http.HttpClient();
        await http.PostAsync(Stand.Url + "/api/v1/account/code", Json(new { email }));
        var code = Regex.Matches(Stand.Printed.ToString(), @"code for \S+: (\d{6})").Cast<Match>().Last().Groups[1].Value;
        var login = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, Stand.Url + "/api/v1/account/login")
            { Content = Json(new { email, code }) };
        login.Headers.Add("X-Machine-Id", "another-machine");
        login.Headers.Add("X-Machine-Name", "EDIT-BAY-2");
        (await http.SendAsync(login)).EnsureSuccessStatusCode();
    }

    private static System.Net.Http.StringContent Json(object body) =>
        new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task HubUpdate_offers_the_stand_ins_release_of_another_version()
    {
        // StandInServer reads 9.9.9 from the file name after its FastEditHub-Setup- prefix and
        // serves the trimmed notes.txt from the same folder; both files are held in using scopes
        // that end with the test.
        using var release = Stand.Release("hub", "FastEditHub-Setup-9.9.9.exe", new byte[1000]);
        using var notes = Stand.Release("hub", "notes.txt", System.Text.Encoding.UTF8.GetBytes("Faster start."));
        var reply = (await Call("hubUpdate"))!;
        Assert.Equal("9.9.9", (string?)reply["latest"]);
        Assert.True((bool)reply["update"]!);
        Assert.True((bool)reply["canInstall"]!);
        Assert.Equal("Faster start.", (string?)reply["notes"]);
    }
}
