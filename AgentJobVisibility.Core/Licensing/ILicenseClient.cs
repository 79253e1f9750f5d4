namespace AgentJobVisibility.Core.Licensing;

/// <summary>The activation service that validates a licence key.</summary>
public interface ILicenseClient
{
    /// <summary>The service the key is sent to.</summary>
    string ServiceUrl { get; }

    /// <summary>
    /// The token defaults to none, which can never be cancelled.
    /// </summary>
    Task<LicenseValidationResponse> ValidateAsync(
        string licenseKey,
        string machineName,
        string licensedTo,
        string version,
        CancellationToken ct = default);
}

/// <summary>Where the trial's record is kept.</summary>
public interface ITrialMarker
{
    /// <summary>null: no trial has been recorded.</summary>
    TrialMarker? Read();

    void Write(TrialMarker trial);
}

/// <summary>
/// Trial is 0, so a LicenseStatus that was never set reads as Trial rather than as a failure.
/// </summary>
public enum LicenseStatus
{
    /// <summary>Trial period running.</summary>
    Trial,

    /// <summary>The trial is over and there is no key.</summary>
    TrialExpired,

    /// <summary>A key on this computer, and a service that agreed.</summary>
    Licensed,

    /// <summary>The licence term has passed.</summary>
    Expired,

    /// <summary>The service says this key has been released.</summary>
    Deactivated,

    /// <summary>The key is not valid.</summary>
    Invalid,

    /// <summary>The key could not be confirmed by the service.</summary>
    Unverified,

    /// <summary>The stored licence does not check out.</summary>
    Tampered,
}
