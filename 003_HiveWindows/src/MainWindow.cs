/*
 * Builds the main window in code and drives every action through Busy, which runs one action at a
 * time, shows failures in the message line and afterwards re-reads the VPN service's status. On
 * load it fetches this computer's identity from the cloud into _me, and for a technician the list
 * of sites; while _me is null, Connect and Site coordination stay disabled. VPN actions are sent
 * through VpnService, while diagnostics combine the service's answer with the cloud's report for
 * the site.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Hive.Core;
using Hive.Licensing.Windows;
using Hive.Vpn;
using Hive.Windows.Services;

namespace Hive.Windows;

/// <summary>
/// The licensed main window: the VPN service's state, this computer's approved identity, and for a
/// technician the site to connect to. An unapproved computer gets no connect or coordination.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly SettingsStore _settings;
    private readonly HiveClient _client;
    private readonly TextBlock _identity = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _service = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0) };
    private readonly ComboBox _sites = new() { DisplayMemberPath = nameof(DeviceInfo.Name), Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _sitesLabel = new() { Text = "Site", Margin = new Thickness(0, 18, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button _connect = new() { Content = "Connect VPN" };
    private readonly Button _disconnect = new() { Content = "Disconnect" };
    private readonly Button _diagnostics = new() { Content = "Diagnostics" };
    private readonly Button _update = new() { Content = "Update VPN service" };
    private readonly Button _coordination = new() { Content = "Site coordination" };
    private readonly Button _license = new() { Content = "License" };
    /// <summary>
    /// Null until LoadIdentity succeeds, and it stays null when the computer is not approved; Busy
    /// enables Connect and coordination only once it is set.
    /// </summary>
    private DeviceInfo? _me;
    /// <summary>
    /// Set while an action runs; a click that arrives meanwhile is dropped, not queued.
    /// </summary>
    private bool _busy;

    public MainWindow(SettingsStore settings)
    {
        _settings = settings; _client = new HiveClient(settings);
        Style = (Style)FindResource(typeof(Window));
        Title = "Hive Gateway"; Width = 620; Height = 560; MinWidth = 480; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new StackPanel { Margin = new Thickness(28) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(new TextBlock { Text = "Hive Gateway", FontSize = 27, FontWeight = FontWeights.SemiBold });
        root.Children.Add(_identity); root.Children.Add(_service); root.Children.Add(_sitesLabel); root.Children.Add(_sites);
        var actions = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
        foreach (var button in new[] { _connect, _disconnect, _diagnostics, _update, _coordination, _license })
        {
            button.Padding = new Thickness(14, 10, 14, 10); button.Margin = new Thickness(0, 0, 10, 10); actions.Children.Add(button);
        }
        _connect.Style = (Style)FindResource("Primary");
        root.Children.Add(actions); root.Children.Add(_message);
        _connect.Click += async (_, _) => await Busy(async () =>
        {
            // A gateway connects as itself; a technician to the chosen site.
            string? site = _me!.Role == DeviceRole.Gateway ? null : (_sites.SelectedItem as DeviceInfo)?.Id ?? throw new ArgumentException("Choose a site first.");
            // The current licence lease, or null when there is no session, goes along with the
            // connect request.
            _message.Text = (await VpnService.Connect(_settings, site, LicenseSession.Current?.Lease)).Message;
        });
        _disconnect.Click += async (_, _) => await Busy(async () => _message.Text = (await VpnService.Disconnect()).Message);
        _diagnostics.Click += async (_, _) => await Busy(Diagnose);
        _update.Click += async (_, _) => await Busy(async () => _message.Text = (await VpnService.Update()).Message);
        // A gateway opens coordination for itself and a technician for the selected site; this
        // window is not run through Busy.
        _coordination.Click += (_, _) =>
        {
            var site = _me?.Role == DeviceRole.Gateway ? _me : _sites.SelectedItem as DeviceInfo;
            if (site is null) { _message.Text = "Choose a site first."; return; }
            new CoordinationWindow(_client, site, _settings.DeviceId) { Owner = this }.Show();
        };
        // Busy never disables the License button, so it stays usable while other actions run.
        _license.Click += async (_, _) => { if (LicenseSession.Current is { } session) await session.ManageAsync(this, "Hive VPN Client"); };
        // Loading runs through Busy, so the service status line is also filled in at start.
        Loaded += async (_, _) => await Busy(LoadIdentity);
        Closed += (_, _) => _client.Dispose();
    }

    /// <summary>The licence session's onInvalid: no tunnel stays up without a licence.</summary>
    public async Task StopForLicenseAsync() => await VpnService.Disconnect();

    private async Task LoadIdentity()
    {
        // An unapproved computer returns here with _me still null.
        if (!_settings.Approved)
        {
            _identity.Text = "This computer is not approved for Hive. Ask your administrator to approve it.";
            return;
        }
        _me = await _client.Get<DeviceInfo>("api/me");
        _identity.Text = $"{_me.Name} · {(_me.Role == DeviceRole.Gateway ? "site gateway" : "technician")}";
        if (_me.Role == DeviceRole.Technician)
        {
            // Sites are fetched for technicians only; gateways keep the list hidden.
            _sites.ItemsSource = await _client.Get<DeviceInfo[]>("api/sites");
            _sites.Visibility = _sitesLabel.Visibility = Visibility.Visible;
        }
    }

    private async Task Diagnose()
    {
        var window = new DiagnosticsWindow { Owner = this };
        // Shown before any request, so results fill in as they arrive.
        window.Show();
        DiagnosticReport local;
        try
        {
            var response = await VpnService.Diagnostics();
            local = new DiagnosticReport(DateTimeOffset.Now, [
                new DiagnosticCheck("VPN service", "Running", "Version " + response.Version),
                new DiagnosticCheck("Tunnel", response.Running ? "Connected" : "Not connected", response.Message),
                new DiagnosticCheck("NAT", response.NatStatus is null ? "Not in use" : "Running", response.NatStatus ?? "No userspace gateway runs on this computer.")]);
        }
        catch (Exception exception)
        {
            // A service that cannot be reached becomes a single Unavailable check instead of an
            // error.
            local = new DiagnosticReport(DateTimeOffset.Now, [new DiagnosticCheck("VPN service", "Unavailable", exception.Message)]);
        }
        window.Local(local);
        if (_me?.Role == DeviceRole.Gateway)
        {
            // A gateway uploads its local report to the cloud under its own id and shows no remote
            // part.
            await _client.Post($"api/sites/{_me.Id}/diagnostics", local);
            return;
        }
        // A technician with no site selected sees only the local report.
        if (_sites.SelectedItem is not DeviceInfo site) return;
        window.RemotePending();
        // The site's report is fetched from the cloud; a failure shows in the window, not in the
        // message line.
        try { window.Remote(await _client.Get<DiagnosticReport>($"api/sites/{site.Id}/diagnostics")); }
        catch (Exception exception) { window.Error("SITE GATEWAY\n" + exception.Message + "\n"); }
    }

    /// <summary>One action at a time; a failure becomes the message line and the service state is read again.</summary>
    private async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true; _connect.IsEnabled = _disconnect.IsEnabled = _diagnostics.IsEnabled = _update.IsEnabled = _coordination.IsEnabled = false;
        try { await action(); }
        catch (Exception exception) { _message.Text = exception.Message; }
        finally
        {
            // Runs even after a failure, so the status line is refreshed after every action; a
            // null status is shown as the service not running.
            var status = await BrokerClient.TryStatus();
            _service.Text = status is null
                ? "The VPN service is not running. Set it up from the Hive Gateway installer."
                : $"VPN service {status.Version}: {status.Message}";
            _busy = false; _disconnect.IsEnabled = _diagnostics.IsEnabled = _update.IsEnabled = true;
            // Connect and coordination stay disabled until an identity has loaded.
            _connect.IsEnabled = _coordination.IsEnabled = _me is not null;
        }
    }
}
