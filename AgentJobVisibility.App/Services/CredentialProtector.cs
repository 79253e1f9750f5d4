using System.Security.Cryptography;
using System.Text;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// Protects connection passwords with DPAPI, bound to the current Windows user, so that an
/// exported settings file is masked without being readable on another machine. The entropy tag
/// scopes the protected blob to this application.
/// </summary>
public static class CredentialProtector
{
    /// <summary>
    /// Changing this tag makes every previously protected value fail to unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AgentJobVisibility.v1");

    public static string? Protect(string? value)
    {
        // An empty password round-trips as null.
        if (string.IsNullOrEmpty(value)) return null;
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    public static string? Unprotect(string? protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Invalid Base64, or a blob protected for another user or machine, yields null, just
            // like an empty value.
            return null;
        }
    }
}
