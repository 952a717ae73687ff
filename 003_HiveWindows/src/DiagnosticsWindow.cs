/*
 * Shows connection diagnostics in a window built in code, with a local section and a site gateway
 * section. Callers fill each section separately through the public methods. Each call replaces one
 * stored string and redraws the read-only text box as local text followed by remote text. A button
 * copies the combined report to the clipboard.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Hive.Core;

namespace Hive.Windows;

public sealed class DiagnosticsWindow : Window
{
    readonly TextBox _report;
    /// <summary>
    /// Both sections start empty, so whichever report arrives first shows on its own.
    /// </summary>
    string _local = "";
    string _remote = "";

    public DiagnosticsWindow()
    {
        Title = "Hive connection diagnostics";
        Width = 760;
        Height = 650;
        MinWidth = 500;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var container = new DockPanel { Margin = new Thickness(24) };
        Content = container;
        var title = new TextBlock { Text = "Connection diagnostics", FontSize = 24, Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(title, Dock.Top);
        container.Children.Add(title);
        var copy = new Button
        {
            Content = "Copy report",
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(15, 8, 15, 8)
        };
        // Copies the text as currently shown, even when one section is still pending.
        copy.Click += (_, _) => Clipboard.SetText(_report.Text);
        DockPanel.SetDock(copy, Dock.Bottom);
        container.Children.Add(copy);
        _report = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = "Running local checks…"
        };
        // The text box is added last, so the dock panel gives it the space left between the title
        // and the button.
        container.Children.Add(_report);
    }

    public void Local(DiagnosticReport report) { _local = Format("This computer", report); Render(); }
    public void Remote(DiagnosticReport report) { _remote = Format("Site gateway", report); Render(); }
    public void RemotePending() { _remote = "SITE GATEWAY\nWaiting for the site computer…\n"; Render(); }
    /// <summary>
    /// An error replaces only the remote section; the local results stay on screen.
    /// </summary>
    public void Error(string text) { _remote = text; Render(); }

    /// <summary>
    /// For "This computer", the result starts with "THIS COMPUTER · " and the short local
    /// completion time. Each check follows as "Name: State" with its detail on the next line, and
    /// blank lines separate the checks. A trailing blank line keeps the remote section apart.
    /// </summary>
    static string Format(string label, DiagnosticReport report)
        => $"{label.ToUpperInvariant()} · {report.CompletedAt.ToLocalTime():g}\n\n" +
           string.Join("\n\n", report.Checks.Select(c => $"{c.Name}: {c.State}\n{c.Detail}")) + "\n\n";

    /// <summary>
    /// The local section always comes before the remote one.
    /// </summary>
    void Render() => _report.Text = _local + _remote;
}
