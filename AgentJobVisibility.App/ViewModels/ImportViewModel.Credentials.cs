/*
 * Holds the connection settings that AddAsync copies into every server it adds: authentication,
 * user name, password and the encryption flags. Authentication, user name and password re-check
 * whether Add can run, because CanAdd demands a non-blank user name and a non-empty password only
 * while these fields are shown.
 */
using AgentJobVisibility.App.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentJobVisibility.App.ViewModels;

public partial class ImportViewModel
{
    /// <summary>How the connection to each added server reads.</summary>
    [NotifyPropertyChangedFor(nameof(ShowUserName), nameof(ShowPassword)), NotifyCanExecuteChangedFor(nameof(AddCommand))]
    [ObservableProperty] private AuthenticationOption _authentication;

    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    [ObservableProperty] private string _userName = "";

    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    [ObservableProperty] private string _password = "";

    [ObservableProperty] private bool _savePassword = true;
    [ObservableProperty] private bool _encrypt = true;
    [ObservableProperty] private bool _trustServerCertificate = true;

    /// <summary>The authentication methods that may be picked for SQL Server.</summary>
    public static readonly IReadOnlyList<AuthenticationOption> AuthenticationModes = ConnectionViewModel.AuthenticationModes
        .Where(a => a.Mode != AuthenticationMode.EntraInteractive).ToList();

    /// <summary>
    /// Only SQL Server authentication asks for credentials; for every other mode AddAsync sends an
    /// empty user name and no password.
    /// </summary>
    public bool ShowUserName => Authentication.Mode == AuthenticationMode.SqlServer;
    public bool ShowPassword => Authentication.Mode == AuthenticationMode.SqlServer;
}
