using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// Keeps a grid's sort choice through resets of its items.
///
/// Every chosen sort is remembered on the grid when the user sorts. When the items are reset,
/// the remembered sort is reapplied at DataBind priority, unless a sort is already in place by then.
/// </summary>
public static class GridSort
{
    public static readonly DependencyProperty KeepProperty =
        DependencyProperty.RegisterAttached("Keep", typeof(bool), typeof(GridSort),
            new PropertyMetadata(false, OnKeepChanged));

    private static readonly DependencyProperty ChosenProperty =
        DependencyProperty.RegisterAttached("Chosen", typeof(List<System.ComponentModel.SortDescription>), typeof(GridSort));

    private static readonly DependencyProperty PendingProperty =
        DependencyProperty.RegisterAttached("Pending", typeof(bool), typeof(GridSort), new PropertyMetadata(false));

    public static void SetKeep(DataGrid grid, bool value) => grid.SetValue(KeepProperty, value);
    public static bool GetKeep(DataGrid grid) => (bool)grid.GetValue(KeepProperty);

    private static void OnKeepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Handlers attach only when Keep becomes true; any other value or a non-DataGrid does
        // nothing.
        if (d is not DataGrid grid || e.NewValue is not true) return;
        // Sorting is raised before the grid changes SortDescriptions, so the capture is posted to
        // run after the sort and store the finished list.
        grid.Sorting += (_, _) => grid.Dispatcher.BeginInvoke(DispatcherPriority.Send,
            () => grid.SetValue(ChosenProperty, grid.Items.SortDescriptions.ToList()));
        ((System.Collections.Specialized.INotifyCollectionChanged)grid.Items).CollectionChanged += (_, args) =>
        {
            if (args.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset) return;
            // One reapply at a time: further resets arriving before it runs are folded into the
            // one already queued.
            if ((bool)grid.GetValue(PendingProperty)) return;
            if (grid.GetValue(ChosenProperty) is not List<System.ComponentModel.SortDescription> chosen
                || chosen.Count <= 0) return;
            grid.SetValue(PendingProperty, true);
            grid.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
            {
                // Pending is cleared before reapplying, so a reset raised by the reapply itself
                // can queue again.
                grid.SetValue(PendingProperty, false);
                Reapply(grid);
            });
        };
    }

    private static void Reapply(DataGrid grid)
    {
        if (grid.GetValue(ChosenProperty) is not List<System.ComponentModel.SortDescription> chosen || chosen.Count <= 0) return;
        // A newer choice landed already - leave it be.
        if (grid.Items.SortDescriptions.Count > 0) return;
        foreach (var sort in chosen)
        {
            // Matching is ordinal and case-sensitive; a remembered sort with no matching column is
            // dropped.
            var column = grid.Columns.FirstOrDefault(c => string.Equals(c.SortMemberPath, sort.PropertyName, StringComparison.Ordinal));
            if (column is null) continue;
            grid.Items.SortDescriptions.Add(sort);
            // Keeps the header arrow in step with the restored sort.
            column.SortDirection = sort.Direction;
        }
    }
}
