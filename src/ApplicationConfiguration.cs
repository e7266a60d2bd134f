using System.Windows.Forms;
/// <summary>
/// App bootstrap: visual styles, GDI+ text rendering off, per-monitor V2 DPI awareness.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Keeps the GDI+ text-rendering default off, so controls draw text with GDI.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
