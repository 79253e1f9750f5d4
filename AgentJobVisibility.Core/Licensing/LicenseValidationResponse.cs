/*
 * Holds a license validation reply; its snake_case property names mirror the reply's JSON fields.
 */
using System.Text.Json.Serialization;

namespace AgentJobVisibility.Core.Licensing;

public sealed class LicenseValidationResponse
{
    public int license_status { get; set; }

    public DateTime? license_expirationdate { get; set; }

    public string? license_message { get; set; }

    public string? licensed_to { get; set; }
}
