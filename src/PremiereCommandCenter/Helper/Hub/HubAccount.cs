using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using FastBar.Licensing;
using PremiereCommandCenter.Helper.Licenses;
using PremiereCommandCenter.Helper.Logging;

namespace PremiereCommandCenter.Helper.Hub;

/// <summary>The person signed in to the FastEdit account server, and the seats running on
/// this computer. Their session lives in <c>account.dat</c>; the server is the accounting,
/// this file is what lets the Hub act for the right person.</summary>
internal static class HubAccount
{
    /// <summary>
    /// Thrown only where the session itself is gone; MeAsync catches it to report "signed out"
    /// instead of an error, while every other server failure stays a HubException.
    /// </summary>
    private sealed class SignedOutException(string message) : HubException(message);

    /// <summary>
    /// One shared client for every account call; a call that gets no answer within fifteen seconds
    /// surfaces as TaskCanceledException and is reported as unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The signed-in session for this user (DPAPI-protected, user scope).</summary>
    private static string TokenFile => Path.Combine(Paths.Hub, "account.dat");

    /// <summary>
    /// True whenever the token file decrypts; whether the server still honours that session is only
    /// learned on the next authenticated call.
    /// </summary>
    public static bool SignedIn => Token() is not null;

    /// <summary>Step 1: ask the server for a one-time sign-in code; it's mailed to
    /// <paramref name="email"/>.</summary>
    public static async Task SendCodeAsync(string email)
    {
        await CallAsync(HttpMethod.Post, "code", new { email }, auth: false);
    }

    /// <summary>Step 2: trade the code for a session on this computer. Returns the address the
    /// server signed in.</summary>
    public static async Task<string?> SignInAsync(string email, string code)
    {
        var data = await CallAsync(HttpMethod.Post, "login", new { email, code }, false);
        // The token is stored before the address is read, so a reply without an "email" field
        // still leaves this computer signed in and returns null.
        SaveToken((string?)data?["token"] ?? throw new HubException("The server didn't sign you in. Try again."));
        Log.Info("Signed in to the FastEdit account");
        return (string?)data?["email"];
    }

    /// <summary>Who this computer is signed in as, and the seats its session manages.
    /// Null when nobody is signed in, or when the session has ended.</summary>
    public static async Task<JsonNode?> MeAsync()
    {
        if (!SignedIn) return null;
        try
        {
            return await CallAsync(HttpMethod.Get, "me", body: null, auth: true);
        }
        catch (SignedOutException)
        {
            // That session ended — the same as having signed in nowhere.
            return null;
        }
    }

    /// <summary>Activate this computer on a key already tied to the account — no second code,
    /// no typing. Verifies the server's token like any key and stores it as a license beside
    /// any other key, so Keys lists the result.</summary>
    public static async Task<StoredLicense> ActivateAsync(string product)
    {
        var data = await CallAsync(HttpMethod.Post, "seat", new { product }, auth: true);
        var key = (string?)data?["key"];
        var token = (string?)data?["token"];
        // The token is checked before anything is written, so an answer that fails verification
        // never reaches the licence store.
        var payload = LicenseToken.Verify(token);
        if (key is null || payload is null)
            throw new HubException("The server's answer couldn't be checked. Update FastEdit Hub and try again.");
        LicenseStore.Save(new LicenseEntry(payload.Product, key, token));
        Log.Info($"Activated {payload.Product} on this computer (seat {payload.LicenseId})");
        // Re-read from the provider rather than built from the payload, so the caller gets the
        // same record Keys lists; First throws if the saved entry isn't listed.
        return Licensing.Provider.Current().First(l => string.Equals(l.Product, payload.Product, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Remove a computer this person's session may manage — "remove computer" in the
    /// Hub's account panel.</summary>
    public static async Task ReleaseAsync(long id)
    {
        await CallAsync(HttpMethod.Post, "release", new { id }, auth: true);
    }

    /// <summary>Sign this computer out of its account (the Hub's own sign-out). The session
    /// ends on the server too; a failure there doesn't stop signing out here.</summary>
    public static async Task SignOutAsync()
    {
        // Only an existing session is reported to the server; signing out while signed out just
        // deletes nothing.
        try { if (SignedIn) await CallAsync(HttpMethod.Post, "logout", new { }, true); }
        catch (HubException) { /* best effort — never strand the person unable to sign out */ }
        // Runs whether or not the server call succeeded.
        DeleteToken();
        Log.Info("Signed out of the FastEdit account");
    }

    // ---- The wire ----

    private static async Task<JsonNode?> CallAsync(
        HttpMethod method, string action, object? body, bool auth)
    {
        using var req = new HttpRequestMessage(method, ServerLicenses.ServerUrl + "/api/v1/account/" + action);
        if (body is not null) req.Content = JsonContent.Create(body);
        req.Headers.Add("X-Machine-Id", ServerLicenses.ThisMachine);
        req.Headers.Add("X-Machine-Name", Environment.MachineName);
        req.Headers.Add("X-App-Version", AppInfo.Version);
        if (auth)
        {
            // Checked before sending, so a missing or unreadable token fails fast without a round
            // trip.
            var token = Token() ?? throw new SignedOutException("You're signed out. Sign in again.");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        HttpResponseMessage res;
        try { res = await Http.SendAsync(req); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Log.Warn($"Account server unreachable ({action}): {e.Message}");
            throw new HubException("Can't reach the FastEdit server. Check your internet connection.");
        }
        using (res)
        {
            var text = await res.Content.ReadAsStringAsync();
            JsonNode? node = null;
            // A body that isn't JSON (a proxy page, an empty reply) leaves node null and falls
            // through to the status-based message below.
            try { node = JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { }
            // Success can still return null when the body didn't parse; callers read fields with
            // ?. for that reason.
            if (res.IsSuccessStatusCode) return node;

            // code "signed_out" = this session ended. Drop the stale token and say so.
            var code = (string?)node?["code"];
            // The server's own message wins; otherwise 429 gets a wait hint and anything else
            // shows its status number, for example 503.
            var msg = (string?)node?["error"]
                      ?? (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                          ? "Too many tries. Wait a minute and try again."
                          : $"The FastEdit server answered with an error ({(int)res.StatusCode}). Try again later.");
            if (code == "signed_out")
            {
                // The dead token is removed first, so SignedIn turns false before the caller sees
                // the error.
                DeleteToken();
                throw new SignedOutException(msg);
            }
            throw new HubException(msg);
        }
    }

    // ---- Session storage ----

    private static string? Token()
    {
        try
        {
            // A missing file means signed out, not an error.
            if (!File.Exists(TokenFile)) return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(TokenFile), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException)
        {
            // A file written by another Windows user or damaged on disk can't be decrypted and
            // counts as signed out rather than crashing.
            return null;
        }
    }

    private static void SaveToken(string token)
    {
        Directory.CreateDirectory(Paths.Hub);
        // Encrypted for the current Windows user only, so another account on this computer can't
        // reuse the session.
        File.WriteAllBytes(TokenFile,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    private static void DeleteToken()
    {
        // Deleting a missing file doesn't throw; a locked file is left as is.
        try { File.Delete(TokenFile); } catch (IOException) { }
    }
}
