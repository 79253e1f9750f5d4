namespace AgentJobVisibility.App.Services;

/// <summary>An update that was found, ready to be downloaded and applied.</summary>
public sealed class UpdateCheckResult
{
    /// <summary>
    /// Defaults to empty so the version is never null, even when not set.
    /// </summary>
    public string Version { get; init; } = "";

    public string? ReleaseNotes { get; init; }

    public long SizeBytes { get; init; }

    /// <summary>Whatever the update service needs to download and apply this update.</summary>
    public object? Handle { get; init; }
}
