using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using AgentJobVisibility.App.ViewModels;

namespace AgentJobVisibility.App.Views;

public partial class RunningView : System.Windows.Controls.UserControl
{
    public RunningView()
    {
        this.InitializeComponent();
    }

    // Dragging the splitter hands the grid row's height to the user; double-clicking
    // the splitter restores the automatic height and rebinds the row to GridHeight.
    private void OnSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
        (this.DataContext as RunningViewModel)?.GridSizedByUser();
    }

    private void OnSplitterDoubleClick(object sender, MouseButtonEventArgs e)
    {
        (this.DataContext as RunningViewModel)?.GridSizeAutomatic();
        // The splitter drag wrote a local height over the binding; rebinding lets GridHeight drive
        // the row again.
        this.GridRow.SetBinding(System.Windows.Controls.RowDefinition.HeightProperty, new Binding(nameof(RunningViewModel.GridHeight)));
        // Handled so the double-click doesn't reach other handlers.
        e.Handled = true;
    }
}
