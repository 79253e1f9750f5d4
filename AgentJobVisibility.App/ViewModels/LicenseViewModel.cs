using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using AgentJobVisibility.Core.Licensing;
using AgentJobVisibility.App.Services;

/// <summary>
/// The state of the license for the screens and the banner. The manager's
/// <see cref="Core.Licensing.LicenseManager.Changed"/> event may come on a
/// thread from the pool, so the refresh it causes is put on the UI thread.
/// </summary>
public partial class LicenseViewModel : ObservableObject
{
    /// <summary>How many servers the tool reads with no valid license.</summary>
    private static int Limit => 3;

    private readonly LicenseManager _manager;
    private readonly Action _openSettings;

    /// <summary>How many servers did not read the last time the banner counted
    /// them.</summary>
    private int _serversNotRead;

    /// <summary>The condition, and whether it was already due for renewal, the
    /// banner was dismissed for, so dismissing it stops only for as long as
    /// nothing changes.</summary>
    private (LicenseStatus, bool) _dismissedFor;

    public LicenseViewModel(LicenseManager manager, Action openSettings)
    {
        _manager = manager;
        _openSettings = openSettings;
        // The backing field is set directly, so no change notification or VerifyCommand
        // re-evaluation runs before the object is built.
        _keyInput = manager.State.LicenseKey ?? "";
        // Re-evaluated whenever anything changes: a poll, an entered key, a remove.
        // The event does not always come on the UI thread (see OnUiThread).
        manager.Changed += (_, _) => OnUiThread(Refresh);
    }

    /// <summary>
    /// Runs the action at once when there is no application dispatcher or this
    /// is its thread; otherwise queues it on the application's dispatcher.
    /// </summary>
    private static void OnUiThread(Action action)
    {
        // With no WPF application running, Application.Current is null and the action runs on the
        // calling thread.
        var dispatcher = (Application.Current as System.Windows.Threading.DispatcherObject)?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // InvokeAsync queues without waiting, so the thread that raised the event is not held
            // up. The refresh runs later, in dispatcher order.
            dispatcher.InvokeAsync(action);
        }
    }

    /// <summary>Whether the license is due for renewal soon. Forwards to
    /// <see cref="LicenseManager"/>.</summary>
    public bool RenewalDue => _manager.RenewalDue;

    /// <summary>
    /// The manager itself, for screens that need its operations as well as its
    /// state.
    /// </summary>
    public LicenseManager Manager => _manager;

    // Forwarded; the screens bind to these.
    public LicenseStatus Status => _manager.Status;
    public string StatusText => _manager.StatusText;
    public bool IsAllowed => _manager.IsAllowed;
    public bool IsLicensed => _manager.IsLicensed;
    /// <summary>
    /// Both trial states count as a trial, running or ended.
    /// </summary>
    public bool IsTrial => Status is LicenseStatus.Trial or LicenseStatus.TrialExpired;
    public bool HasKey => _manager.State.HasKey;
    public int? DaysLeft => _manager.DaysLeft;
    public string LicensedTo => _manager.State.LicensedTo ?? "";
    public string MachineName => _manager.State.MachineName;
    /// <summary>
    /// A date is shown only for these states, and only for a real expiry. DateTime.MinValue and any
    /// year from 2100 on show "-".
    /// </summary>
    public string ExpiresText => Status is LicenseStatus.Trial or LicenseStatus.TrialExpired or LicenseStatus.Licensed or LicenseStatus.Expired or LicenseStatus.Unverified
        && _manager.EffectiveExpiryUtc is { } expiry && expiry != DateTime.MinValue && expiry.Year < 2100
            ? expiry.ToLocalTime().ToString("d")
            : "-";

    public string LastVerifiedText => _manager.State.LastValidatedUtc is { } at ? at.ToLocalTime().ToString("g") : "never";
    public string ServiceMessage => _manager.State.Message ?? "";

    /// <summary>Where a license is bought (the Buy command).</summary>
    public string PurchaseUrl => "https://www.raltevia.com/job-timeline";

    /// <summary>For the status line under the Licensing tab.</summary>
    public string ShortStatus => Status switch
    {
        LicenseStatus.Trial => $"Trial · {DaysLeft} day(s) left",
        LicenseStatus.Licensed => string.IsNullOrWhiteSpace(LicensedTo) ? "Licensed" : "Licensed to " + LicensedTo,
        LicenseStatus.Unverified => "License verification pending",
        LicenseStatus.TrialExpired => "Trial expired",
        LicenseStatus.Expired => "License expired",
        LicenseStatus.Deactivated => "License deactivated",
        LicenseStatus.Tampered => _manager.State.Unreadable ? "License file unreadable" : "Trial data damaged",
        _ => "No valid license",
    };

    /// <summary>Banner / InfoBar severity for the current status.</summary>
    public InfoBarSeverity Severity => RenewalDue ? InfoBarSeverity.Warning : Status switch
    {
        LicenseStatus.Trial when DaysLeft is > 7 => InfoBarSeverity.Informational,
        LicenseStatus.Trial => InfoBarSeverity.Warning,
        LicenseStatus.Licensed => InfoBarSeverity.Success,
        LicenseStatus.Unverified => InfoBarSeverity.Warning,
        LicenseStatus.TrialExpired => ServersNotRead > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Informational,
        _ => InfoBarSeverity.Error,
    };

    /// <summary>
    /// How many servers have not been read. A screen sets it when the tiles
    /// change, and the banner counts them.
    /// </summary>
    public int ServersNotRead
    {
        get => _serversNotRead;
        set
        {
            // Refresh re-raises every property, so it runs only on a real change. The banner's
            // visibility, title and severity read this count.
            if (_serversNotRead == value) return;
            _serversNotRead = value;
            Refresh();
        }
    }

    /// <summary>
    /// A running trial shows the banner only in its last seven days or when renewal is due; a null
    /// DaysLeft never passes "&lt;= 7". Every other state shows it until dismissed.
    /// </summary>
    public bool ShowBanner => !IsBannerDismissed && (Status switch
    {
        LicenseStatus.Trial => RenewalDue || DaysLeft is <= 7,
        LicenseStatus.Licensed => RenewalDue,
        LicenseStatus.TrialExpired => RenewalDue || ServersNotRead > 0,
        LicenseStatus.Expired or LicenseStatus.Deactivated or LicenseStatus.Tampered or LicenseStatus.Unverified => true,
        _ => true,
    });

    /// <summary>
    /// Renewal takes the title over every status.
    /// </summary>
    public string BannerTitle => RenewalDue ? "Your license ends " + _manager.EndsText : Status switch
    {
        LicenseStatus.Trial => "Your trial ends " + _manager.EndsText,
        LicenseStatus.TrialExpired => ServersNotRead == 1
            ? "1 server is not read: the trial has ended"
            : $"{ServersNotRead} servers are not read: the trial has ended",
        LicenseStatus.Expired => "Your license has expired",
        LicenseStatus.Deactivated => "Your license has been deactivated",
        LicenseStatus.Unverified => _manager.State.LastValidatedUtc is null
            ? "License not verified yet"
            : "License could not be verified lately",
        LicenseStatus.Tampered => _manager.State.Unreadable
            ? "The license file could not be read"
            : "Trial information is damaged",
        _ when HasKey => _manager.State.LastValidatedUtc is null
            ? "The license key could not be verified"
            : "License key invalid",
        _ => "License key invalid",
    };

    /// <summary>
    /// Here Trial is tested before RenewalDue, unlike the title, so a trial due for renewal keeps
    /// the trial message.
    /// </summary>
    public string BannerMessage => Status switch
    {
        LicenseStatus.Trial =>
            $"After the trial the tool stays free for up to {Limit} servers. Enter a license key or buy one online to keep reading all of them.",
        _ when RenewalDue =>
            $"Renew it online to keep reading more than {Limit} servers. Without a renewal the tool reads the first {Limit} included servers from {ExpiresText}; nothing else changes.",
        _ when !IsAllowed =>
            $"Without a license the tool reads the first {Limit} included servers, in the order they were added. The other servers stay in the list and are read again as soon as a valid license key is entered.",
        _ => "Everything keeps working for now. The key is verified as soon as the license service can be reached; Verify and activate in Settings tries at once.",
    };

    /// <summary>A note under the read count while the trial runs or the free
    /// edition is reading; null otherwise.</summary>
    public string? TrialNote => Status switch
    {
        LicenseStatus.Trial => $"Any number of servers until {ExpiresText}. After the trial the tool stays free for up to {Limit} servers; more servers need a license.",
        _ when !IsAllowed => $"Free edition: the first {Limit} included servers are read, in the order they were added. More servers need a license.",
        _ => null,
    };

    /// <summary>
    /// Whether the full licence is on, or ask for it and say whether it will be
    /// there when the caller comes back. When it is not, a short prompt puts
    /// the three choices before the user: enter a key, buy one, or carry on
    /// with the free limit; <paramref name="beforeEnterKey"/> runs just before
    /// the settings window opens on the licence tab. One question at a time: a
    /// prompt already waiting for an answer makes a second one return false
    /// straight away.
    /// </summary>
    public async Task<bool> RequireAsync(string feature, Action? beforeEnterKey = null)
    {
        // True only when already allowed. Every path through the prompt returns false, even after
        // a key is entered, so the caller has to ask again when it comes back.
        if (IsAllowed) return true;
        // Without a user interface no dialog is shown.
        if (App.IsHeadless) return false;
        // Cleared in finally, so a dialog that throws does not block later prompts.
        if (_promptOpen) return false;
        _promptOpen = true;
        try
        {
            var dialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = "License required",
                Content = $"{feature} requires a valid license key. {StatusText}\n\nUp to {Limit} servers keep working without a license.",
                PrimaryButtonText = "Buy a license",
                SecondaryButtonText = "Enter license key",
                CloseButtonText = "Close",
            };
            // Primary opens the purchase page, and Secondary runs beforeEnterKey and then opens
            // settings. Close or any other result does nothing.
            switch (await dialog.ShowDialogAsync(true, default))
            {
                case Wpf.Ui.Controls.MessageBoxResult.Primary:
                    BuyCommand.Execute(null);
                    break;
                case Wpf.Ui.Controls.MessageBoxResult.Secondary:
                    beforeEnterKey?.Invoke();
                    EnterKeyCommand.Execute(null);
                    break;
            }
        }
        finally
        {
            _promptOpen = false;
        }
        return false;
    }

    private bool _promptOpen;

    // ---- Settings / manage ---------------------------------------------------

    [ObservableProperty]
    private bool _isBannerDismissed;

    /// <summary>
    /// Editing the key re-evaluates Verify; IsBusy re-evaluates both Verify and Remove.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    private string _keyInput = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand), nameof(RemoveKeyCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _lastResult;

    [ObservableProperty]
    private InfoBarSeverity _lastResultSeverity;

    public bool CanVerify => !IsBusy && !string.IsNullOrWhiteSpace(KeyInput);

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyAsync()
    {
        // Disables Verify and Remove for the whole call, through CanVerify and CanRemove.
        IsBusy = true;
        try
        {
            var status = await _manager.ApplyKeyAsync(KeyInput);
            LastResult = _manager.StatusText
                         + (_manager.SaveFailed ? " The key could not be saved on this computer yet; it is tried again within the hour." : "");
            // Unverified is only a warning; every status other than Licensed or Unverified is an
            // error.
            LastResultSeverity = status is LicenseStatus.Unverified ? InfoBarSeverity.Warning
                               : status is LicenseStatus.Licensed ? InfoBarSeverity.Success
                               : InfoBarSeverity.Error;
            // A new result brings back a banner that was dismissed.
            IsBannerDismissed = false;
        }
        catch (ArgumentException ex)
        {
            // The exception's message is shown as it is, with no prefix.
            LastResult = ex.Message;
            LastResultSeverity = InfoBarSeverity.Error;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not reported here; it passes on to the caller.
            LastResult = "The key could not be verified: " + ex.Message;
            LastResultSeverity = InfoBarSeverity.Error;
        }
        finally
        {
            // Runs even when verification throws, so the buttons are enabled again and the
            // bindings are current.
            IsBusy = false;
            Refresh();
        }
    }

    // Nothing to remove unless a key was entered before.
    private bool CanRemove() => !IsBusy && HasKey;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void RemoveKey()
    {
        _manager.RemoveKey();
        KeyInput = "";
        LastResult = "License key removed. " + _manager.StatusText;
        LastResultSeverity = InfoBarSeverity.Informational;
        Refresh();
    }

    /// <summary>Re-checks the stored key at once.</summary>
    public async Task RefreshAsync()
    {
        // With no stored key there is nothing to validate, but the bindings are still refreshed.
        if (!_manager.State.HasKey)
        {
            Refresh();
            return;
        }
        IsBusy = true;
        // An exception from ValidateAsync reaches the caller only after the busy state is cleared.
        try { await _manager.ValidateAsync(); }
        finally { IsBusy = false; Refresh(); }
    }

    [RelayCommand]
    private void EnterKey() => _openSettings();

    [RelayCommand]
    private void Buy()
    {
        // UseShellExecute is what lets a link open in the default browser; without it
        // Process.Start treats the text as a program.
        try { Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private void DismissBanner()
    {
        // Remember which condition this is, so the banner comes back when it changes.
        _dismissedFor = (Status, RenewalDue);
        IsBannerDismissed = true;
        // ShowBanner is computed, so it is raised by hand.
        OnPropertyChanged(nameof(ShowBanner));
    }

    // ---- Background re-check ---------------------------------------------------

    /// <summary>
    /// One poll tick of the background license check.
    /// </summary>
    public async Task TickAsync()
    {
        try
        {
            // A failed check is logged and does not reach the caller.
            await _manager.TickAsync();
        }
        catch (Exception ex)
        {
            DebugLog.Write("license: the periodic check failed: " + ex.Message);
        }
    }

    public void Refresh()
    {
        // A dismissal is remembered against the condition it was clicked for, so
        // the banner comes back when that condition changes.
        if (IsBannerDismissed && _dismissedFor is var (status, atRenewal)
            && (status != Status || atRenewal != RenewalDue))
        {
            IsBannerDismissed = false;
        }

        // Every one of these is computed from the manager or the count and none is stored, so each
        // is raised on every refresh.
        foreach (var property in new[]
        {
            nameof(Status), nameof(StatusText), nameof(IsAllowed), nameof(IsLicensed),
            nameof(IsTrial), nameof(HasKey), nameof(DaysLeft), nameof(LicensedTo), nameof(MachineName),
            nameof(ExpiresText), nameof(LastVerifiedText), nameof(ServiceMessage),
            nameof(ShortStatus), nameof(Severity), nameof(ShowBanner), nameof(BannerTitle), nameof(BannerMessage), nameof(TrialNote), nameof(ServersNotRead), nameof(RenewalDue),
        })
        {
            OnPropertyChanged(property);
        }

        // RemoveKey's CanRemove reads props the relay can't see into, so its
        // button's disable state is refreshed by hand here as well.
        RemoveKeyCommand.NotifyCanExecuteChanged();
    }
}
