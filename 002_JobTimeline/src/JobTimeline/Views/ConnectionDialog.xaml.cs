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
        return ok == true ? vm.ToInfo() : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        this.Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
