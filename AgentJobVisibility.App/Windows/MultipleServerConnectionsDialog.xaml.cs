using System.Collections.ObjectModel;
using System.Windows;
using AgentJobVisibility.App.Models;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.Windows;

/// <summary>
/// Several servers at once: one connection per row, each one set up in the connection dialog.
/// </summary>
public partial class MultipleServerConnectionsDialog : FluentWindow
{
    private readonly AppSettings _settings;
    private readonly Func<ConnectionInfo, ConnectionInfo?> _editOne;

    private MultipleServerConnectionsDialog(AppSettings settings, Func<ConnectionInfo, ConnectionInfo?> editOne)
    {
        this.InitializeComponent();
        _settings = settings;
        _editOne = editOne;
        this.DataContext = this;
    }

    public ObservableCollection<ConnectionInfo> Connections { get; } = [];

    /// <summary>The connections entered, one per row; none when the dialog is cancelled.</summary>
    public static IEnumerable<ConnectionInfo> Show(Window? owner, AppSettings settings, Func<ConnectionInfo, ConnectionInfo?> editOne)
    {
        MultipleServerConnectionsDialog dialog = new(settings, editOne) { Owner = owner };
        // The rows are copied into a new list. Cancelling, or closing without OK, gives an empty
        // sequence rather than null.
        return dialog.ShowDialog() == true ? dialog.Connections.ToList() : [];
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // A new row starts from the row above it, else from the last connection used.
        ConnectionInfo start = this.Connections.LastOrDefault()?.Clone() ?? _settings.LastConnection?.ToInfo() ?? new ConnectionInfo();
        // The copied settings are kept but the server is cleared, so the new row never repeats the
        // server it was copied from.
        start.Server = "";
        // A cancelled edit adds no row.
        if (_editOne(start) is { } info)
            this.Connections.Add(info);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (this.Rows.SelectedItem is not ConnectionInfo row) return;
        // The edit works on a clone, so cancelling leaves the row untouched; an accepted edit
        // replaces the row at the selected index.
        if (_editOne(row.Clone()) is { } info)
            this.Connections[this.Rows.SelectedIndex] = info;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (this.Rows.SelectedItem is ConnectionInfo row)
            this.Connections.Remove(row);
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
