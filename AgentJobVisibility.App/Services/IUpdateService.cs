/*
 * Update handling: CheckAsync yields an UpdateCheckResult, which DownloadAsync (reporting integer
 * progress) and then ApplyAndRestart take in turn.
 */
namespace AgentJobVisibility.App.Services;

public interface IUpdateService
{
    bool IsSupported { get; }
    string UnsupportedReason { get; }
    string CurrentVersion { get; }
    Task<UpdateCheckResult> CheckAsync(string skipVersion, CancellationToken ct);
    Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct);
    void ApplyAndRestart(UpdateCheckResult update);
}
