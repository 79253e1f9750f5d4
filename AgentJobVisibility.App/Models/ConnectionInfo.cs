/*
 * Holds the settings for one SQL Server connection and turns them into a SqlClient connection
 * string. The password lives only in memory and is skipped by JSON serialization, while
 * ProtectedPassword is the copy that gets persisted. Changing Password clears ProtectedPassword,
 * so a saved connection re-protects the new value instead of keeping a copy of the old one. The
 * test-only properties are also skipped by serialization, and DataSourceForTests takes the place
 * of Server when the string is built.
 */
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace AgentJobVisibility.App.Models;

/// <summary>
/// Connection settings: server, user name, authentication, encryption and timeout,
/// plus an optional protected password for saved connections.
/// </summary>
public sealed class ConnectionInfo
{
    public string Server { get; set; } = "";
    public string UserName { get; set; } = "";
    public AuthenticationMode Authentication { get; set; }
    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; } = true;
    public int ConnectTimeout { get; set; } = 15;
    public bool SavePassword { get; set; }
    public string? ProtectedPassword { get; set; }

    private string? _password;
    /// <summary>
    /// Credential in memory only. Assigning a different value drops the protected copy,
    /// so the protected storage is derived again from the new value.
    /// </summary>
    [JsonIgnore]
    public string? Password
    {
        get => _password;
        set
        {
            // The comparison is ordinal, so assigning the same text again keeps the protected
            // copy. Setting "a" and then "a" keeps it, while setting "a" and then "b" clears it.
            if (!string.Equals(_password, value, StringComparison.Ordinal)) ProtectedPassword = null;
            _password = value;
        }
    }

    [JsonIgnore] public string? DataSourceForTests { get; set; }
    [JsonIgnore] public string? MsdbOverrideForTests { get; set; }
    [JsonIgnore] public Action<Core.ServerSnapshot>? SnapshotForTests { get; set; }

    [JsonIgnore] public bool RequiresCredentials => Authentication == AuthenticationMode.SqlServer;
    [JsonIgnore] public bool RequiresUserName => Authentication is AuthenticationMode.SqlServer or AuthenticationMode.EntraInteractive;
    /// <summary>
    /// A user name is only needed for SQL Server and interactive Entra modes. For example, Windows
    /// authentication with an empty UserName still counts as configured.
    /// </summary>
    [JsonIgnore] public bool IsConfigured => !string.IsNullOrWhiteSpace(Server) && (!RequiresUserName || !string.IsNullOrWhiteSpace(UserName));

    [JsonIgnore] public string AuthenticationDisplay => Authentication switch
    {
        AuthenticationMode.Windows => "Windows authentication",
        AuthenticationMode.SqlServer => $"SQL Server authentication ({UserName})",
        AuthenticationMode.EntraInteractive => $"Microsoft Entra ID - interactive ({UserName})",
        AuthenticationMode.EntraIntegrated => "Microsoft Entra ID - integrated",
        _ => "Microsoft Entra ID - default",
    };

    /// <summary>
    /// The server name is trimmed and the initial catalog is master. Encrypt true gives Mandatory
    /// and false gives Optional. A timeout of zero or less falls back to 15.
    /// </summary>
    public string BuildConnectionString()
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = (DataSourceForTests ?? Server).Trim(),
            InitialCatalog = "master",
            Encrypt = Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = TrustServerCertificate,
            ConnectTimeout = ConnectTimeout <= 0 ? 15 : ConnectTimeout,
            ApplicationName = "RalteVia Job Timeline",
            MultiSubnetFailover = true,
            Pooling = true,
        };

        // Each mode adds its own keys. A null password becomes an empty string, interactive Entra
        // also sends the user name, and any other enum value adds no authentication keys.
        switch (Authentication)
        {
            case AuthenticationMode.Windows:
                b.IntegratedSecurity = true;
                break;
            case AuthenticationMode.SqlServer:
                b.UserID = UserName;
                b.Password = Password ?? "";
                break;
            case AuthenticationMode.EntraInteractive:
                b.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
                b.UserID = UserName;
                break;
            case AuthenticationMode.EntraIntegrated:
                b.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                break;
            case AuthenticationMode.EntraDefault:
                b.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault;
                break;
        }
        return b.ConnectionString;
    }

    /// <summary>
    /// This is a shallow copy, so the clone shares the test delegate and keeps the in-memory
    /// password.
    /// </summary>
    public ConnectionInfo Clone() => (ConnectionInfo)MemberwiseClone();
}
