using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PremiereCommandCenter.Helper.Licenses;

/// <summary>A saved license — what the Licenses page lists and summary strings are built from.</summary>
public sealed record StoredLicense(
    string Product,
    string Key,
    string Issued,
    string Id,
    string KeyTail);

/// <summary>One license record: key + the token from activation.</summary>
public sealed record LicenseEntry(string Product, string Key, string Token);

public sealed class LicenseException : Exception
{
    public LicenseException(string message) : base(message) { }
}

/// <summary>The license gates.</summary>
public static class Licensing
{
    /// <summary>The FastBar product id.</summary>
    public const string FastBarProduct = "fastbar";

    /// <summary>Whether FastBar install surfaces require a license.</summary>
    public const bool FastBarRequiresLicense = true;

    /// <summary>The decision every gate calls. `required` is per-surface.</summary>
    public static bool IsLicensed(string product, bool required) =>
        !required || Provider.Current().Any(l => string.Equals(l.Product, product, StringComparison.OrdinalIgnoreCase));

    /// <summary>The shared install guard — one definition of the dead-product message.</summary>
    public static void RequireForInstall(string product, bool required, string name)
    {
        // With required false this passes without reading the provider, so optional surfaces never
        // touch license state.
        if (!IsLicensed(product, required))
            throw new LicenseException(
                $"{name} needs a license. Activate it in IxreVik Hub › Licenses first.");
    }

    /// <summary>The source of license status.</summary>
    public static ILicenseProvider Provider { get; } = new ServerLicenses();
}

/// <summary>Local license ledger (licenses.json).</summary>
public static partial class LicenseStore
{
    public static string File { get; } = System.IO.Path.Combine(Paths.Hub, "licenses.json");

    // Cross-process guard around the read-modify-write below.
    static System.Threading.Mutex CrossProcess() =>
        new(false, "Local\\JalleNia.Licenses");

    static readonly object Gate = new();

    /// <summary>The mutex is held across the whole cycle (read, modify, write).</summary>
    static void Update(Action<JsonArray> change)
    {
        // A fresh handle to the same named mutex each time; the name alone is what links
        // processes.
        using var mutex = CrossProcess();
        bool held = false;
        // If five seconds pass without ownership, held stays false and the update still runs
        // without the lock; only an owned mutex is released.
        try { held = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
        catch (System.Threading.AbandonedMutexException) { held = true; }
        try { UpdateLocked(change); }
        finally { if (held) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Materialized with ToList first, since removing nodes while enumerating the JsonArray would
    /// invalidate the enumeration.
    /// </summary>
    static void RemoveProduct(JsonArray list, string product)
    {
        foreach (var n in list.Where(l =>
            string.Equals((string?)l?["product"], product, StringComparison.OrdinalIgnoreCase)).ToList())
            list.Remove(n);
    }

    /// <summary>Record an activation. Same product replaces — one license per product per machine.</summary>
    public static void Save(LicenseEntry entry) => Update(list =>
    {
        // Removing matches case-insensitively before adding keeps at most one record per product,
        // whatever casing the old entry used.
        RemoveProduct(list, entry.Product);
        list.Add(new JsonObject
        {
            ["product"] = entry.Product,
            ["key"] = entry.Key,
            ["token"] = entry.Token,
        });
    });

    /// <summary>Deactivate: drop this product's record.</summary>
    public static void Remove(string product) => Update(list => RemoveProduct(list, product));

    /// <summary>Fires on any change to the file so every surface re-syncs.</summary>
    public static IDisposable Watch(Action changed)
    {
        // The watcher throws if its directory is missing, so the folder is created first, even
        // before any license is saved.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
        var watcher = new System.IO.FileSystemWatcher(
            System.IO.Path.GetDirectoryName(File)!, System.IO.Path.GetFileName(File))
        {
            NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.Size
                         | System.IO.NotifyFilters.LastWrite,
        };
        // Atomic-replace writers fire Created/Renamed, not Changed. Debounced — a panel writes repeatedly.
        System.Threading.Timer? debounce = null;
        void Fire(object s, System.IO.FileSystemEventArgs e)
        {
            // Each event restarts the 300 ms countdown, so a burst of writes produces one
            // callback, on a thread-pool thread.
            debounce?.Dispose();
            debounce = new System.Threading.Timer(_ => changed(), null, 300, System.Threading.Timeout.Infinite);
        }
        watcher.Changed += Fire;
        watcher.Created += Fire;
        watcher.Deleted += Fire;
        // Renamed carries RenamedEventArgs, so it is wrapped to reuse the same handler.
        watcher.Renamed += (s, e) => Fire(s, e);
        watcher.EnableRaisingEvents = true;
        // Disposing the watcher stops future events, but a timer already pending still fires once.
        return watcher;
    }
}
