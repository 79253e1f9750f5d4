/*
 * Holds the licensing limits that other code reads, and picks out licence-service replies that
 * name a product other than this tool.
 */
using System.Text.RegularExpressions;

namespace AgentJobVisibility.Core.Licensing;

public static class LicenseConstants
{
    public const string ProductName = "JobTimeline";
    public const string DefaultServiceUrl = "https://license.example/api";
    public const string PurchaseUrl = "https://shop.example/job-timeline";
    public const int TrialDays = 30;
    public const int FreeServerLimit = 3;   // after the 30 day trial
    public const int OfflineGraceDays = 30;
    public const int UnverifiedGraceDays = 3;
    public const int ExpiryWarningDays = 7;

    /// <summary>
    /// The product a licence reply ("License &lt;name&gt; expires/expired ...") is about when
    /// that is not this tool, or null.
    /// </summary>
    public static string? OtherProductIn(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;

        // The lazy name group takes the shortest text before "expires" or "expired" as a whole
        // word, so "License Foo Bar expires soon" gives "Foo Bar".
        var match = Regex.Match(message, @"^\s*License\s+(?<name>.+?)\s+(expires|expired)\b", RegexOptions.IgnoreCase);
        if (!match.Success) return null;

        var name = match.Groups["name"].Value.Trim();

        // Only letters are compared, so "Job Timeline" or "Job-Timeline" still count as this tool
        // and return null.
        var letters = new string(name.Where(char.IsLetter).ToArray());
        if (letters.Length == 0) return null;
        if (letters.Contains(ProductName, StringComparison.OrdinalIgnoreCase)) return null;
        if (letters.Contains("AgentJobVisibility", StringComparison.OrdinalIgnoreCase)) return null;

        return name;
    }
}
