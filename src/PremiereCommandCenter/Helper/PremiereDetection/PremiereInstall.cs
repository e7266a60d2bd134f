using System.Diagnostics;

namespace PremiereCommandCenter.Helper.PremiereDetection;

// Finds Premiere Pro install folders and the folder of a running Premiere process.
public static class PremiereInstall
{
    public static string? RunningFolder(IEnumerable<int> runningPids)
    {
        foreach (var pid in runningPids)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                // MainModule can throw for another user's or an elevated process; that pid is then
                // skipped.
                var dir = Path.GetDirectoryName(proc.MainModule?.FileName);
                // Returns the first pid whose folder can be read, so the order of the pids decides
                // between several instances.
                if (!string.IsNullOrEmpty(dir)) return dir;
            }
            catch
            {
                // denied or gone mid-look: try the next pid
            }
        }
        return null;
    }

    // "Adobe Premiere Pro*" folders containing a Premiere exe, under Program Files
    // and every fixed drive's Program Files, sorted by name descending per root.
    public static List<string> Folders()
    {
        var folders = new List<string>();
        var roots = new List<string?>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetEnvironmentVariable("ProgramW6432") ?? "",
        };
        try
        {
            roots.AddRange(DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => Path.Combine(d.RootDirectory.FullName, "Program Files")));
        }
        catch
        {
            // drive enumeration is best-effort: the two defaults above still apply
        }
        // Empty roots are dropped and duplicates removed, as Program Files and C:\Program Files
        // usually repeat.
        foreach (var root in roots.Where(r => r?.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var adobe = Path.Combine(root!, "Adobe");
            if (!Directory.Exists(adobe)) continue;
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(adobe, "Adobe Premiere Pro*")
                             .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    // Only folders with a Premiere exe at the top level count, which skips
                    // leftover folders.
                    bool hasExe = Directory.EnumerateFiles(dir, "*Premiere*.exe", SearchOption.TopDirectoryOnly).Any();
                    // The same folder can be reached from two roots, so it is added only once.
                    if (hasExe && !folders.Contains(dir, StringComparer.OrdinalIgnoreCase))
                        folders.Add(dir);
                }
            }
            catch
            {
                // that root is gone or denied: the others may still be readable
            }
        }
        return folders;
    }
}
