/*
 * Persists a connection without a plain password, matches it against live settings and converts it
 * back and forth. Protection and unprotection of the password go through CredentialProtector.
 */
using System.Text.Json.Serialization;
using AgentJobVisibility.App.Services;

namespace AgentJobVisibility.App.Models;

/// <summary>A user-saved connection. Never stores a plain password, only a protected one.</summary>
public sealed class SavedConnection
{
    public string Server { get; set; } = "";
    public AuthenticationMode Authentication { get; set; }
    public string UserName { get; set; } = "";
    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; } = true;
    public int ConnectTimeout { get; set; } = 15;
    public string? ProtectedPassword { get; set; }
    public DateTime LastUsed { get; set; }

    [JsonIgnore] public bool HasPassword => !string.IsNullOrEmpty(ProtectedPassword);
    [JsonIgnore] public string DisplayName => Server;
    [JsonIgnore] public string Detail => new ConnectionInfo { Authentication = Authentication, UserName = UserName }.AuthenticationDisplay + (HasPassword ? ", password saved" : "");
    [JsonIgnore] public string LastUsedText => $"Last used {LastUsed:g}";

    /// <summary>
    /// Server and user name are compared trimmed and case-insensitively, and the authentication
    /// mode must match exactly. For example, " SQL01 " matches "sql01".
    /// </summary>
    public bool Matches(ConnectionInfo info) => Same(Server, info.Server) && Authentication == info.Authentication && Same(UserName, info.UserName);
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A protected password is kept only when saving is asked for, SQL Server authentication is
    /// used and a password is present. An existing protected copy is reused; otherwise a new one is
    /// made and written back onto info so later saves reuse it.
    /// </summary>
    public static SavedConnection From(ConnectionInfo info)
    {
        var saved = new SavedConnection
        {
            Server = info.Server.Trim(), Authentication = info.Authentication, UserName = info.UserName.Trim(),
            ProtectedPassword = info.SavePassword && info.RequiresCredentials && !string.IsNullOrEmpty(info.Password)
                ? info.ProtectedPassword ?? (info.ProtectedPassword = CredentialProtector.Protect(info.Password!)) : null,
            Encrypt = info.Encrypt, TrustServerCertificate = info.TrustServerCertificate, ConnectTimeout = info.ConnectTimeout,
            LastUsed = DateTime.Now,
        };
        return saved;
    }

    /// <summary>
    /// Password is set before ProtectedPassword here. Its setter clears the protected copy on
    /// change, so the order lets the stored value survive.
    /// </summary>
    public ConnectionInfo ToInfo() => new()
    {
        Server = Server, Authentication = Authentication, UserName = UserName,
        Password = HasPassword ? CredentialProtector.Unprotect(ProtectedPassword!) : null, ProtectedPassword = ProtectedPassword, SavePassword = HasPassword,
        Encrypt = Encrypt, TrustServerCertificate = TrustServerCertificate, ConnectTimeout = ConnectTimeout,
    };
}
