/*
 * Backs the settings and About panel: each observable property mirrors one field of the main view
 * model's shared settings object. The constructor loads the stored values, and each generated
 * change handler writes a range-clamped copy back and saves at once. Some handlers also push the
 * change into the workspace or theme. Diagnostics are collected from the connected servers, then
 * saved to a file or copied to the clipboard. Schedule and last-check texts are refreshed from
 * events raised by the main, workspace and update view models.
 */
using System.ComponentModel;
using System.Windows;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.App.Views;
using Microsoft.Win32;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>Application-wide settings and the About panel. Each property saves itself as it changes:
/// the panel should never need an OK or Save button before the operator moves on.</summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The Value of each option is what gets stored in the settings. The first entry is the
    /// fallback when a stored theme matches none of them.
    /// </summary>
    public static readonly IReadOnlyList<ThemeOption> Themes =
    [
        new("System", "Use Windows setting"),
        new("Light", "Light"),
        new("Dark", "Dark"),
    ];

    private readonly MainViewModel _main;

    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        // Re-raises LastCheckText whenever the update banner records a new check, including checks
        // it starts itself.
        main.Update.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UpdateBannerViewModel.LastChecked)) OnPropertyChanged(nameof(LastCheckText));
        };

        var s = main.Settings;
        // Fields are assigned directly rather than through the generated properties, so none of
        // the change handlers run while loading and nothing is saved back. An unknown or null
        // stored theme falls back to Themes[0].
        _theme = Themes.FirstOrDefault(t => t.Value == s.Theme) ?? Themes[0];
        _rememberConnections = s.RememberConnections;
        _reconnectAtStartup = s.ReconnectAtStartup;
        _historyDays = s.HistoryDays;
        _keepLocalHistory = s.KeepLocalHistory;
        _autoRefreshSeconds = s.AutoRefreshSeconds;
        _fullRefreshMinutes = s.FullRefreshMinutes;
        _checkForUpdates = s.CheckForUpdates;
        _updateIntervalHours = s.UpdateIntervalHours;
        _useBetaChannel = s.UseBetaChannel;
        // Snapshot of the channel as loaded; BetaChangePending compares the current choice against
        // it until the panel is rebuilt.
        _betaAtStart = s.UseBetaChannel;
        // The feed setting may be null, but the bound property is a non-null string, so null is
        // shown as empty.
        _updateFeedUrl = s.UpdateFeedUrl ?? "";
        _concurrentReads = s.ConcurrentReads;
        _showServerTime = s.ShowServerTime;
        // The schedule text depends on the open connections and is also refreshed when the active
        // view changes.
        main.Workspace.Servers.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ScheduleText));
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ActiveView)) OnPropertyChanged(nameof(ScheduleText));
        };
        _medianFactor = s.MedianFactor;
        _minimumExcessMinutes = s.MinimumExcessMinutes;
        _minimumRuns = s.MinimumRuns;
        _excludeFrequentMinutes = s.ExcludeFrequentMinutes;
        _defaultDurationMinutes = s.DefaultDurationMinutes;
    }

    public string Version => AppVersion.Current;

    public UpdateBannerViewModel Update => _main.Update;
    public LicenseViewModel License => _main.License;

    public bool UpdatesSupported => Update.IsSupported;
    public string UpdatesUnsupportedReason => Update.UnsupportedReason ?? "";

    public string LastCheckText => _main.Settings.LastUpdateCheck is { } t
        ? $"Last checked {t.ToLocalTime():g}"
        : "Not checked yet";

    public string RestartHint =>
        "Changes to the update channel or feed take effect after restarting RalteVia Job Timeline.";

    /// <summary>
    /// True only while the ticked channel differs from the one loaded at construction. Unticking
    /// again back to the original value clears it.
    /// </summary>
    public bool BetaChangePending => UseBetaChannel != _betaAtStart;

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        await Update.CheckAsync(userInitiated: true);
        // Raised again after the awaited check, in case the banner did not report a LastChecked
        // change.
        OnPropertyChanged(nameof(LastCheckText));
    }

    [RelayCommand]
    private void ShowEula()
        => LegalTextWindow.Show("RalteVia Job Timeline license agreement", LegalTexts.Eula, _main.Owner);

    [RelayCommand]
    private void ShowNotices()
        => LegalTextWindow.Show("Third-party notices", LegalTexts.ThirdPartyNotices, _main.Owner, monospace: true);

    [RelayCommand]
    private void OpenWebsite()
    {
        // UseShellExecute makes the shell open the address in the default browser; any exception
        // from starting it is caught and the panel stays as it is.
        try { Process.Start(new ProcessStartInfo("https://www.vendor.example/job-timeline") { UseShellExecute = true }); }
        catch { }
    }

    public string Copyright => AppVersion.Copyright;

    public string SettingsFolder => SettingsStore.Folder;
    public string ArchiveFolder => AgentDataService.ArchiveFolder;

    /// <summary>The collection schedule of the open connections. Recomputed whenever a connection is added
    /// or removed, or the operator moves between views.</summary>
    public string ScheduleText => _main.Workspace.DescribeSchedule();

    /// <summary>The computer's own time zone.</summary>
    public string LocalZoneText => "This computer: " + TimeZoneInfo.Local.Id;

    /// <summary>
    /// Shared by the analysis handlers. Each caller has already written its clamped value into the
    /// settings before the save and the baseline rebuild run.
    /// </summary>
    private void ApplyAnalysis()
    {
        _main.SaveSettings();
        _main.Workspace.RebuildBaselines();
    }

    /// <summary>Removes every remembered server, login and saved password. Asks first.</summary>
    [RelayCommand]
    private async Task ClearSavedConnectionsAsync()
    {
        if (!await DialogService.ConfirmAsync(
                "Clear saved connections",
                "This removes every remembered server name, login and saved password from this computer.",
                "Clear",
                "Cancel"))
        {
            return;
        }
        // Only reached when the operator picks Clear; Cancel or closing the dialog returns above
        // with nothing removed.
        _main.ClearSavedConnections();
    }

    private bool CanCollectDiagnostics => !IsCollectingDiagnostics;

    [RelayCommand(CanExecute = nameof(CanCollectDiagnostics))]
    private async Task SaveDiagnosticsAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save diagnostics",
            FileName = DiagnosticsService.DefaultFileName,
            Filter = "Text file (*.txt)|*.txt",
            DefaultExt = ".txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        // The file name is asked for first, so cancelling the dialog never starts a collection or
        // any server connection.
        if (dialog.ShowDialog(_main.Owner) != true) return;

        var text = await CollectDiagnosticsAsync();
        // Null means collection failed, and DiagnosticsStatus already holds the reason.
        if (text is null) return;
        try
        {
            DiagnosticsService.Save(dialog.FileName, text);
            DiagnosticsStatus = $"Saved to {dialog.FileName} ({DateTime.Now:HH:mm:ss}).";
        }
        catch (Exception ex) { DiagnosticsStatus = "Could not save the file: " + ex.Message; }
    }

    [RelayCommand(CanExecute = nameof(CanCollectDiagnostics))]
    private async Task CopyDiagnosticsAsync()
    {
        var text = await CollectDiagnosticsAsync();
        if (text is null) return;
        try
        {
            // copy: true asks the clipboard to keep the text after the application exits.
            Clipboard.SetDataObject(text, copy: true);
            // The size is characters divided by 1024, rounded: 51,200 characters shows as "50 KB".
            DiagnosticsStatus = $"Copied to the clipboard ({text.Length / 1024.0:0} KB of text, {DateTime.Now:HH:mm:ss}). Paste it into an e-mail or a text file.";
        }
        catch (Exception ex) { DiagnosticsStatus = "The clipboard is in use by another program (" + ex.Message + "). Use Save diagnostics instead."; }
    }

    /// <summary>Diagnostics are collected from the SQL Servers already named in the connection list,
    /// read-only.</summary>
    private async Task<string?> CollectDiagnosticsAsync()
    {
        // Setting this flag disables both diagnostics commands via NotifyCanExecuteChangedFor, and
        // the finally block re-enables them whether the build succeeds or throws.
        IsCollectingDiagnostics = true;
        DiagnosticsStatus = "Collecting: connecting to every server in the list (read-only)…";
        try
        {
            // The anonymise choice is read once here, so toggling it during a collection does not
            // affect that run.
            return await DiagnosticsService.BuildAsync(_main, AnonymiseDiagnostics, runProbe: true);
        }
        catch (Exception ex)
        {
            DiagnosticsStatus = "Could not collect the diagnostics: " + ex.Message;
            return null;
        }
        finally { IsCollectingDiagnostics = false; }
    }

    [ObservableProperty] private bool _checkForUpdates;
    [ObservableProperty] private int _updateIntervalHours;
    [ObservableProperty] private bool _useBetaChannel;
    [ObservableProperty] private string _updateFeedUrl;
    private readonly bool _betaAtStart;

    [ObservableProperty] private string? _feedUrlProblem;

    [ObservableProperty] private ThemeOption _theme;
    [ObservableProperty] private bool _rememberConnections;
    [ObservableProperty] private bool _reconnectAtStartup;
    [ObservableProperty] private int _historyDays;
    [ObservableProperty] private bool _keepLocalHistory;
    [ObservableProperty] private int _autoRefreshSeconds;
    [ObservableProperty] private int _fullRefreshMinutes;
    [ObservableProperty] private int _concurrentReads;
    [ObservableProperty] private bool _showServerTime;

    [RelayCommand]
    private void OpenSettingsFolder() => OpenFolder(SettingsFolder);

    [RelayCommand]
    private void OpenArchiveFolder() => OpenFolder(ArchiveFolder);

    private static void OpenFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // CreateDirectory above is a no-op if the folder exists, and otherwise creates it so
            // the shell has a folder to open. Exceptions are caught and ignored.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch { }
    }

    [ObservableProperty] private double _medianFactor;
    [ObservableProperty] private int _minimumExcessMinutes;
    [ObservableProperty] private int _minimumRuns;
    [ObservableProperty] private int _excludeFrequentMinutes;
    [ObservableProperty] private int _defaultDurationMinutes;
    [ObservableProperty] private bool _anonymiseDiagnostics;
    /// <summary>
    /// Notifies both diagnostics commands so their CanExecute is re-read whenever this flag flips.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveDiagnosticsCommand), nameof(CopyDiagnosticsCommand))]
    private bool _isCollectingDiagnostics;
    [ObservableProperty] private string? _diagnosticsStatus;

    partial void OnCheckForUpdatesChanged(bool value)
    {
        _main.Settings.CheckForUpdates = value;
        _main.SaveSettings();
    }

    partial void OnUpdateIntervalHoursChanged(int value)
    {
        // Stored between 1 and 168 hours; only the stored copy is clamped, and the property keeps
        // the value as entered. The same holds for the other clamped handlers except
        // AutoRefreshSeconds.
        _main.Settings.UpdateIntervalHours = Math.Clamp(value, 1, 168);
        _main.SaveSettings();
    }

    partial void OnUseBetaChannelChanged(bool value)
    {
        _main.Settings.UseBetaChannel = value;
        _main.SaveSettings();
        OnPropertyChanged(nameof(BetaChangePending));
    }

    partial void OnUpdateFeedUrlChanged(string value)
    {
        var blank = string.IsNullOrWhiteSpace(value);
        // Blank is accepted and stored as null. Any other text must pass
        // VelopackUpdateService.IsFeedUrl.
        FeedUrlProblem = blank || VelopackUpdateService.IsFeedUrl(value)
            ? null
            : "Not saved: a feed address starts with https://";

        // A rejected address leaves the last valid one in the settings, and FeedUrlProblem stays
        // set until the text becomes valid or blank.
        if (FeedUrlProblem != null)
        {
            return;
        }

        _main.Settings.UpdateFeedUrl = blank ? null : value.Trim();
        _main.SaveSettings();
    }

    partial void OnThemeChanged(ThemeOption value)
    {
        _main.Settings.Theme = value.Value;
        // Applied to the running UI straight away, unlike the update channel or feed, which need a
        // restart.
        ThemeService.Apply(value.Value);
        _main.SaveSettings();
    }

    partial void OnRememberConnectionsChanged(bool value)
    {
        _main.Settings.RememberConnections = value;
        _main.SaveSettings();
    }

    partial void OnReconnectAtStartupChanged(bool value)
    {
        _main.Settings.ReconnectAtStartup = value;
        _main.SaveSettings();
    }

    partial void OnHistoryDaysChanged(int value)
    {
        // 0 to 3650 days; for example 5000 is stored as 3650.
        _main.Settings.HistoryDays = Math.Clamp(value, 0, 3650);
        _main.SaveSettings();
    }

    partial void OnKeepLocalHistoryChanged(bool value)
    {
        _main.Settings.KeepLocalHistory = value;
        _main.SaveSettings();
        OnPropertyChanged(nameof(ScheduleText));
    }

    partial void OnAutoRefreshSecondsChanged(int value)
    {
        // Zero or negative becomes 0; anything else is forced into 10–3600 seconds. For example, 5
        // becomes 10 and 7200 becomes 3600.
        var clamped = value <= 0 ? 0 : Math.Clamp(value, 10, 3600);
        if (clamped != value)
        {
            // Writing the corrected value back re-enters this handler with it; that second pass
            // finds no difference and does the saving, so the first pass must return here.
            AutoRefreshSeconds = clamped;
            return;
        }
        _main.Settings.AutoRefreshSeconds = clamped;
        _main.SaveSettings();
        // The workspace reconfigures its refresh timer only after the new value is saved.
        _main.Workspace.ConfigureAutoRefresh();
        OnPropertyChanged(nameof(ScheduleText));
    }

    partial void OnFullRefreshMinutesChanged(int value)
    {
        // 1 to 1440 minutes, so 0 is stored as 1 minute.
        _main.Settings.FullRefreshMinutes = Math.Clamp(value, 1, 1440);
        _main.SaveSettings();
        OnPropertyChanged(nameof(ScheduleText));
    }

    partial void OnConcurrentReadsChanged(int value)
    {
        // Stored between 0 and 32, then the workspace is told to reconfigure its concurrency.
        _main.Settings.ConcurrentReads = Math.Clamp(value, 0, 32);
        _main.SaveSettings();
        _main.Workspace.ConfigureConcurrency();
        OnPropertyChanged(nameof(ScheduleText));
    }

    partial void OnShowServerTimeChanged(bool value)
    {
        _main.Settings.ShowServerTime = value;
        _main.SaveSettings();
        // The workspace is told that times are now shown in a different zone.
        _main.Workspace.TimeBaseChanged();
    }

    partial void OnMedianFactorChanged(double value)
    {
        // Kept between 1.05 and 10.0; a typed 1.0 is stored as 1.05.
        _main.Settings.MedianFactor = Math.Clamp(value, 1.05, 10.0);
        ApplyAnalysis();
    }

    partial void OnMinimumExcessMinutesChanged(int value)
    {
        _main.Settings.MinimumExcessMinutes = Math.Clamp(value, 0, 1440);
        ApplyAnalysis();
    }

    partial void OnMinimumRunsChanged(int value)
    {
        // At least 1 run is required, so 0 is stored as 1; the upper limit is 1000.
        _main.Settings.MinimumRuns = Math.Clamp(value, 1, 1000);
        ApplyAnalysis();
    }

    partial void OnExcludeFrequentMinutesChanged(int value)
    {
        _main.Settings.ExcludeFrequentMinutes = Math.Clamp(value, 0, 1440);
        ApplyAnalysis();
    }

    partial void OnDefaultDurationMinutesChanged(int value)
    {
        // 1 to 1440 minutes; a 0 entered here is stored as 1 before the baselines are rebuilt.
        _main.Settings.DefaultDurationMinutes = Math.Clamp(value, 1, 1440);
        ApplyAnalysis();
    }
}
