using System.Runtime.ExceptionServices;
using Velopack;
using Velopack.Sources;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// Velopack-backed implementation. Only an installed copy that is not the portable
/// build reports itself as supported.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    public const string DefaultFeedUrl = "https://github.com/NorneTix/jobtimeline-releases";
    public const string StableChannel = "win";
    public const string BetaChannel = "beta";

    private readonly Lazy<UpdateManager?> _manager;
    private readonly Lazy<UpdateManager?> _stable;
    private string? _error;

    public VelopackUpdateService(string feedUrl, bool betaChannel)
    {
        // A value that is not an absolute HTTPS URI falls back to the default feed, so an empty or
        // mistyped setting still yields a working source.
        FeedUrl = IsFeedUrl(feedUrl) ? feedUrl.Trim() : DefaultFeedUrl;
        // Created on first use, so an install-layout problem surfaces through
        // IsSupported / UnsupportedReason instead of a generic download error.
        _manager = new(() => Create(betaChannel ? BetaChannel : StableChannel, betaChannel));
        // On builds delivered from the beta channel, stable releases also run
        // through instead of waiting for a beta to follow.
        _stable = new(() => betaChannel ? Create(StableChannel, false) : null);
    }

    private UpdateManager? Create(string channel, bool prerelease)
    {
        try
        {
            var platform = new UpdateOptions { ExplicitChannel = channel };
            // Only a feed configured by an administrator (for example a SharePoint or
            // any other private HTTPS URL) uses the plain web source.
            IUpdateSource source = FeedUrl.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase)
                ? new GithubSource(FeedUrl, null, prerelease)
                : new SimpleWebSource(FeedUrl);
            return new UpdateManager(source, platform);
        }
        catch (Exception ex)
        {
            // Keeps the first failure only, so a later failure of the stable-channel manager does
            // not overwrite the reason shown for the primary one.
            _error ??= ex.Message;
            return null;
        }
    }

    public string FeedUrl { get; }

    /// <summary>
    /// Requires an HTTPS URI that can be used as a feed. Private HTTPS
    /// endpoints then use <see cref="SimpleWebSource"/>.
    /// </summary>
    public static bool IsFeedUrl(string? value) =>
        Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps;

    public bool IsSupported
    {
        get
        {
            var mgr = _manager.Value;
            // A manager that failed to build counts as unsupported.
            return mgr is { IsInstalled: true, IsPortable: false };
        }
    }

    public string? UnsupportedReason
    {
        get
        {
            var mgr = _manager.Value;
            if (mgr is null)
                return _error ?? "The update service could not be initialized.";
            if (IsSupported)
                return null;
            return mgr.IsInstalled
                ? "This is the portable copy of RalteVia Job Timeline: it does not look for updates and does not update itself. Download a new version from the website."
                : "Automatic updates are only available in the installed version of RalteVia Job Timeline.";
        }
    }

    /// <summary>
    /// Falls back to the built-in version when no manager could be built or the running copy is not
    /// installed.
    /// </summary>
    public string CurrentVersion => _manager.Value?.CurrentVersion?.ToString() ?? AppVersion.Current;

    public async Task<UpdateCheckResult?> CheckAsync(string? skipVersion, CancellationToken ct)
    {
        if (!IsSupported)
            return null;

        UpdateInfo? best = null;
        UpdateManager? bestManager = null;
        Exception? lastError = null;

        // Velopack selects one release from a single feed. Using this build's own channel
        // first and the stable channel second means a newer release in either accepted
        // channel can still be delivered, while older cross-channel packages are ignored.
        foreach (var mgr in new[] { _manager.Value, _stable.Value })
        {
            if (mgr is null)
                continue;
            UpdateInfo? info;
            try
            {
                // The token only stops the check from being scheduled; a check already running is
                // not interrupted.
                info = await Task.Run(() => mgr.CheckForUpdatesAsync(), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The error is remembered but only rethrown if no channel produced a usable
                // update.
                lastError ??= ex;
                continue;
            }

            // Skips releases that are not newer than the running version and the version the user
            // chose to skip, compared as text ignoring case.
            if (info is null || info.TargetFullRelease.Version <= mgr.CurrentVersion || string.Equals(info.TargetFullRelease.Version.ToString(), skipVersion, StringComparison.OrdinalIgnoreCase))
                continue;
            // Strictly greater, so on equal versions this build's own channel wins because it is
            // checked first.
            if (best is null || info.TargetFullRelease.Version > best.TargetFullRelease.Version)
            {
                best = info;
                bestManager = mgr;
            }
        }

        if (best is null || bestManager is null)
        {
            if (lastError is not null)
                ExceptionDispatchInfo.Capture(lastError).Throw();
            return null;
        }

        var asset = best.TargetFullRelease;
        return new UpdateCheckResult
        {
            Version = asset.Version.ToString(),
            ReleaseNotes = asset.NotesMarkdown,
            SizeBytes = asset.Size,
            Handle = (bestManager, best),
        };
    }

    public async Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct)
    {
        // Handle must be the tuple set by CheckAsync of this service; anything else fails the
        // cast.
        var (mgr, info) = ((UpdateManager, UpdateInfo))update.Handle!;
        await mgr.DownloadUpdatesAsync(info, p => progress.Report(p), ct).ConfigureAwait(false);
    }

    public void ApplyAndRestart(UpdateCheckResult update)
    {
        var (mgr, info) = ((UpdateManager, UpdateInfo))update.Handle!;
        mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
    }
}
