/*
 * Runs the update cycle behind an info bar: one UpdateState value drives CanUpdate, CanRestart,
 * IsBusy and StatusText, and decides whether the update, restart and check commands are enabled.
 * CheckAsync asks the update service for a newer release, saves the check time in the settings and
 * keeps the result in _update. UpdateNowAsync downloads that release with progress, and Restart
 * then hands it to the service to apply. Later and Skip close the banner: Later also cancels a
 * running download, and Skip saves the version so automatic checks pass over it. The expected
 * order is check, then update, then restart.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>
/// Drives the release-update flow: check the feed, show the result, download, and
/// apply the update with a restart.
/// </summary>
public partial class UpdateBannerViewModel : ObservableObject
{
    public const string ReleaseNotesUrl = "https://www.raltevia.com/releases/job-timeline";

    private readonly IUpdateService _service;
    private readonly AppSettings _settings;
    /// <summary>
    /// Holds the release found by the last successful check. While it is null, UpdateNowAsync and
    /// Restart do nothing.
    /// </summary>
    private UpdateCheckResult? _update;
    /// <summary>
    /// A new source is created for each download, and only Later cancels it.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    /// <summary>
    /// Setting State raises change notifications for the derived properties and re-queries three
    /// commands, so the buttons follow the state with no further calls.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUpdate), nameof(CanRestart), nameof(IsBusy), nameof(StatusText)),
     NotifyCanExecuteChangedFor(nameof(UpdateNowCommand), nameof(RestartCommand), nameof(CheckNowCommand))]
    private UpdateState _state;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private InfoBarSeverity _severity;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private int _progress;
    [ObservableProperty] private string? _releaseNotes;
    [ObservableProperty] private string? _availableVersion;
    [ObservableProperty] private DateTime? _lastChecked;

    public UpdateBannerViewModel(IUpdateService service, AppSettings settings)
    {
        _service = service;
        _settings = settings;
    }

    public bool IsSupported => _service.IsSupported;
    public string? UnsupportedReason => _service.UnsupportedReason;
    public string CurrentVersion => _service.CurrentVersion;
    public bool CanUpdate => State == UpdateState.Available;
    public bool CanRestart => State == UpdateState.ReadyToRestart;
    /// <summary>
    /// Besides the UI, this makes CheckAsync return early and disables CheckNowCommand, so a check
    /// never overlaps another check or a download.
    /// </summary>
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading;
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);

    /// <summary>
    /// The default branch covers Hidden and any other unlisted state. Error simply mirrors the
    /// banner message.
    /// </summary>
    public string StatusText => State switch
    {
        UpdateState.Checking => "Checking for updates…",
        UpdateState.Available => $"Version {AvailableVersion} is available.",
        UpdateState.Downloading => $"Downloading version {AvailableVersion}… {Progress}%",
        UpdateState.ReadyToRestart => $"Version {AvailableVersion} is ready. Restart to finish the update.",
        UpdateState.UpToDate => $"RalteVia Job Timeline is up to date.",
        UpdateState.Error => Message,
        _ => IsSupported ? "No update check has run yet." : UnsupportedReason ?? "",
    };

    /// <summary>
    /// Checks the feed. Automatic checks stay silent (only raising the banner when an
    /// update exists); manual checks always show a result.
    /// </summary>
    public async Task CheckAsync(bool userInitiated)
    {
        if (IsBusy) return;
        // Automatic checks never re-check while a finished update is waiting on a restart.
        if (!userInitiated && State == UpdateState.ReadyToRestart) return;

        if (!IsSupported)
        {
            if (userInitiated)
            {
                Show(UpdateState.Error, InfoBarSeverity.Warning, "Updates not available",
                     UnsupportedReason ?? "Updates are not available for this build.");
                // Show set Error to open the warning banner. Dropping back to Hidden sends
                // StatusText to its default branch, which reports UnsupportedReason.
                State = UpdateState.Hidden;
                OnPropertyChanged(nameof(StatusText));
            }
            return;
        }

        // Kept so that a failed automatic check can quietly restore what was shown before. For
        // example, an update offered by an earlier check stays offered after a network failure.
        var stateBefore = State;
        var updateBefore = _update;
        State = UpdateState.Checking;
        try
        {
            // Manual checks pass no skipped version, so a skipped release is offered again when
            // the user asks.
            var result = await _service.CheckAsync(
                userInitiated ? null : _settings.SkippedVersion, CancellationToken.None);

            // The check time is saved even when no update is found. It is stored in UTC for the
            // settings, while LastChecked holds local time for display.
            _settings.LastUpdateCheck = DateTime.UtcNow;
            LastChecked = DateTime.Now;
            SettingsStore.Save(_settings);

            // For automatic checks, the version comparison ignores case, so a result matching the
            // skipped version still counts as up to date.
            if (result is null || (!userInitiated && string.Equals(result.Version, _settings.SkippedVersion, StringComparison.OrdinalIgnoreCase)))
            {
                _update = null;
                State = UpdateState.UpToDate;
                // An automatic check that finds nothing leaves the banner exactly as it was.
                if (userInitiated)
                    Show(UpdateState.UpToDate, InfoBarSeverity.Success, "You're up to date",
                         $"RalteVia Job Timeline {CurrentVersion} is the latest version.");
                return;
            }

            _update = result;
            AvailableVersion = result.Version;
            ReleaseNotes = result.ReleaseNotes;
            OnPropertyChanged(nameof(HasReleaseNotes));

            // 15,728,640 bytes divided by 1024 twice gives 15, shown as " (15 MB)". 1,572,864
            // bytes gives " (1.5 MB)". A size of zero or less adds nothing.
            var size = result.SizeBytes > 0 ? $" ({result.SizeBytes / 1024d / 1024d:0.#} MB)" : "";
            Show(UpdateState.Available, InfoBarSeverity.Informational,
                 $"RalteVia Job Timeline {result.Version} is available{size}",
                 "Update now to get the latest features and fixes. The application restarts automatically when the update is installed.");
        }
        catch (Exception ex)
        {
            if (userInitiated)
            {
                _update = null;
                Show(UpdateState.Error, InfoBarSeverity.Error, "Update check failed", ex.Message);
            }
            else
            {
                _update = updateBefore;
                State = stateBefore;
            }
        }
    }

    /// <summary>
    /// State is set first so the derived properties and commands update before the banner opens.
    /// </summary>
    private void Show(UpdateState state, InfoBarSeverity severity, string title, string message)
    {
        State = state;
        Severity = severity;
        Title = title;
        Message = message;
        IsOpen = true;
    }

    [RelayCommand(CanExecute = nameof(CanUpdate))]
    private async Task UpdateNowAsync()
    {
        if (_update is null) return;
        _downloadCts = new CancellationTokenSource();
        try
        {
            Progress = 0;
            Show(UpdateState.Downloading, InfoBarSeverity.Informational,
                 $"Downloading RalteVia Job Timeline {_update.Version}…",
                 "You can keep working while the update downloads.");
            // Progress<T> runs the callback on the synchronization context captured here, so the
            // bound properties change on that context.
            var progress = new Progress<int>(p =>
            {
                Progress = p;
                Message = $"Downloading… {p}%";
                // StatusText depends on Progress but is not listed for it, so it is raised here.
                OnPropertyChanged(nameof(StatusText));
            });
            await _service.DownloadAsync(_update, progress, _downloadCts.Token);
            Show(UpdateState.ReadyToRestart, InfoBarSeverity.Success,
                 $"RalteVia Job Timeline {_update.Version} is ready to install",
                 "Restart now to finish the update. Unsaved work is lost when the application restarts.");
        }
        catch (OperationCanceledException)
        {
            // Only Later cancels: the banner stays closed, as Later leaves an available update.
            State = UpdateState.Hidden;
        }
        catch (Exception ex)
        {
            Show(UpdateState.Error, InfoBarSeverity.Error, "Update failed", ex.Message);
            // The error title and message stay on the banner, while State returns to Available so
            // Update now is enabled for a retry.
            State = UpdateState.Available;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private void Restart()
    {
        if (_update is not null)
            _service.ApplyAndRestart(_update);
    }

    [RelayCommand]
    private void Later()
    {
        // Cancelling surfaces in UpdateNowAsync as OperationCanceledException, which sets Hidden.
        // Checking and Error states are left unchanged here.
        _downloadCts?.Cancel();
        IsOpen = false;
        if (State is UpdateState.Available or UpdateState.ReadyToRestart)
            State = UpdateState.Hidden;
    }

    [RelayCommand]
    private void Skip()
    {
        if (_update is not null)
        {
            // From now on, automatic checks ignore this version, but manual checks still report
            // it.
            _settings.SkippedVersion = _update.Version;
            SettingsStore.Save(_settings);
        }
        IsOpen = false;
        State = UpdateState.Hidden;
    }

    [RelayCommand]
    private async Task ShowNotesAsync()
    {
        var dialog = new MessageBox
        {
            Title = $"What's new in {AvailableVersion}",
            Content = new ScrollViewer
            {
                MinWidth = 560,
                MaxWidth = 680,
                MaxHeight = 460,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = ReleaseNotesRenderer.Render(ReleaseNotes ?? "No release notes for this version."),
            },
            PrimaryButtonText = CanUpdate ? $"Update to {AvailableVersion}" : "",
            SecondaryButtonText = "All release notes",
            CloseButtonText = "Close",
        };

        // The primary button has text only if CanUpdate was true when the dialog was built.
        switch (await dialog.ShowDialogAsync())
        {
            case MessageBoxResult.Primary:
                // CanUpdate is tested again because the state may have changed while the dialog
                // was open.
                if (CanUpdate) await UpdateNowCommand.ExecuteAsync(null);
                break;
            case MessageBoxResult.Secondary:
                // Shell execute opens the page with the system's default handler. Any failure to
                // start is swallowed, so the dialog still closes normally.
                try { Process.Start(new ProcessStartInfo(ReleaseNotesUrl) { UseShellExecute = true }); }
                catch { }
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    private Task CheckNowAsync() => CheckAsync(userInitiated: true);
    /// <summary>
    /// CheckNowCommand is re-queried whenever State changes, so it turns off during a check or
    /// download.
    /// </summary>
    private bool CanCheckNow() => !IsBusy;
}
