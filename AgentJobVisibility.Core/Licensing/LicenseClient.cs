using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace AgentJobVisibility.Core.Licensing;

/// <summary>
/// Client for the license service. The machine name is sent with every check, and the key
/// itself is the credential - a request without a valid one gets 401.
/// </summary>
public sealed class LicenseClient : ILicenseClient, IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _http;

    public LicenseClient(string? serviceUrl = null, TimeSpan? timeout = null)
    {
        // Null, empty or blank falls back to the default URL. Trailing slashes are trimmed so
        // appending "/ValidateLicense" never produces a double slash.
        ServiceUrl = string.IsNullOrWhiteSpace(serviceUrl) ? LicenseConstants.DefaultServiceUrl : serviceUrl.Trim().TrimEnd('/');
        // An elapsed timeout surfaces from SendAsync as an OperationCanceledException without the
        // caller's token being cancelled. LicenseManager reports that case as no answer within the
        // time limit.
        _http = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(10) };
    }

    public string ServiceUrl { get; }

    public async Task<LicenseValidationResponse> ValidateAsync(string licenseKey, string machineName, string? licensedTo, string version, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl + "/ValidateLicense");
        request.Headers.Add("x-functions-key", licenseKey);   // the key is the credential
        request.Content = JsonContent.Create(new
        {
            MachineName = machineName,
            LicensedTo = licensedTo ?? "",
            Product = LicenseConstants.ProductName + " " + version,
            ProductCode = LicenseConstants.ProductName
        });

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // A 401 is checked before EnsureSuccessStatusCode so a rejected key becomes a status 0
        // answer about the key. Otherwise it would become an exception, which callers treat as the
        // service being unreachable.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return new LicenseValidationResponse { license_status = 0, license_message = "AZF01-License key rejected by the license service" };

        // Any other non-success status throws, so it counts as an outage rather than a verdict on
        // the key.
        response.EnsureSuccessStatusCode();
        return Read(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// What the license service answered. "license_status" is the only field every answer has;
    /// anything without it is read as the service being unable to answer.
    /// </summary>
    public static LicenseValidationResponse Read(string json)
    {
        LicenseValidationResponse? parsed = null;

        try
        {
            using var body = JsonDocument.Parse(json);
            // The property presence check comes first, so a JSON object that lacks license_status
            // is never taken as an answer.
            if (body.RootElement.ValueKind == JsonValueKind.Object
                && body.RootElement.EnumerateObject().Any(p => p.Name.Equals("license_status", StringComparison.OrdinalIgnoreCase)))
                parsed = JsonSerializer.Deserialize<LicenseValidationResponse>(json, Json);
        }
        catch (JsonException)
        { }

        // Malformed JSON, a non-object root and a missing license_status all end here as the same
        // HttpRequestException an outage would raise.
        if (parsed is null)
            throw new HttpRequestException("the answer was not one of the license service");

        // A failure the license service reported about itself is not an answer about the key.
        if (parsed.license_status == 0 && IsServiceFailure(parsed.license_message))
            throw new HttpRequestException("the license service could not look the key up (" + parsed.license_message + ")");

        return parsed;
    }

    /// <summary>
    /// True only for the license service failure prefixes.
    /// </summary>
    private static bool IsServiceFailure(string? message)
        => message is not null && new[] { "AZF03", "AZF04", "AZF06" }.Any(code => message.StartsWith(code, StringComparison.OrdinalIgnoreCase));

    public void Dispose() => _http.Dispose();
}
