/*
 * Backs a connection form: editable settings seeded from a ConnectionInfo, a list of saved
 * connections that can fill the form, and a command that tests the settings against a server.
 * Choosing a saved entry copies its values into the observable properties while _applyingSaved is
 * set, so the change hooks that deselect the entry on manual edits stay quiet during the copy. A
 * stored password is kept apart from the password box, and ToInfo falls back to it when the box is
 * left empty. Removing a saved entry takes it out of the list and hands it to the forget callback.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.Core.Msdb;
using Microsoft.Data.SqlClient;

namespace AgentJobVisibility.App.ViewModels;

public sealed record AuthenticationOption(AuthenticationMode Mode, string Label);

public partial class ConnectionViewModel : ObservableObject
{
    public ConnectionViewModel(ConnectionInfo info, IEnumerable<string> recentServers,
        IEnumerable<SavedConnection> savedConnections, Action<SavedConnection> forget)
    {
        RecentServers = new ObservableCollection<string>(recentServers);
        SavedConnections = new ObservableCollection<SavedConnection>(savedConnections);
        _forget = forget;
        _server = info.Server;
        // First throws InvalidOperationException if info.Authentication is not one of the modes
        // listed in AuthenticationModes.
        _authentication = AuthenticationModes.First(a => a.Mode == info.Authentication);
        _userName = info.UserName;
        // An empty or null saved password becomes null, so PasswordPlaceholder appears only when a
        // real password is stored; the box itself starts empty because it cannot show the stored
        // value.
        _storedPassword = string.IsNullOrEmpty(info.Password) ? null : info.Password;
        _password = "";
        _savePassword = info.SavePassword;
        _encrypt = info.Encrypt;
        _trustServerCertificate = info.TrustServerCertificate;
        _connectTimeout = info.ConnectTimeout;
        // Only configured settings are matched against saved entries; FirstOrDefault leaves the
        // selection null when none matches.
        _selectedSaved = info.IsConfigured
            ? SavedConnections.FirstOrDefault(c => c.Matches(info))
            : null;
    }

    public ObservableCollection<string> RecentServers { get; }
    public ObservableCollection<SavedConnection> SavedConnections { get; }
    private readonly Action<SavedConnection> _forget;
    /// <summary>
    /// True only while OnSelectedSavedChanged copies a saved entry into the form; the edit hooks
    /// check it to tell loading apart from user edits.
    /// </summary>
    private bool _applyingSaved;
    private string? _storedPassword;

    public static readonly IReadOnlyList<AuthenticationOption> AuthenticationModes =
    [
        new(AuthenticationMode.Windows, "Windows authentication"),
        new(AuthenticationMode.SqlServer, "SQL Server authentication"),
        new(AuthenticationMode.EntraInteractive, "Microsoft Entra ID - interactive (MFA)"),
        new(AuthenticationMode.EntraIntegrated, "Microsoft Entra ID - integrated"),
        new(AuthenticationMode.EntraDefault, "Microsoft Entra ID - default credential"),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSaved))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSavedCommand))]
    private SavedConnection? _selectedSaved;

    /// <summary>
    /// Nothing raises this automatically when the collection changes, so RemoveSaved raises it by
    /// hand.
    /// </summary>
    public bool HasSavedConnections => SavedConnections.Count > 0;
    public bool HasSelectedSaved => SelectedSaved is not null;
    /// <summary>The password box cannot show the stored password, so this stands in for it.</summary>
    public string PasswordPlaceholder => _storedPassword is not null
        ? "Saved. Leave empty to keep it."
        : "";

    partial void OnSelectedSavedChanged(SavedConnection? value)
    {
        // Clearing the selection keeps whatever values the form currently holds.
        if (value is null)
        {
            return;
        }

        var info = value.ToInfo();
        // The flag is reset in finally, so a throwing setter cannot leave the edit hooks switched
        // off.
        _applyingSaved = true;
        try
        {
            Server = info.Server;
            Authentication = AuthenticationModes.First(a => a.Mode == info.Authentication);
            UserName = info.UserName;
            _storedPassword = string.IsNullOrEmpty(info.Password) ? null : info.Password;
            Password = "";
            // PasswordPlaceholder reads a plain field, so its change must be announced by hand.
            OnPropertyChanged(nameof(PasswordPlaceholder));
            SavePassword = info.SavePassword;
            Encrypt = info.Encrypt;
            TrustServerCertificate = info.TrustServerCertificate;
            ConnectTimeout = info.ConnectTimeout;
        }
        finally
        {
            _applyingSaved = false;
        }

        // The previous test result described other settings, so it is cleared.
        TestSucceeded = null;
        TestResult = null;
    }

    partial void OnServerChanged(string value) => DeselectSavedIfEdited();
    partial void OnAuthenticationChanged(AuthenticationOption value) => DeselectSavedIfEdited();

    partial void OnUserNameChanged(string value)
    {
        // A different login cannot keep the previous login's password.
        if (!_applyingSaved && _storedPassword is not null)
        {
            _storedPassword = null;
            OnPropertyChanged(nameof(PasswordPlaceholder));
        }

        DeselectSavedIfEdited();
    }

    /// <summary>
    /// Only edits to server, authentication or user name deselect the entry; changes to the
    /// password, encryption or timeout leave it selected.
    /// </summary>
    private void DeselectSavedIfEdited()
    {
        if (!_applyingSaved && SelectedSaved is not null)
        {
            SelectedSaved = null;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedSaved))]
    private void RemoveSaved()
    {
        if (SelectedSaved is not { } saved)
        {
            return;
        }

        // Setting SelectedSaved to null afterwards runs OnSelectedSavedChanged, which returns
        // early, so the form keeps the removed entry's values.
        SavedConnections.Remove(saved);
        _forget(saved);
        SelectedSaved = null;
        OnPropertyChanged(nameof(HasSavedConnections));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUserName))]
    [NotifyPropertyChangedFor(nameof(ShowPassword))]
    [NotifyPropertyChangedFor(nameof(CanTest))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private AuthenticationOption _authentication;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private string _server;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private string _userName;

    [ObservableProperty]
    private string _password;

    [ObservableProperty]
    private bool _savePassword;

    [ObservableProperty]
    private bool _encrypt;

    [ObservableProperty]
    private bool _trustServerCertificate;

    [ObservableProperty]
    private int _connectTimeout;

    [ObservableProperty]
    private string? _testResult;

    /// <summary>True when the last test succeeded; false when it failed. Null while untested.</summary>
    [ObservableProperty]
    private bool? _testSucceeded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private bool _isBusy;

    /// <summary>
    /// A user name applies to SQL Server and interactive Entra sign-in, but a password applies only
    /// to SQL Server authentication.
    /// </summary>
    public bool ShowUserName => Authentication.Mode is AuthenticationMode.SqlServer
        or AuthenticationMode.EntraInteractive;
    public bool ShowPassword => Authentication.Mode == AuthenticationMode.SqlServer;

    /// <summary>
    /// For example, Windows authentication with a server of only spaces gives false, while SQL
    /// Server authentication with a server but a blank user name also gives false.
    /// </summary>
    public bool CanTest => !IsBusy
        && !string.IsNullOrWhiteSpace(Server)
        && (!ShowUserName || !string.IsNullOrWhiteSpace(UserName));

    /// <summary>The current form as connection settings. Blank password reuses the stored one.</summary>
    public ConnectionInfo ToInfo() => new()
    {
        Server = Server.Trim(),
        Authentication = Authentication.Mode,
        UserName = UserName.Trim(),
        Password = ShowPassword ? (Password.Length > 0 ? Password : _storedPassword) : null,
        SavePassword = SavePassword && ShowPassword,
        Encrypt = Encrypt,
        TrustServerCertificate = TrustServerCertificate,
        ConnectTimeout = ConnectTimeout <= 0 ? 15 : ConnectTimeout,
    };

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestConnectionAsync()
    {
        // Setting IsBusy makes CanTest false, which disables the command until the test finishes.
        IsBusy = true;
        TestSucceeded = null;
        TestResult = "Connecting…";
        try
        {
            // ToInfo trims server and user name, uses 15 seconds when the timeout is zero or less,
            // and passes a password only for SQL Server authentication.
            var info = ToInfo();
            await using var conn = new SqlConnection(info.BuildConnectionString());
            await conn.OpenAsync();

            await using var cmd = new SqlCommand(SqlScripts.Get("connection-test.sql"), conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            await reader.ReadAsync();
            // Column 3 counts as readable only when it is non-null and equals 1; columns 1 and 2
            // are read as strings for the message.
            var canRead = !reader.IsDBNull(3) && reader.GetInt32(3) == 1;
            TestSucceeded = canRead;
            TestResult = canRead
                ? $"Connected to SQL Server {reader.GetString(1)} ({reader.GetString(2)}). The msdb job history is readable."
                : $"Connected to SQL Server {reader.GetString(1)}, but this login cannot read msdb.dbo.sysjobhistory. Add it to db_datareader in msdb.";
        }
        catch (Exception ex)
        {
            // Any exception, whether from opening the connection, running the script or reading
            // the result, is reported as a failed test with its message.
            TestSucceeded = false;
            TestResult = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the command is always re-enabled.
            IsBusy = false;
        }
    }
}
