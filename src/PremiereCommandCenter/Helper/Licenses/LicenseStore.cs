using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PremiereCommandCenter.Helper.Licenses;

/// <summary>Reading and writing licenses.json: a JSON array of {product, key, token}.</summary>
public static partial class LicenseStore
{
    /// <summary>Every stored record; a missing or unreadable file reads as none.</summary>
    public static IReadOnlyList<LicenseEntry> Entries() =>
        Read().Select(n => new LicenseEntry((string?)n?["product"] ?? "", (string?)n?["key"] ?? "", (string?)n?["token"] ?? ""))
            .ToList();

    private static JsonArray Read()
    {
        try
        {
            return System.IO.File.Exists(File) ? JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonArray ?? new JsonArray() : new JsonArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new JsonArray();
        }
    }

    static void UpdateLocked(Action<JsonArray> change)
    {
        lock (Gate)
        {
            var list = Read();
            change(list);
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            // Written beside the file and moved over it, so a reader never sees half a file.
            var temp = File + ".tmp";
            System.IO.File.WriteAllText(temp, list.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            if (System.IO.File.Exists(File)) System.IO.File.Replace(temp, File, null);
            else System.IO.File.Move(temp, File);
        }
    }
}
