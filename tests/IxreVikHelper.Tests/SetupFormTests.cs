/*
 * Tests the setup window: rendering a named page to a PNG the size of the window's client area,
 * refusing unknown page names, and an install started from the window that ends on the done page.
 */
using System.Drawing;
using System.IO;
using PremiereCommandCenter.Helper.Setup;

namespace IxreVikHelper.Tests;

public class SetupFormTests
{
    [Fact]
    public void RenderToPng_writes_the_named_page_at_the_windows_size_and_refuses_an_unknown_one()
    {
        var file = Path.Combine(Stand.NewFolder(), "done.png");
        SetupForm.RenderToPng(file, "done");
        using (var form = new SetupForm())
        using (var png = Image.FromFile(file))
            Assert.Equal(form.ClientSize, png.Size);

        // An unknown name fails, and the message lists the four accepted pages.
        var e = Assert.Throws<ArgumentException>(() => SetupForm.RenderToPng(file, "finish"));
        Assert.Contains("welcome, progress, done, failed", e.Message);
    }

    [Fact]
    public async Task Install_from_the_window_ends_on_done_with_the_hub_in_place()
    {
        using var form = new SetupForm();
        Assert.Equal("welcome", form.Current);
        await form.InstallAsync();
        Assert.Equal("done", form.Current);
        // The installed exe must appear under Installer.InstallDir.
        Assert.True(File.Exists(Path.Combine(Installer.InstallDir, "IxreVikHelper.exe")));
    }
}
