/*
 * Runs the caller's update check once four seconds after Start, then from a five-minute timer that
 * only acts when checks are enabled and the configured interval has passed. Settings are read at
 * each tick, so edits to the shared AppSettings take effect without a restart.
 */
using System.Windows.Threading;
using AgentJobVisibility.App.Models;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// Drives background checks: once shortly after start, then on the configured interval.
/// The check itself is passed in by the caller.
/// </summary>
public sealed class UpdateScheduler
{
    private readonly Func<bool, Task> _check;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer;

    public UpdateScheduler(AppSettings settings, Func<bool, Task> check)
    {
        _settings = settings;
        _check = check;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(5) };
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public void Start()
    {
        _timer.Start();
        _ = StartupCheckAsync();
    }

    public void Stop() => _timer.Stop();

    private async Task StartupCheckAsync()
    {
        // The start-up check ignores the interval and needs only CheckForUpdates.
        await Task.Delay(TimeSpan.FromSeconds(4));   // let the window paint first
        if (!_settings.CheckForUpdates)
            return;
        await RunAsync();
    }

    private async Task TickAsync()
    {
        if (!_settings.CheckForUpdates)
            return;
        // Values below one, such as 0, become a one-hour interval.
        var interval = TimeSpan.FromHours(Math.Max(1, _settings.UpdateIntervalHours));
        var last = _settings.LastUpdateCheck;
        // With no LastUpdateCheck the check runs; this class never sets that value.
        if (last is { } l && DateTime.UtcNow - l < interval)
            return;

        await RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            // Failures are swallowed so none escapes the timer's async event handler.
            await _check(false);
        }
        catch
        {
        }
    }
}
