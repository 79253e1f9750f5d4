using System;
using System.Collections.Generic;
using AgentJobVisibility.App.Controls;
using AgentJobVisibility.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>Timeline workspace viewmodel driving the day-view row component.</summary>
public partial class RhythmViewModel : WorkspaceViewModel
{
    [ObservableProperty]
    private IReadOnlyList<RhythmRow> _rows;

    [ObservableProperty]
    private int _lanes;

    [ObservableProperty]
    private IReadOnlyList<DateTime> _laneDates;

    [ObservableProperty]
    private double? _nowMinute;

    [ObservableProperty]
    private int _nowLane;

    [ObservableProperty]
    private int _peak;

    [ObservableProperty]
    private int _heatThreshold;

    [ObservableProperty]
    private int _originMinutes;

    [ObservableProperty]
    private double? _pinnedMinute;

    [ObservableProperty]
    private FoldInstance? _selectedInstance;

    [ObservableProperty]
    private IReadOnlySet<JobKey>? _highlightKeys;

    [ObservableProperty]
    private string _summary;

    [ObservableProperty]
    private string _axisCaption;

    [ObservableProperty]
    private string _timeBaseWarning;

    [ObservableProperty]
    private string _emptyText;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _legendNote;

    [ObservableProperty]
    private string _keyHint;

    [ObservableProperty]
    private IReadOnlySet<int>? _deviatedLanes;

    [ObservableProperty]
    private bool _showDayLegend;

    [ObservableProperty]
    private string? _snapshotHover;

    [ObservableProperty]
    private string? _snapshotKeys;

    [ObservableProperty]
    private int _panelTab;

    [ObservableProperty]
    private string _cursorTitle;

    [ObservableProperty]
    private IReadOnlyList<RhythmSliceGroup> _cursorGroups;

    [ObservableProperty]
    private IReadOnlyList<RhythmBusyRow> _busyRows;

    [ObservableProperty]
    private RhythmBusyRow? _selectedBusy;

    [ObservableProperty]
    private IReadOnlyList<RhythmPairRow> _pairRows;

    [ObservableProperty]
    private RhythmPairRow? _selectedPair;

    [ObservableProperty]
    private string _busySummary;

    [ObservableProperty]
    private string _pairSummary;

    [ObservableProperty]
    private bool _busyPerServer;

    [ObservableProperty]
    private bool _hasSelection;

    [ObservableProperty]
    private string _detailTitle;

    [ObservableProperty]
    private string _detailTimes;
}
