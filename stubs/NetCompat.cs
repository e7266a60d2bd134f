// Stand-in for the parts of modern .NET that net48 and Mono lack and Polyfill doesn't give:
// C# 14 extension members, so the project's files compile and run unchanged.
using System.Diagnostics;
using System.Net;
using System.Reflection;

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of modern Windows Forms; Mono has none of them.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

public static class NetCompat
{
    extension(Application)
    {
        /// <summary>Mono has no DPI modes: nothing is set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(Environment)
    {
        /// <summary>The entry assembly's file: under Mono the process itself is the runtime.</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

        public static int ProcessId
        {
            get { using var self = Process.GetCurrentProcess(); return self.Id; }
        }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0, at;
            while ((at = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, at - start).Append(newValue);
                start = at + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}
