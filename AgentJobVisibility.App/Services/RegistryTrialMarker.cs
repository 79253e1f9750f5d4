/*
 * Persists a trial marker as string values under a fixed key in the current user's registry hive
 * and reads it back. Dates are written in round-trip "O" format and parsed with `RoundtripKind`,
 * so their `DateTimeKind` survives the trip.
 */
using AgentJobVisibility.Core.Licensing;
using Microsoft.Win32;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// Keeps a copy of the trial marker under HKCU.
/// </summary>
public sealed class RegistryTrialMarker : ITrialMarker
{
    private const string KeyPath = @"Software\RalteVia\JobTimeline";

    public TrialMarker? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // A missing key or a blank or non-string trial key means no marker.
        if (key?.GetValue("TrialKey") is not string trialKey || string.IsNullOrWhiteSpace(trialKey))
            return null;

        // An unreadable expiry becomes `DateTime.MinValue`, which is earlier than any real date.
        var expires = DateTime.TryParse(key.GetValue("TrialExpires") as string,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var exp)
            ? exp : DateTime.MinValue;
        // Missing or unparseable grace start yields null, not an error.
        DateTime? grace = DateTime.TryParse(key.GetValue("GraceStarted") as string,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var g)
            ? g : null;

        return new TrialMarker(
            trialKey,
            expires,
            key.GetValue("TrialComputer") as string ?? "",
            key.GetValue("TrialChecksum") as string ?? "",
            grace);
    }

    public void Write(TrialMarker trial)
    {
        // Creates the key if absent, or opens it for writing.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue("TrialKey", trial.TrialKey);
        key.SetValue("TrialExpires", trial.TrialExpiresUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        key.SetValue("TrialComputer", trial.MachineName);
        key.SetValue("TrialChecksum", trial.Checksum);
        // Clearing grace deletes the value so a later `Read` returns null instead of a stale date.
        if (trial.GraceStartedUtc is { } started)
            key.SetValue("GraceStarted", started.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        else
            key.DeleteValue("GraceStarted", throwOnMissingValue: false);
    }
}
