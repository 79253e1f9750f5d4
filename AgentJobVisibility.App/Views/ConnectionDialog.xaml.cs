/*
 * Shows a modal dialog for editing a connection, seeded with the start value, the recent servers
 * and, only when remembering is on, the saved connections. OK returns the edited ConnectionInfo
 * and Cancel returns null. OK first passes the edited connection through CheckReady, which reports
 * what is missing and keeps the dialog open.
 */
using System.Windows;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.App.ViewModels;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.Views;

public partial class ConnectionDialog : FluentWindow
{
    private ConnectionDialog(ConnectionViewModel vm)
    {
        this.InitializeComponent();
        this.DataContext = vm;

        // Don't outgrow the monitor's usable area.
        this.MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height - 40);
    }

    public static ConnectionInfo? Show(Window? owner, ConnectionInfo start, MainViewModel main)
    {
        AgentJobVisibility.App.Models.AppSettings settings = main.Settings;
        IEnumerable<SavedConnection> saved = settings.RememberConnections ? settings.SavedConnections : Array.Empty<SavedConnection>();
        ConnectionViewModel vm = new(start, settings.RecentServers, saved, main.ForgetConnection);
        ConnectionDialog dialog = new(vm)
        {
            Owner = owner,
        };

        bool? ok = dialog.ShowDialog();
        // ShowDialog gives false or null when the dialog closes without OK, and both become null
        // here.
        return ok == true ? vm.ToInfo() : null;
    }

    /// <summary>
    /// Whether a connection can be tried as it stands: a server, a user name where the
    /// authentication needs one, and a password for SQL Server authentication. Says what is
    /// missing when not.
    /// </summary>
    public static bool CheckReady(Window? owner, ConnectionInfo info, string title)
    {
        // An unconfigured connection lacks a server if the server is blank, else a user name. A
        // configured one needs a password only when credentials are required. For example, server
        // "db1" with credentials required and an empty password yields "a password".
        string? missing = !info.IsConfigured
            ? string.IsNullOrWhiteSpace(info.Server) ? "a server name" : "a user name"
            : info.RequiresCredentials && string.IsNullOrEmpty(info.Password) ? "a password" : null;
        if (missing is null) return true;
        // The error dialog is started without awaiting it, so false returns at once.
        _ = AgentJobVisibility.App.Services.DialogService.ShowErrorAsync(title,
            $"The connection to {(string.IsNullOrWhiteSpace(info.Server) ? "this server" : info.Server)} needs {missing}.");
        return false;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Returning before DialogResult is set keeps the dialog open for correction.
        if (!CheckReady(this, ((ConnectionViewModel)this.DataContext).ToInfo(), this.Title)) return;
        this.DialogResult = true;
        this.Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
