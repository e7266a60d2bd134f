/*
 * Opens the Hub window on its licenses page and checks that a call through it returns the server's
 * changelog, while a refusal ends as a null reply with its sentence in a status label.
 */
using System.Text.Json.Nodes;
using PremiereCommandCenter.Helper.Hub;

namespace IxreVikHelper.Tests;

public class HubFormTests
{
    [Fact]
    public async Task The_window_shows_the_changelog_and_a_refusal_in_its_status_line()
    {
        using var form = new HubForm("licenses");
        var changelog = Assert.IsType<JsonArray>(await form.Call("changelog"));
        Assert.Equal("1.0.0", (string?)changelog[0]!["version"]);

        Assert.Null(await form.Call("activateLicense", new { key = "" }));
        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Paste a license key.");
    }
}
