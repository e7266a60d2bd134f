using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using LicenseServer;

// The program keeps its state in files and statics of one home folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxreVikHelper.Tests;

/// <summary>The stand-in server the tests talk to, and the program run as its user runs it.</summary>
internal static class Stand
{
    public static readonly string Data = NewFolder();
    public static readonly int Port = FreePort();
    public static string Url => $"http://127.0.0.1:{Port}";
    /// <summary>What the stand-in prints: requests, and the sign-in codes it "mails".</summary>
    public static readonly StringWriter Printed = new();
    private static StandInServer? _server;
    private static string Here => Path.GetDirectoryName(typeof(Stand).Assembly.Location)!;
    public static string Exe => Path.Combine(Here, "IxreVikHelper.exe");

    // Before any test: the program reads the server's address once per process.
    [ModuleInitializer]
    internal static void Start()
    {
        File.Copy(Path.Combine(Here, "data", "changelog.json"), Path.Combine(Data, "changelog.json"));
        Environment.SetEnvironmentVariable("FASTBAR_LICENSE_SERVER", Url);
        // No message loop runs here: the windows' awaits go on without one.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        Run();
    }

    public static void Run() => _server = new StandInServer(Port, Data, TextWriter.Synchronized(Printed));

    public static void Stop() => _server?.Dispose();

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixrevik-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Puts a release file in the stand-in's data folder until disposed.</summary>
    public static Removal Release(string folder, string name, byte[] bytes)
    {
        var file = Path.Combine(Data, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
        return new Removal(file);
    }

    public sealed class Removal(string file) : IDisposable
    {
        public void Dispose() => File.Delete(file);
    }

    /// <summary>Runs the exe (or another copy of it, named first) under Mono with its own home
    /// folder, as its user starts it.</summary>
    public static (int Code, string Error) RunExe(string home, params string[] args)
    {
        if (!args[0].EndsWith(".exe")) args = new[] { Exe }.Concat(args).ToArray();
        var psi = new ProcessStartInfo("mono")
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
            Arguments = string.Join(" ", args.Select(a => "\"" + a + "\"")),
        };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["FASTBAR_LICENSE_SERVER"] = Url;
        using var process = Process.Start(psi)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120_000)) { process.Kill(); throw new TimeoutException(string.Join(" ", args)); }
        return (process.ExitCode, error.Result);
    }

    public static void Succeeds(string home, params string[] args)
    {
        var (code, error) = RunExe(home, args);
        Assert.True(code == 0, $"exit {code}: {error}\n{LogOf(home)}");
    }

    public static string HubFolder(string home) => Path.Combine(home, ".local", "share", "IxreVik Hub");
    public static string InstalledExe(string home) => Path.Combine(HubFolder(home), "app", "IxreVikHelper.exe");
    public static string PluginFolder(string home) =>
        Path.Combine(home, ".config", "Adobe", "UXP", "Plugins", "External", "com.fastbar.premiere");
    public static string RunEntries(string home) =>
        Read(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml"));
    public static string LogOf(string home) => Read(Path.Combine(HubFolder(home), "logs", "hub.log"));
    private static string Read(string file) => File.Exists(file) ? File.ReadAllText(file) : "";

    /// <summary>Waits for work the program left running in the background.</summary>
    public static bool WaitFor(Func<bool> done, int seconds = 90)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(250);
        }
        return true;
    }
}
