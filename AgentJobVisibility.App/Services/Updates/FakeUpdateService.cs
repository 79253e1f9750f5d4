namespace AgentJobVisibility.App.Services;

/// <summary>
/// Stand-in that lets the check / progress / restart flow be exercised
/// without Velopack or a server.
/// </summary>
public sealed class FakeUpdateService : IUpdateService
{
    public bool IsSupported => true;

    public string? UnsupportedReason => null;   // fake is always supported, even in portable

    public string CurrentVersion => AppVersion.Current;

    public Task<UpdateCheckResult?> CheckAsync(string? skipVersion, CancellationToken ct)
    {
        // The prerelease suffix is dropped before parsing, e.g. "1.3.0-beta" becomes 1.3.0.
        // Unparsable text falls back to 0.1.0.
        var cur = Version.TryParse(AppVersion.Current.Split('-')[0], out var parsed) ? parsed : new Version(0, 1, 0);
        // The offer is always one minor version ahead, so every check finds an update: 1.3.0
        // offers 1.4.0.
        var fake = new Version(cur.Major, cur.Minor + 1, 0);
        return Task.FromResult<UpdateCheckResult?>(new UpdateCheckResult
        {
            Version = fake.ToString(),
            ReleaseNotes = "## What's new\n\n- Simulated update for testing the update experience.\n- Nothing will actually be installed.",
            SizeBytes = 42_000_000,
        });
    }

    public async Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct)
    {
        // This makes 26 reports from 0 to 100 in steps of 4. With 80 ms delays it takes about 2
        // seconds.
        for (var p = 0; p <= 100; p += 4)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(p);
            await Task.Delay(80, ct).ConfigureAwait(false);
        }
    }

    public void ApplyAndRestart(UpdateCheckResult update)
    {
        // Intentionally no-op: a real install requires Velopack.
    }
}
