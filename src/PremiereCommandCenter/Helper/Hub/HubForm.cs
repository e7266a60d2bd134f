/*
 * Builds the Hub window from three tabs whose buttons and check boxes each send one named request
 * through HubBridge via Call. Call shows whatever the reply carries: a reply with plugin state, or
 * with that state under "state", refreshes the products and licenses views, and one with
 * "signedIn" refreshes the account view. The bridge's progress events come in through Emit and are
 * posted to the window's thread with BeginInvoke. When the window is shown it loads licenses and
 * then the account, and any change to the license store asks for the whole state again until the
 * window closes.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using PremiereCommandCenter.Helper.Licenses;
using PremiereCommandCenter.Helper.Logging;

namespace PremiereCommandCenter.Helper.Hub;

/// <summary>The Hub window: products, licenses and account tabs, each control one HubBridge request.</summary>
internal sealed class HubForm : Form
{
    /// <summary>
    /// These must match the names passed to Tab, since the constructor selects the starting tab by
    /// TabPages[page]; HubProgram replaces any other --hub page with products.
    /// </summary>
    public static readonly string[] Pages = { "products", "licenses", "account" };

    private readonly HubBridge _bridge;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Bottom, Height = 12 };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 36 };
    /// <summary>
    /// Disposed when the window closes, which stops further license-store callbacks.
    /// </summary>
    private IDisposable? _watcher;

    private readonly Label _hubVersion = Caption(), _plugin = Caption(), _premiere = Caption(), _hubLatest = Caption();
    private readonly Button _install = new() { AutoSize = true }, _uninstall = new() { Text = "Uninstall FastBar", AutoSize = true };
    private readonly CheckBox _keepSettings = new() { Text = "Keep my settings", Checked = true, AutoSize = true };
    private readonly Button _updateHub = new() { Text = "Update Hub", AutoSize = true, Visible = false };
    private readonly LinkLabel _download = new() { Text = "Download page", AutoSize = true, Visible = false };
    /// <summary>
    /// Set by CheckHubAsync from the reply's url and sent back by the download link.
    /// </summary>
    private string? _downloadUrl;
    private readonly CheckBox _beta = new() { Text = "Beta builds", AutoSize = true };
    private readonly CheckBox _autoUpdate = new() { Text = "Update FastBar automatically", AutoSize = true };
    private readonly CheckBox _errorReports = new() { Text = "Send error reports", AutoSize = true };
    private readonly TextBox _changelog = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Size = new Size(560, 110) };
    private readonly ListBox _licenses = new() { Size = new Size(560, 150) };
    private readonly TextBox _key = new() { Width = 300 };
    private readonly Label _who = Caption();
    private readonly ListBox _computers = new() { Size = new Size(560, 120) };
    private readonly TextBox _email = new() { Width = 300 }, _code = new() { Width = 120 };

    public HubForm(string page)
    {
        Text = "IxreVik Hub";
        ClientSize = new Size(620, 520);
        StartPosition = FormStartPosition.CenterScreen;
        // The close callback is posted with BeginInvoke rather than called directly, so the window
        // closes on its own thread after the current message.
        _bridge = new HubBridge(Emit, () => BeginInvoke(new Action(Close)));

        Tab("products", "Products", _hubVersion, _plugin, _premiere,
            Row(_install, _uninstall, _keepSettings),
            Row(Button("Check for a Hub update", CheckHubAsync), _updateHub, _download), _hubLatest,
            Row(_beta, _autoUpdate, _errorReports),
            Row(Button("What's new", ChangelogAsync), Button("Open logs", () => Call("openFolder", new { which = "logs" }))),
            _changelog);
        Tab("licenses", "Licenses", _licenses,
            Row(_key, Button("Activate", () => Call("activateLicense", new { key = _key.Text }))),
            Row(Button("Remove", () => Call("removeLicense", new { product = (_licenses.SelectedItem as Item)?.Id })),
                Button("Refresh", () => Call("refreshLicenses"))));
        Tab("account", "Account", _who, _computers,
            Row(Caption("Email"), _email, Button("Send code", () => Call("accountCode", new { email = _email.Text }))),
            Row(Caption("Code"), _code, Button("Sign in", () => Call("accountSignIn", new { email = _email.Text, code = _code.Text }))),
            Row(Button("Activate this computer", () => Call("accountActivate", new { product = "fastbar" })),
                Button("Remove computer", () => Call("accountRemoveComputer", new { id = (_computers.SelectedItem as Item)?.Id })),
                Button("Sign out", () => Call("accountSignOut"))));
        Controls.AddRange(new Control[] { _tabs, _progress, _status });
        // A page name with no matching tab yields a null TabPage here.
        _tabs.SelectedTab = _tabs.TabPages[page];

        _install.Click += async (_, _) => await Call("install");
        _uninstall.Click += async (_, _) => await Call("uninstall", new { keepSettings = _keepSettings.Checked });
        _updateHub.Click += async (_, _) => await Call("updateHub");
        _download.LinkClicked += async (_, _) => await Call("openUrl", new { url = _downloadUrl });
        // Click, not CheckedChanged: showing the state sets the boxes without sending them back.
        _beta.Click += async (_, _) => await Call("setBeta", new { on = _beta.Checked });
        _autoUpdate.Click += async (_, _) => await Call("setAutoUpdate", new { product = "fastbar", on = _autoUpdate.Checked });
        _errorReports.Click += async (_, _) => await Call("setErrorReports", new { on = _errorReports.Checked });

        // The two requests run in this order, and each reply is shown by Call itself.
        Shown += async (_, _) =>
        {
            await Call("refreshLicenses");
            await Call("account");
        };
        // A change to the stored licenses asks for the full state, which Call hands to ShowState.
        _watcher = LicenseStore.Watch(() =>
        {
            // The watcher's timer can still fire once after the window is gone.
            try { BeginInvoke(new Action(async () => await Call("state"))); }
            catch (InvalidOperationException) { }
        });
        FormClosed += (_, _) => _watcher?.Dispose();
    }

    /// <summary>One request through the bridge; the reply updates whatever it carries, and a
    /// failure's sentence shows in the status line.</summary>
    internal async Task<JsonNode?> Call(string method, object? payload = null)
    {
        // Cleared first so an earlier failure doesn't stay on screen after a request that works.
        _status.Text = "";
        try
        {
            // A missing payload is sent as an empty object, so every request carries a JSON
            // object.
            var reply = await _bridge.CallAsync(method, JsonSerializer.SerializeToElement(payload ?? new { }));
            // The reply is turned into a node by its runtime type so the checks below can look
            // into it.
            var node = reply is null ? null : JsonSerializer.SerializeToNode(reply, reply.GetType());
            if (node is JsonObject obj)
            {
                // A reply can be the state itself, such as {plugin, version, …}, or wrap it, such
                // as {state: {…}}; both reach ShowState.
                if (obj["plugin"] is not null) ShowState(obj);
                else if (obj["state"] is JsonObject state) ShowState(state);
                // ContainsKey rather than a null check, so signedIn false still refreshes the
                // account view to "Not signed in."
                if (obj.ContainsKey("signedIn")) ShowAccount(obj);
            }
            return node;
        }
        catch (Exception e)
        {
            // Only unexpected failures are logged and reported; a HubException is already a
            // sentence for the person, and either way its message goes to the status line.
            if (e is not HubException) Log.Error($"FastEdit Hub request {method} failed", e);
            _status.Text = e.Message;
            return null;
        }
    }

    private void Emit(string name, object? data)
    {
        var node = JsonSerializer.SerializeToNode(data)!;
        BeginInvoke(new Action(() =>
        {
            // Every event is read for a percent, whatever its name.
            var percent = (int)node["percent"]!;
            // Clamped to the bar's 0–100 range: 130 shows as 100, -5 as 0.
            _progress.Value = Math.Max(0, Math.Min(100, percent));
            // Only a "progress" event shows its phase text; any other name is shown as the Hub
            // download, so percent 42 gives "Downloading IxreVik Hub… 42%".
            _status.Text = name == "progress" ? (string?)node["phase"] : $"Downloading IxreVik Hub… {percent}%";
        }));
    }

    private void ShowState(JsonObject s)
    {
        var plugin = s["plugin"]!;
        var state = (string?)plugin["state"];
        _hubVersion.Text = $"IxreVik Hub {s["version"]}";
        // For example, state "update" with installed 1.2 and featured 1.3 gives "FastBar 1.2 is
        // installed; 1.3 is out. Featured: 1.3."
        _plugin.Text = (state switch
        {
            "notInstalled" => "FastBar isn't installed.",
            "update" => $"FastBar {plugin["installed"]} is installed; {plugin["featured"]} is out.",
            _ => $"FastBar {plugin["installed"]} is installed.",
        }) + (plugin["featured"] is null ? " No release could be loaded." : $" Featured: {plugin["featured"]}.");
        _premiere.Text = $"Premiere Pro: {((bool)s["ixp"]!["found"]! ? "found" : "not found")}, " +
                         $"{((bool)s["ixp"]!["running"]! ? "running" : "not running")}.";
        // The same button installs or updates, depending on the reported state.
        _install.Text = state == "update" ? "Update FastBar" : "Install FastBar";
        _install.Enabled = (bool)plugin["canInstall"]!;
        _uninstall.Enabled = state != "notInstalled";
        _beta.Checked = (bool)s["beta"]!;
        _autoUpdate.Checked = (bool)plugin["autoUpdate"]!;
        _errorReports.Checked = (bool)s["errorReports"]!;

        // Rebuilt from scratch on each state: FastBar's own licence first when licensed, then one
        // entry per bar.
        _licenses.Items.Clear();
        var license = plugin["license"]!;
        if ((bool)license["licensed"]!)
            _licenses.Items.Add(new Item((string?)license["product"], $"FastBar — key {license["keyTail"]}, issued {license["issued"]}"));
        foreach (var bar in s["bars"]!.AsArray())
            _licenses.Items.Add(new Item((string?)bar!["product"], $"{bar["name"]} — key {bar["keyTail"]}, issued {bar["issued"]}"));
    }

    private void ShowAccount(JsonObject a)
    {
        var me = a["me"];
        // A missing "me" leaves the computer list empty.
        _who.Text = me is null ? "Not signed in." : $"Signed in as {me["email"]}. Its computers:";
        _computers.Items.Clear();
        foreach (var c in me?["computers"]?.AsArray() ?? new JsonArray())
            _computers.Items.Add(new Item((long?)c!["id"], $"{c["name"]} (#{c["id"]})"));
    }

    private async Task CheckHubAsync()
    {
        // A failed request returns null, so nothing here changes and the status line already holds
        // the message.
        if (await Call("hubUpdate") is not JsonObject r) return;
        bool update = (bool)r["update"]!, canInstall = (bool)r["canInstall"]!;
        _hubLatest.Text = r["latest"] is null ? "No IxreVik Hub release could be loaded."
            : update ? $"IxreVik Hub {r["latest"]} is out (this is {r["version"]}). {r["notes"]}"
            : $"IxreVik Hub {r["version"]} is current.";
        // An update that can be installed shows Update Hub; one that can't shows the download link
        // instead; with no update both stay hidden.
        _updateHub.Visible = update && canInstall;
        _download.Visible = update && !canInstall;
        _downloadUrl = (string?)r["url"];
    }

    private async Task ChangelogAsync()
    {
        if (await Call("changelog") is JsonArray versions)
            _changelog.Text = string.Join("\r\n\r\n", versions.Select(v => $"{v?["version"]} — {v?["date"]}\r\n{v?["notes"]}"));
    }

    private void Tab(string name, string title, params Control[] controls)
    {
        // Controls stack top to bottom in one column and the tab scrolls when they don't fit.
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        flow.Controls.AddRange(controls);
        // Name is the key the constructor's TabPages[page] looks up.
        var tab = new TabPage(title) { Name = name };
        tab.Controls.Add(flow);
        _tabs.TabPages.Add(tab);
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange(controls);
        return row;
    }

    private static Button Button(string text, Func<Task> click)
    {
        var button = new Button { Text = text, AutoSize = true };
        // The handler awaits the task; Call catches its own failures and shows them.
        button.Click += async (_, _) => await click();
        return button;
    }

    /// <summary>
    /// Width capped at 580 with no height limit, so long text wraps instead of running past the
    /// tab.
    /// </summary>
    private static Label Caption(string text = "") => new() { Text = text, AutoSize = true, MaximumSize = new Size(580, 0) };

    /// <summary>A list entry: the id a request names, shown as its text.</summary>
    private sealed record Item(object? Id, string Text)
    {
        /// <summary>
        /// The ListBox shows this text while requests use Id.
        /// </summary>
        public override string ToString() => Text;
    }
}
