using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AgentJobVisibility.App.ViewModels;

namespace AgentJobVisibility.App.Views;

public partial class HistoryView : System.Windows.Controls.UserControl
{
    public HistoryView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Re-raises the wheel event on the parent so an inner control doesn't swallow it and the
    /// surrounding view scrolls instead.
    /// </summary>
    private void ForwardWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not System.Windows.FrameworkElement fe || fe.Parent is not UIElement parent)
        {
            return;
        }

        // Marking the original handled stops the inner control from also scrolling.
        e.Handled = true;
        System.Windows.Input.MouseWheelEventArgs forwarded = new(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = System.Windows.UIElement.MouseWheelEvent,
            Source = sender,
        };
        parent.RaiseEvent(forwarded);
    }

    private void OnBucketSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Scroll to the row that actually ended up selected.
        object? item = (sender as DataGrid)?.SelectedItem;
        // A cleared selection gives a null item, leaving nothing to scroll to.
        if (sender is not DataGrid grid || item is null)
        {
            return;
        }

        // Deferred to Loaded priority so the grid's own click processing settles first;
        // the scroll only happens if the selection is still the same item.
        grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (ReferenceEquals(grid.SelectedItem, item))
            {
                grid.ScrollIntoView(item);
            }
        });
    }
}
