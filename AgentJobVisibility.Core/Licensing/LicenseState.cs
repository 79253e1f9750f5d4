/*
 * Holds the saved license and trial record, serialized with System.Text.Json. The JsonIgnore
 * members are computed or kept in memory only, and are never written.
 */
using System.Text.Json.Serialization;

namespace AgentJobVisibility.Core.Licensing;

public sealed class LicenseState
{
    public string? LicenseKey { get; set; }

    public DateTime? KeyEnteredUtc { get; set; }

    /// <summary>
    /// Defaults to this machine's name when the state is created, or when a loaded file lacks the
    /// field.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;

    public string? LicensedTo { get; set; }

    public DateTime? ExpiresUtc { get; set; }

    public int ServiceStatus { get; set; }

    public string? Message { get; set; }

    public DateTime? LastValidatedUtc { get; set; }

    public DateTime? LastAttemptUtc { get; set; }

    public DateTime? GraceStartedUtc { get; set; }

    public string? TrialKey { get; set; }

    public DateTime? TrialExpiresUtc { get; set; }

    public string? TrialChecksum { get; set; }

    public int StartCount { get; set; }

    [JsonIgnore]
    public bool HasKey => !string.IsNullOrWhiteSpace(LicenseKey);

    [JsonIgnore]
    public bool HasTrial => !string.IsNullOrWhiteSpace(TrialKey) && TrialExpiresUtc is not null;

    /// <summary>
    /// Set in memory when the stored file could not be read or parsed.
    /// </summary>
    [JsonIgnore]
    public bool Unreadable { get; set; }
}
