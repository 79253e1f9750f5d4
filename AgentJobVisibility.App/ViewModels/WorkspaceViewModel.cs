using System;
using System.Diagnostics;
using AgentJobVisibility.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>
/// Base for sections that only do work while selected. A source refresh on a busy
/// fleet can post many UI notifications; rebuilding every section for each of
/// them keeps the UI thread busy long after the SQL work has finished. Sections are
/// rebuilt when switched to instead.
/// </summary>
public abstract partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Starts dirty so that the first activation always builds the view.
    /// </summary>
    private bool _dirty = true;

    [ObservableProperty]
    private bool _isActive;

    protected WorkspaceViewModel(MainViewModel main)
    {
        Main = main;
        // Rebuilding the (possibly hidden) view for each of these keeps the UI busy,
        // so they only mark it dirty unless it is shown.
        main.Workspace.DataChanged += (_, _) => Invalidate();
        main.PropertyChanged += (_, e) =>
        {
            // Changes to other properties leave the view as it was built.
            if (e.PropertyName is nameof(MainViewModel.Search) or nameof(MainViewModel.Kind) or nameof(MainViewModel.FocusKeys))
                Invalidate();
        };
    }

    protected MainViewModel Main { get; }
    protected WorkspaceSnapshot Snapshot => Main.Workspace.Current;

    protected abstract void Recalculate(WorkspaceSnapshot s);
    protected virtual void OnHidden() { }

    partial void OnIsActiveChanged(bool value)
    {
        if (value)
        {
            if (_dirty) Refresh();
        }
        else
        {
            // Hiding always marks the view dirty, so the next activation rebuilds it even if
            // nothing invalidated it while hidden.
            _dirty = true;
            OnHidden();
        }
    }

    public void Invalidate()
    {
        _dirty = true;
        if (IsActive) Refresh();
    }

    protected void Refresh()
    {
        // Cleared before Recalculate, so an invalidation raised during the rebuild marks the view
        // dirty again instead of being lost.
        _dirty = false;
        var sw = Stopwatch.StartNew();
        Recalculate(Snapshot);
        WorkspaceService.LastViewRebuildMs = sw.Elapsed.TotalMilliseconds;
        WorkspaceService.LastViewBackgroundMs = BackgroundCostMs;
        // Only rebuilds of 250 ms or more are logged.
        if (sw.ElapsedMilliseconds >= 250)
            DebugLog.Write($"{GetType().Name} recalculated in {sw.ElapsedMilliseconds} ms (snapshot v{Snapshot.Version})");
    }

    protected virtual double BackgroundCostMs => 0;
    protected bool Matches(Core.AgentJob job) => Main.Matches(job);
    protected bool Matches(Core.JobRun run, WorkspaceSnapshot s) => Main.Matches(run, s);
    protected string FilterSentence(WorkspaceSnapshot s) => Main.FilterSentence(s);
}
