/*
 * Ties a LicenseClient to the WPF app's lifetime. LicenseGate runs the startup offline check and,
 * on refusal, shows ActivationWindow; on success it creates a LicenseSession, which becomes
 * Current. Attach starts a one-minute timer that revalidates the cached lease offline. On a
 * refusal or error it disables and closes the main window, and closing that window disposes the
 * session and its client. ManageAsync pauses the timer around the activation dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Hive.Licensing.Windows;

public sealed class LicenseSession : IDisposable
{
    private readonly LicenseClient _client;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Prevents overlapping validations when a tick or ManageAsync arrives while an awaited check
    /// is still running.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Stored by Attach so ManageAsync can revalidate at once; null until Attach runs.
    /// </summary>
    private Func<Task>? _validateOnce;
    /// <summary>
    /// Last constructed session; Dispose clears it only if it still points at that session.
    /// </summary>
    public static LicenseSession? Current { get; private set; }
    public SignedLease? Lease => _client.CurrentLease;

    internal LicenseSession(LicenseClient client)
    {
        _client = client;
        Current = this;
    }

    public void Attach(Window main, Func<Task>? onInvalid = null, Func<SignedLease, Task>? onRefresh = null)
    {
        async Task ValidateOnce()
        {
            if (_checking) return;
            _checking = true;
            try
            {
                // This timer only revalidates the already-installed activation file offline.
                var result = await _client.CheckAsync();
                if (result.Allowed)
                {
                    // onRefresh receives the lease after each successful check; its exceptions are
                    // swallowed so they never close the app.
                    if (onRefresh is not null && Lease is not null)
                        try { await onRefresh(Lease); } catch (Exception) { }
                    return;
                }
                // Stopping the timer and disabling the window first keeps further ticks and input
                // out while the callbacks and message box run.
                _timer.Stop(); main.IsEnabled = false;
                if (onRefresh is not null && Lease is not null)
                    try { await onRefresh(Lease); } catch (Exception) { }
                if (onInvalid is not null) try { await onInvalid(); } catch (Exception) { }
                MessageBox.Show(main, result.Message + "\n\nThe application will close. Import an updated license to restore access.", "Hive · License required", MessageBoxButton.OK, MessageBoxImage.Warning);
                main.Close();
            }
            catch (Exception) { _timer.Stop(); main.IsEnabled = false; if (onInvalid is not null) try { await onInvalid(); } catch (Exception) { } MessageBox.Show(main, "The local license could not be verified. The application will close.", "Hive · License required"); main.Close(); }
            finally { _checking = false; }
        }
        _validateOnce = ValidateOnce;
        _timer.Tick += async (_, _) => await ValidateOnce();
        // Closing the main window disposes the session, which stops the timer and disposes the
        // client.
        main.Closed += (_, _) => Dispose();
        _timer.Start();
    }

    public async Task ManageAsync(Window owner, string name)
    {
        _timer.Stop();
        var result = await _client.CheckAsync();
        new ActivationWindow(_client, name, result.Message) { Owner = owner }.ShowDialog();
        if (_validateOnce is not null) await _validateOnce();
        // The timer resumes only if validation did not disable or close the owner.
        if (owner.IsVisible && owner.IsEnabled) _timer.Start();
    }

    public void Dispose()
    {
        _timer.Stop();
        if (ReferenceEquals(Current, this)) Current = null;
        _client.Dispose();
    }
}

public static class LicenseGate
{
    public static async Task<LicenseSession?> EnsureAsync(string applicationId, string name)
    {
        LicenseClient? client = null;
        try
        {
            client = new LicenseClient(applicationId);
            var result = await client.CheckAsync();
            // On success the session takes ownership of the client; every other path disposes it.
            if (result.Allowed) return new LicenseSession(client);
            var dialog = new ActivationWindow(client, name, result.Message);
            // A true dialog result is accepted without another check; the session's next
            // validation judges the lease.
            if (dialog.ShowDialog() == true) return new LicenseSession(client);
            client.Dispose();
            return null;
        }
        catch (Exception ex)
        {
            client?.Dispose();
            MessageBox.Show("License setup failed: " + ex.Message, name + " · License required", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }
}
