/*
 * Hosts an ImportViewModel in a dialog, either shown modally with an optional starting source, or
 * built for a snapshot from a server list that is stripped of secrets and read at once. The view
 * model closes the window through its Close delegate. Closing during a run cancels the run and
 * keeps the window open, while closing during a search cancels the search and lets the window
 * close.
 */
using System.ComponentModel;
using System.Windows;
using AgentJobVisibility.App.ViewModels;
using AgentJobVisibility.Core.Import;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.Views;

public partial class ImportDialog : FluentWindow
{
    private ImportDialog(ImportViewModel vm)
    {
        this.InitializeComponent();
        this.DataContext = vm;
        vm.Close = this.Close;
    }

    public static void Show(Window? owner, MainViewModel main, ImportSource? source = null)
    {
        ImportViewModel vm = new(main);
        if (source is { } src)
        {
            vm.Source = src;
            // For a workspace source the related search starts immediately, but only when the
            // command allows it.
            if (src == ImportSource.Workspace && vm.FindRelatedCommand.CanExecute(null))
            {
                vm.FindRelatedCommand.Execute(null);
            }
        }

        ImportDialog dialog = new(vm) { Owner = owner };

        // Don't open partly off-screen on smaller displays.
        dialog.Width = Math.Min(dialog.Width, SystemParameters.WorkArea.Width - 24);
        dialog.Height = Math.Min(dialog.Height, SystemParameters.WorkArea.Height - 24);

        dialog.ShowDialog();
    }

    /// <summary>
    /// Creates an import dialog seeded with a server list, with secrets removed from the text.
    /// </summary>
    internal static ImportDialog CreateForSnapshot(MainViewModel main, string listText)
    {
        ImportViewModel vm = new(main) { ListText = ServerListParser.WithoutSecrets(listText) };
        vm.ReadListCommand.Execute(null);
        return new ImportDialog(vm) { Owner = main.Owner };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (this.DataContext is ImportViewModel vm && vm.IsRunning)
        {
            vm.CancelRunCommand.Execute(null);
            // The window stays open here, so a later close is needed once the run has stopped.
            e.Cancel = true;
        }
        else if (this.DataContext is ImportViewModel v && v.IsSearching)
        {
            v.CancelSearchCommand.Execute(null);
        }

        base.OnClosing(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
