/*
 * Runs setup as four panels in one window, only one visible at a time through ShowPage. Install
 * runs Installer.InstallAsync with the defaults off the UI thread, and a Progress created on the
 * UI thread carries each step back to the bar and phase label. The outcome chooses the done or
 * failed page. RenderToPng builds the same window without showing it and paints one page into a
 * PNG control by control.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PremiereCommandCenter.Helper.Hub;
using PremiereCommandCenter.Helper.Logging;

namespace PremiereCommandCenter.Helper.Setup;

/// <summary>The interactive setup: welcome, progress, then done or failed, one page at a time.</summary>
public sealed class SetupForm : Form
{
    /// <summary>
    /// Must match the names given to Page; RenderToPng rejects any other name.
    /// </summary>
    private static readonly string[] PageNames = { "welcome", "progress", "done", "failed" };
    private readonly Dictionary<string, Panel> _pages = new();
    private readonly ProgressBar _bar = new() { Location = new Point(24, 90), Size = new Size(432, 22) };
    private readonly Label _phase = NewLabel("Getting ready…", 124);
    private readonly Label _done = NewLabel(
        $"IxreVik Hub {Installer.Version} is ready. It starts with Windows; open it to add your FastBar license.", 70);
    /// <summary>
    /// Replaced by the exception's message when the install fails.
    /// </summary>
    private readonly Label _failed = NewLabel($"The log has the details: {Log.FilePath}", 70);

    public SetupForm()
    {
        Text = "IxreVik Hub Setup";
        ClientSize = new Size(480, 260);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        Page("welcome", "Install IxreVik Hub",
            NewLabel($"This installs IxreVik Hub {Installer.Version} and starts it with Windows.\n\n" +
                     "FastBar for Premiere Pro comes from IxreVik Hub once its license is active.", 70),
            NewButton("Install", 270, async () => await InstallAsync()), NewButton("Cancel", 370, Close));
        Page("progress", "Installing…", _bar, _phase);
        Page("done", "IxreVik Hub is installed", _done,
            NewButton("Open IxreVik Hub", 230, () => { HubProgram.Launch(); Close(); }), NewButton("Close", 370, Close));
        Page("failed", "Setup didn't finish", _failed, NewButton("Close", 370, Close));
        ShowPage("welcome");
    }

    /// <summary>The Install button: runs the default install off the UI thread, then shows done or failed.</summary>
    internal async Task InstallAsync()
    {
        ShowPage("progress");
        // Progress posts each report to the thread that created it, here the UI thread, so the
        // installer can report from the pool thread.
        var progress = new Progress<(int percent, string phase)>(p => { _bar.Value = p.percent; _phase.Text = p.phase; });
        try
        {
            // Run on the thread pool so closing processes and copying files don't freeze the
            // window.
            await Task.Run(() => Installer.InstallAsync(Installer.Defaults, progress));
            ShowPage("done");
        }
        catch (Exception ex)
        {
            // Logs and reports the failure, then shows its message with the log's path.
            Log.Error("Setup failed", ex);
            _failed.Text = $"{ex.Message}\n\nThe log has the details: {Log.FilePath}";
            ShowPage("failed");
        }
    }

    /// <summary>
    /// The name of the page last shown.
    /// </summary>
    internal string Current { get; private set; } = "welcome";

    private void ShowPage(string name)
    {
        Current = name;
        foreach (var page in _pages) page.Value.Visible = page.Key == name;
    }

    /// <summary>Writes the window at <paramref name="page"/> (null: welcome) to a PNG, without
    /// showing it and without installing or starting anything.</summary>
    public static void RenderToPng(string file, string? page)
    {
        page ??= "welcome";
        // Checked before the form is built, e.g. "finished" throws and lists the four names.
        if (!PageNames.Contains(page))
            throw new ArgumentException($"Unknown page \"{page}\". The pages are {string.Join(", ", PageNames)}.", nameof(page));
        using var form = new SetupForm();
        form.ShowPage(page);
        // Sized to the client area, 480 by 260.
        using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
        // Mono's DrawToBitmap paints only the control itself, so the page and each of its controls
        // are drawn in turn (a window never shown reads every child as hidden).
        void Draw(Control control, Point at)
        {
            // At least 1 by 1, since a Bitmap needs a positive size even for a control with none.
            using (var part = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height)))
            {
                control.DrawToBitmap(part, new Rectangle(Point.Empty, part.Size));
                using var g = Graphics.FromImage(bitmap);
                g.DrawImage(part, at);
            }
            foreach (Control child in control.Controls)
                Draw(child, new Point(at.X + child.Left, at.Y + child.Top));
        }
        // The form is drawn first for its background, then the page and its controls over it.
        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        Draw(form._pages[page], Point.Empty);
        bitmap.Save(file, ImageFormat.Png);
    }

    private void Page(string name, string title, params Control[] controls)
    {
        // Hidden until ShowPage picks it.
        var panel = new Panel { Dock = DockStyle.Fill, Visible = false };
        panel.Controls.Add(new Label
        {
            Text = title, Location = new Point(24, 20), AutoSize = true,
            Font = new Font(Font.FontFamily, 14, FontStyle.Bold),
        });
        panel.Controls.AddRange(controls);
        _pages[name] = panel;
        Controls.Add(panel);
    }

    private static Label NewLabel(string text, int top) =>
        new() { Text = text, Location = new Point(24, top), Size = new Size(432, 110) };

    private static Button NewButton(string text, int left, Action click)
    {
        // Every button sits on the same row at top 210; only left differs.
        var button = new Button { Text = text, Location = new Point(left, 210), AutoSize = true, MinimumSize = new Size(86, 28) };
        button.Click += (_, _) => click();
        return button;
    }
}
