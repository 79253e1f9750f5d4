namespace AgentJobVisibility.Core.Licensing;

/// <summary>
/// Trial bound to this machine.
/// </summary>
public sealed record TrialMarker(
    string TrialKey,
    DateTime TrialExpiresUtc,
    string MachineName,
    string Checksum,
    DateTime? GraceStartedUtc = null);
