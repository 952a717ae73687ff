/*
 * A WPF dialog that shows the hardware ID and collects the customer and device names. Its four
 * action buttons call LicenseClient to check or activate online, export a request file or import a
 * license file. Every action runs through Busy, which disables the buttons and turns any exception
 * into status text. Complete closes the dialog with DialogResult true once a result reports
 * Allowed; until then the window stays open for another attempt.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Hive.Licensing.Windows;

/// <summary>WPF activation surface matching Hive's white setup/license interface.</summary>
internal sealed class ActivationWindow : Window
{
    readonly LicenseClient _client;
    readonly TextBox _customer = new();
    readonly TextBox _device = new();
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 14, 0, 12) };
    readonly Button _request = new() { Content = "Request online" };
    readonly Button _activate = new() { Content = "Activate online" };
    readonly Button _export = new() { Content = "Export request" };
    readonly Button _import = new() { Content = "Import license" };
    /// <summary>
    /// Set only by Busy and Complete; while true, the Closing handler refuses to close the window
    /// and Busy ignores further clicks.
    /// </summary>
    bool _busy;
    public ActivationWindow(LicenseClient client, string name, string message)
    {
        _client=client;
        Title = name + " · License"; Width = 580; Height = 710; MinWidth = 500; MinHeight = 500;
        // The 30-pixel gap keeps the window inside the screen's work area; the ScrollViewer below
        // lets content taller than that scroll instead of being cut off.
        MaxHeight = SystemParameters.WorkArea.Height - 30;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White; FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        var root = new StackPanel { Margin = new Thickness(28) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(new TextBlock { Text = name, FontSize = 27, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = "Activate once. Use this computer offline afterwards.", Margin = new Thickness(0,8,0,18), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = "Hardware ID", FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBox { Text = client.HardwareId, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(10), Margin = new Thickness(0,8,0,8), FontFamily = new FontFamily("Consolas") });
        var copy = new Button { Content = "Copy hardware ID", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12,6,12,6) };
        copy.Click += (_,_) => Clipboard.SetText(client.HardwareId);
        root.Children.Add(copy);
        root.Children.Add(new TextBlock { Text = "Customer / company", Margin=new Thickness(0,18,0,6) });
        _customer.Padding = new Thickness(9); _customer.MaxLength=160; _customer.Text=client.Customer; root.Children.Add(_customer);
        root.Children.Add(new TextBlock { Text = "Device name", Margin=new Thickness(0,12,0,6) });
        _device.Padding = new Thickness(9); _device.MaxLength=120; _device.Text=Environment.MachineName; root.Children.Add(_device);
        _status.Text=message; root.Children.Add(_status);
        var actions = new WrapPanel();
        root.Children.Add(actions);
        foreach (var button in new[] { _activate, _request, _export, _import })
        {
            button.Padding = new Thickness(14,10,14,10); button.Margin = new Thickness(0,0,10,10); actions.Children.Add(button);
        }
        _activate.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x34, 0x34)); _activate.Foreground = Brushes.White;
        // Request and Activate call CheckAsync with the same trimmed fields and differ only in the
        // first argument; Request skips RequireDetails, so it runs even with empty names.
        _request.Click += async (_,_) => await Busy(async () => Complete(await _client.CheckAsync(false, _customer.Text.Trim(), _device.Text.Trim(), true)));
        _activate.Click += async (_,_) => await Busy(async () => { RequireDetails(); Complete(await _client.CheckAsync(true, _customer.Text.Trim(), _device.Text.Trim(), true)); });
        // Cancelling the save dialog leaves the status text unchanged; RequireDetails runs first,
        // so empty names stop the export before any dialog opens.
        _export.Click += async (_,_) => await Busy(async () => { RequireDetails(); var d = new SaveFileDialog { Filter="Hive license request|*.hiverequest", FileName="Hive-"+Environment.MachineName+".hiverequest" }; if (d.ShowDialog(this)==true) { await _client.ExportRequestAsync(d.FileName,_customer.Text,_device.Text); _status.Text="Request exported. Transfer it to your administrator. Import the signed license file they return; this PC does not need internet access."; } });
        _import.Click += async (_,_) => await Busy(async () => { var d=new OpenFileDialog{Filter="Hive license|*.hivelicense|JSON license|*.json",CheckFileExists=true}; if(d.ShowDialog(this)==true) Complete(await _client.ImportLicenseAsync(d.FileName)); });
        root.Children.Add(new TextBlock { Text="For a permanently offline PC: Export request → administrator imports and grants it in License Manager → transfer the downloaded license back → Import license. Use the License button later to import an updated license. A perpetual license has no expiry or online renewal requirement.", TextWrapping=TextWrapping.Wrap, Foreground=Brushes.DimGray, Margin=new Thickness(0,12,0,0) });
        // Stops the user closing the window mid-operation, which would otherwise abandon an
        // awaited client call.
        Closing += (_,e)=> { if (_busy) e.Cancel=true; };
    }
    /// <summary>
    /// Throws rather than returning false so that Busy's catch shows the message in the status line
    /// like any client error.
    /// </summary>
    void RequireDetails()
    {
        if (string.IsNullOrWhiteSpace(_customer.Text) || string.IsNullOrWhiteSpace(_device.Text)) throw new ArgumentException("Enter the customer and device name first.");
    }
    /// <summary>
    /// _busy is cleared before setting DialogResult because setting it closes the window, and the
    /// Closing handler would cancel that close while _busy is still true.
    /// </summary>
    void Complete(LicenseCheck result)
    {
        _status.Text=result.Message;
        if(result.Allowed) { _busy=false; DialogResult=true; }
    }
    async Task Busy(Func<Task> operation)
    {
        // Guards against re-entry, for example a second click queued before the buttons are
        // disabled.
        if (_busy) return;
        _busy=true; foreach(var button in new[]{_request,_activate,_export,_import}) button.IsEnabled=false;
        // The finally block re-enables the buttons and clears the flag whether the operation
        // succeeded, failed or was skipped by a cancelled file dialog.
        try { await operation(); } catch(Exception ex) { _status.Text=ex.Message; } finally { _busy=false; foreach(var button in new[]{_request,_activate,_export,_import}) button.IsEnabled=true; }
    }
}
