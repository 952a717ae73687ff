/*
 * Shows one site's coordination data from the server and lets the user post notes, reserve
 * maintenance time and cancel their own reservations. The constructor builds the whole control
 * tree in code and wires each button to a request on the shared HiveClient. After a successful
 * request the handler calls Load, which fetches the site's coordination JSON and rebuilds the
 * details panel from it. Request errors never propagate; their messages go into one shared text
 * line.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Hive.Core;
using Hive.Windows.Services;

namespace Hive.Windows;

public sealed class CoordinationWindow : Window
{
    private readonly HiveClient _client;
    private readonly DeviceInfo _site;
    /// <summary>
    /// Compared with each reservation's technicianId in Load, so only matching reservations get a
    /// Cancel button.
    /// </summary>
    private readonly string _ownId;
    /// <summary>
    /// Emptied and refilled by every Load, but only after the fetch has succeeded, so a failed
    /// refresh keeps the previous content.
    /// </summary>
    private readonly StackPanel _details = new();
    /// <summary>
    /// Shared status line for every handler's exception message; a successful Load blanks it.
    /// </summary>
    private readonly TextBlock _message = new() { Margin = new Thickness(0, 12, 0, 12) };

    public CoordinationWindow(HiveClient client, DeviceInfo site, string ownId)
    {
        _client = client; _site = site; _ownId = ownId;
        Title = $"Hive site coordination — {site.Name}"; Width = 760; Height = 730; MinWidth = 550; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stack = new StackPanel { Margin = new Thickness(24) }; Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(new TextBlock { Text = site.Name, FontSize = 24, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = "See who is helping, share notes and reserve maintenance time. Reservations coordinate work; they do not block other authorized VPN connections.", Margin = new Thickness(0,12,0,16) });
        var refresh = new Button { Content = "Refresh site activity", HorizontalAlignment = HorizontalAlignment.Left };
        refresh.Click += async (_, _) => await Load();
        stack.Children.Add(refresh); stack.Children.Add(_message); stack.Children.Add(_details);
        stack.Children.Add(new TextBlock { Text = "Session / site note", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,18,0,8) });
        var note = new TextBox { AcceptsReturn = true, Height = 90, MaxLength = 2000, TextWrapping = TextWrapping.Wrap }; stack.Children.Add(note);
        var add = new Button { Content = "Add note", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 20) };
        // The button stays disabled until the request finishes, so repeated clicks cannot post the
        // same note twice. The box is cleared only after the post succeeds, so the text survives a
        // failure.
        add.Click += async (_, _) => { add.IsEnabled = false; try { await _client.Post($"api/sites/{_site.Id}/notes", new { text = note.Text }); note.Clear(); await Load(); } catch (Exception e) { _message.Text = e.Message; } finally { add.IsEnabled = true; } };
        stack.Children.Add(add);
        stack.Children.Add(new TextBlock { Text = "Reserve maintenance time", FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = "Start in local time (yyyy-MM-dd HH:mm)", Margin = new Thickness(0, 10, 0, 5) });
        // Formatted with the invariant culture and the same pattern that the reserve handler
        // parses, so the five-minutes-ahead default is always accepted.
        var start = new TextBox { Text = DateTime.Now.AddMinutes(5).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) }; stack.Children.Add(start);
        // SelectedIndex 1 selects 60. Because the items are ints, the (int) cast on SelectedItem
        // in the reserve handler holds.
        var duration = new ComboBox { ItemsSource = new[] { 30, 60, 120, 240, 480 }, SelectedIndex = 1, Margin = new Thickness(0,8,0,8) }; stack.Children.Add(new TextBlock { Text = "Duration in minutes", Margin = new Thickness(0,10,0,0) }); stack.Children.Add(duration);
        var reason = new TextBox { MaxLength = 500 }; stack.Children.Add(new TextBlock { Text = "Maintenance description" }); stack.Children.Add(reason);
        var reserve = new Button { Content = "Reserve time", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,12,0,0) };
        // The text must match the pattern exactly, or an ArgumentException ends up in _message.
        // The parsed time is marked Local, so the DateTimeOffset carries this machine's offset.
        // For example, 14:00 with 60 selected posts endsAt 15:00 at the same offset.
        reserve.Click += async (_, _) => { reserve.IsEnabled = false; try { if (!DateTime.TryParseExact(start.Text, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)) throw new ArgumentException("Enter local time as yyyy-MM-dd HH:mm."); var startAt = new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Local)); await _client.Post($"api/sites/{_site.Id}/reservations", new { startsAt = startAt, endsAt = startAt.AddMinutes((int)duration.SelectedItem), note = reason.Text }); await Load(); } catch (Exception e) { _message.Text = e.Message; } finally { reserve.IsEnabled = true; } };
        stack.Children.Add(reserve);
        // The first fetch waits for Loaded, so the controls already exist when Load fills them.
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        // GetProperty throws on a missing key and the Get methods throw on a wrong JSON kind.
        // Either lands in the catch below, leaving whatever rows were already added.
        try {
            var data = await _client.Get<JsonElement>($"api/sites/{_site.Id}/coordination");
            _details.Children.Clear(); _message.Text = "";
            _details.Children.Add(new TextBlock { Text = "Technicians with VPN access active", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,8) });
            // A null lastHandshake gets a waiting message. Otherwise the time is converted to
            // local time and shown in the short "g" format.
            foreach (var peer in data.GetProperty("vpnPeers").EnumerateArray()) _details.Children.Add(new TextBlock { Text = $"{peer.GetProperty("name").GetString()} · {(peer.GetProperty("lastHandshake").ValueKind == JsonValueKind.Null ? "awaiting a verified tunnel handshake" : "last handshake " + peer.GetProperty("lastHandshake").GetDateTimeOffset().ToLocalTime().ToString("g"))}", Margin = new Thickness(0,0,0,8) });
            _details.Children.Add(new TextBlock { Text = "Current support sessions", FontWeight = FontWeights.SemiBold });
            // Turned into an array so that its Length can drive the empty placeholder below.
            var sessions = data.GetProperty("sessions").EnumerateArray().ToArray();
            foreach (var item in sessions) _details.Children.Add(new TextBlock { Text = $"{item.GetProperty("technicianName").GetString()} · active support session", Margin = new Thickness(0,6,0,0) });
            if (sessions.Length == 0) _details.Children.Add(new TextBlock { Text = "No active desktop support session.", Margin = new Thickness(0,6,0,10) });
            _details.Children.Add(new TextBlock { Text = "Reservations", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,16,0,8) });
            foreach (var r in data.GetProperty("reservations").EnumerateArray()) {
                // The id is captured per iteration, so each Cancel button posts its own
                // reservation.
                var panel = new DockPanel { Margin = new Thickness(0,5,0,5) }; var id = r.GetProperty("id").GetString();
                // The Cancel button is added before the text and docked right, so the text block,
                // added last, fills the remaining width.
                if (r.GetProperty("technicianId").GetString() == _ownId) { var cancel = new Button { Content = "Cancel", Margin = new Thickness(12,0,0,0) }; DockPanel.SetDock(cancel, Dock.Right); cancel.Click += async (_, _) => { try { await _client.Post($"api/reservations/{id}/cancel", new { }); await Load(); } catch (Exception e) { _message.Text = e.Message; } }; panel.Children.Add(cancel); }
                // The start shows date and time ("g"), but the end shows only the time ("t").
                panel.Children.Add(new TextBlock { Text = $"{r.GetProperty("startsAt").GetDateTimeOffset().ToLocalTime():g} – {r.GetProperty("endsAt").GetDateTimeOffset().ToLocalTime():t}\n{r.GetProperty("author").GetString()}: {r.GetProperty("note").GetString()}" });
                _details.Children.Add(panel);
            }
            _details.Children.Add(new TextBlock { Text = "Recent notes", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,16,0,8) });
            foreach (var n in data.GetProperty("notes").EnumerateArray()) _details.Children.Add(new TextBlock { Text = $"{n.GetProperty("author").GetString()} · {n.GetProperty("createdAt").GetDateTimeOffset().ToLocalTime():g}\n{n.GetProperty("text").GetString()}", Margin = new Thickness(0,6,0,12) });
        } catch (Exception e) { _message.Text = e.Message; }
    }
}
