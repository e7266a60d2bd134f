// Stand-in for the licence, release and account server that IxreVik Hub talks to, for trying the
// Hub and running its tests here. It answers only what the Hub's code asks. It never issues a
// licence: every licence call is refused. Releases are read from files in the data folder, and
// sign-in codes are printed on the console in place of a mail.
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LicenseServer;

public sealed class StandInServer : IDisposable
{
    private const string PluginPrefix = "fastbar-", HubPrefix = "FastEditHub-Setup-";
    private readonly HttpListener _listener = new();
    private readonly string _data;
    private readonly TextWriter _console;
    private readonly Dictionary<string, string> _codes = new();
    private readonly Dictionary<string, List<Computer>> _computers = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private long _lastComputer;

    private sealed record Computer(long Id, string Name, string Machine);
    private sealed record Session(string Email, long Computer);

    public StandInServer(int port, string data, TextWriter console)
    {
        _data = data;
        _console = console;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "--port"), d = Array.IndexOf(args, "--data");
        var port = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 5080;
        var data = d >= 0 && d + 1 < args.Length ? args[d + 1] : "data";
        using var server = new StandInServer(port, Path.GetFullPath(data), Console.Out);
        Console.WriteLine($"Stand-in server on http://127.0.0.1:{port}, data in {Path.GetFullPath(data)}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Dispose() => _listener.Close();

    // One request at a time: the state below needs no locks.
    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            try { Handle(context); }
            catch (Exception e)
            {
                _console.WriteLine(e);
                try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { }
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        _console.WriteLine($"{request.HttpMethod} {path}");
        var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        var body = text.Length > 0 ? JsonNode.Parse(text) : null;
        var (status, reply) = (request.HttpMethod, path) switch
        {
            ("GET", "/api/v1/health") => (200, new JsonObject()),
            ("POST", "/api/v1/activate" or "/api/v1/validate" or "/api/v1/deactivate") =>
                (404, Error("This license key isn't valid.", "not_found")),
            ("POST", "/api/v1/plugin/download") => (403, Error("There's no license for this key, so FastBar can't be downloaded.")),
            ("GET", "/api/v1/plugin/latest") => PluginLatest(request.QueryString["channel"] == "beta"),
            ("GET", "/hub/latest.json") => HubLatest(),
            ("GET", "/api/v1/changelog") => File.Exists(Path.Combine(_data, "changelog.json"))
                ? (200, JsonNode.Parse(File.ReadAllText(Path.Combine(_data, "changelog.json")))!) : (404, Error("No changelog.")),
            ("GET", _) when path.StartsWith("/hub/") => HubFile(path.Substring("/hub/".Length)),
            ("POST", "/api/v1/error-report") => ErrorReport(body!),
            ("POST" or "GET", _) when path.StartsWith("/api/v1/account/") =>
                Account(path.Substring("/api/v1/account/".Length), request, body),
            _ => (404, Error("Not found.")),
        };
        var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes(((JsonNode)reply).ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = reply is byte[] ? "application/octet-stream" : "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private static JsonObject Error(string error, string? code = null)
    {
        var node = new JsonObject { ["error"] = error };
        if (code is not null) node["code"] = code;
        return node;
    }

    // ---- releases: the files in data/plugin and data/hub, version from the name ----

    private IEnumerable<(string Version, FileInfo File)> Releases(string folder, string prefix, string extension)
    {
        var dir = new DirectoryInfo(Path.Combine(_data, folder));
        if (!dir.Exists) return [];
        return dir.GetFiles(prefix + "*" + extension)
            .Select(f => (f.Name.Substring(prefix.Length, f.Name.Length - prefix.Length - extension.Length), f))
            .OrderByDescending(r => Version.TryParse(r.Item1.Split('-')[0], out var v) ? v : new Version(0, 0))
            .ThenBy(r => r.Item1.Contains('-'));
    }

    private static string Sha256(FileInfo file)
    {
        using var sha = SHA256.Create();
        using var stream = file.OpenRead();
        return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
    }

    private (int, object) PluginLatest(bool beta)
    {
        foreach (var (version, file) in Releases("plugin", PluginPrefix, ".zip"))
        {
            bool isBeta = version.Contains("-beta");
            if (isBeta && !beta) continue;
            return (200, new JsonObject { ["version"] = version, ["sha256"] = Sha256(file), ["size"] = file.Length, ["beta"] = isBeta });
        }
        return (404, Error("No FastBar release."));
    }

    private (int, object) HubLatest()
    {
        foreach (var (version, file) in Releases("hub", HubPrefix, ".exe"))
        {
            var notes = Path.Combine(_data, "hub", "notes.txt");
            return (200, new JsonObject
            {
                ["version"] = version, ["url"] = "/hub/" + file.Name,
                ["notes"] = File.Exists(notes) ? File.ReadAllText(notes).Trim() : "",
                ["sha256"] = Sha256(file), ["size"] = file.Length,
            });
        }
        return (404, Error("No IxreVik Hub release."));
    }

    private (int, object) HubFile(string name)
    {
        var file = Releases("hub", HubPrefix, ".exe").Select(r => r.File).FirstOrDefault(f => f.Name == name);
        return file is null ? (404, Error("Not found.")) : (200, File.ReadAllBytes(file.FullName));
    }

    private (int, object) ErrorReport(JsonNode report)
    {
        File.AppendAllText(Path.Combine(_data, "error-reports.log"), report.ToJsonString() + "\n");
        return (200, new JsonObject());
    }

    // ---- account sign-in: sessions in memory ----

    private (int, object) Account(string action, HttpListenerRequest request, JsonNode? body)
    {
        var email = ((string?)body?["email"] ?? "").Trim().ToLowerInvariant();
        switch (action)
        {
            case "code":
                var code = RandomNumber(1_000_000).ToString("D6");
                _codes[email] = code;
                _console.WriteLine($"Sign-in code for {email}: {code}");
                return (200, new JsonObject());
            case "login":
                if (!_codes.TryGetValue(email, out var expected) || expected != ((string?)body?["code"] ?? "").Trim())
                    return (400, Error("That code isn't right. Check the mail and try again."));
                _codes.Remove(email);
                if (!_computers.TryGetValue(email, out var list)) _computers[email] = list = [];
                var machine = request.Headers["X-Machine-Id"] ?? "";
                var computer = list.FirstOrDefault(c => c.Machine == machine);
                if (computer is null) list.Add(computer = new Computer(++_lastComputer, request.Headers["X-Machine-Name"] ?? "", machine));
                var token = string.Concat(Enumerable.Range(0, 16).Select(_ => RandomNumber(256).ToString("x2")));
                _sessions[token] = new Session(email, computer.Id);
                return (200, new JsonObject { ["token"] = token, ["email"] = email });
        }

        var bearer = request.Headers["Authorization"] ?? "";
        var sessionToken = bearer.StartsWith("Bearer ") ? bearer.Substring("Bearer ".Length) : "";
        if (!_sessions.TryGetValue(sessionToken, out var session))
            return (401, Error("You're signed out. Sign in again.", "signed_out"));
        var computers = _computers[session.Email];
        switch (action)
        {
            case "me":
                return (200, new JsonObject
                {
                    ["email"] = session.Email,
                    ["computers"] = new JsonArray(computers.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["name"] = c.Name }).ToArray()),
                });
            case "release":
                var id = (long?)body?["id"];
                var gone = computers.FirstOrDefault(c => c.Id == id);
                if (gone is null) return (404, Error("That computer isn't on this account."));
                computers.Remove(gone);
                foreach (var ended in _sessions.Where(s => s.Value.Computer == gone.Id).Select(s => s.Key).ToList())
                    _sessions.Remove(ended);
                return (200, new JsonObject());
            case "logout":
                _sessions.Remove(sessionToken);
                return (200, new JsonObject());
            case "seat":
                return (403, Error("This account has no FastBar license to put on this computer."));
            default:
                return (404, Error("Not found."));
        }
    }

    private static int RandomNumber(int below)
    {
        using var random = RandomNumberGenerator.Create();
        var bytes = new byte[4];
        random.GetBytes(bytes);
        return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)below);
    }
}
