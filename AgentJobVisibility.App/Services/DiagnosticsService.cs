/*
 * Gathers what the app already holds about its servers, job scopes and settings into a
 * DiagnosticsInput, then has DiagnosticsReport turn it into text, optionally anonymised.
 * BuildAsync fills the input in a fixed order: application facts, settings, one entry per server,
 * one per scope, then the debug log. Servers are split into detailed and brief. Only detailed ones
 * get a live probe, run in parallel behind a semaphore. Probe results are matched back to servers
 * by position, and Save writes the finished text to disk.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.App.ViewModels;
using AgentJobVisibility.Core;
using AgentJobVisibility.Core.Diagnostics;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// Builds and saves the diagnostics report: application and settings facts, one
/// block per server (with an optional probe of the busiest ones), one block per
/// job scope, and the recent debug log.
/// </summary>
public static class DiagnosticsService
{
    #region Declarations

    /// <summary>
    /// How many servers are probed in detail. Above this the rest get a brief
    /// block in the report.
    /// </summary>
    public const int DetailLimit = 20;

    /// <summary>How many probes run at the same time.</summary>
    private const int ProbesAtATime = 8;

    /// <summary>
    /// The stamp is local time to the minute, so two saves in the same minute propose the same
    /// name.
    /// </summary>
    public static string DefaultFileName =>
        $"JobTimeline-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.txt";

    #endregion

    #region Building

    /// <summary>
    /// Builds the report from the data the app already holds, plus an optional
    /// probe of up to DetailLimit servers.
    /// </summary>
    public static async Task<string> BuildAsync(
        MainViewModel main, bool anonymise, bool runProbe = true,
        CancellationToken ct = default)
    {
        var workspace = main.Workspace;
        var settings = main.Settings;

        var input = new DiagnosticsInput
        {
            AppVersion = AppVersion.Current,
            GeneratedLocal = DateTime.Now,
            GeneratedUtc = DateTime.UtcNow,
            Computer = Environment.MachineName,
            WindowsUser = Environment.UserDomainName + Path.DirectorySeparatorChar +
                          Environment.UserName,
            ReplicaComparison = workspace.Current.ReplicaComparison,
        };

        var zone = TimeZoneInfo.Local;
        // Running time is process uptime formatted as days.hours:minutes:seconds with invariant
        // culture, so the report reads the same on every locale.
        input.Application.AddRange([
            new("operating system", $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})"),
            new("runtime", $"{RuntimeInformation.FrameworkDescription}, {RuntimeInformation.ProcessArchitecture} process"),
            new("time zone of this computer", zone.Id),
            new("culture", CultureInfo.CurrentCulture.Name),
            new("running for",
                (DateTime.Now - Process.GetCurrentProcess().StartTime)
                .ToString(@"d\.hh\:mm\:ss", CultureInfo.InvariantCulture)),
            new("settings folder",
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AJV_SETTINGS_FOLDER"))
                    ? "default" : "overridden by AJV_SETTINGS_FOLDER"),
            new("msdb override (testing)",
                AgentDataService.MsdbOverride == "msdb" ? "none" : "set by RalteVia_TIMELINE_MSDB"),
        ]);

        // A ConcurrentReads of zero or below is shown as automatic rather than as the raw number.
        input.Settings.AddRange([
            new("history days read", settings.HistoryDays.ToString(CultureInfo.InvariantCulture)),
            new("keep local history archive", settings.KeepLocalHistory ? "yes" : "no"),
            new("servers read at the same time",
                settings.ConcurrentReads <= 0 ? "automatic" : settings.ConcurrentReads.ToString(CultureInfo.InvariantCulture)),
            new("light poll every", $"{settings.AutoRefreshSeconds} s"),
            new("full refresh every", $"{settings.FullRefreshMinutes} min"),
            new("what that comes to", main.Workspace.DescribeSchedule()),
            new("time base", settings.ShowServerTime ? "each server's own clock" : "this computer's local time"),
            new("long-running rule",
                $"median x {settings.MedianFactor.ToString(CultureInfo.InvariantCulture)}, at least {settings.MinimumExcessMinutes} min extra, baseline from {settings.MinimumRuns} runs"),
            new("overlaps", $"frequent jobs: every {settings.ExcludeFrequentMinutes} min or more often; assumed duration {settings.DefaultDurationMinutes} min"),
            new("active view", main.ActiveView.ToString()),
        ]);

        // Above the limit the detailed servers are chosen: included ones first,
        // then those with errors or warnings, then availability group members.
        var sessions = workspace.Servers.ToList();
        // OrderBy is stable, so ties keep workspace order. With 25 servers, an included server
        // with an error sorts before an included one without, and the last 5 after sorting become
        // brief.
        var detailed = sessions.Count <= DetailLimit
            ? sessions.ToHashSet()
            : sessions
                .OrderBy(s => s.Included ? 0 : 1)
                .ThenBy(s => s.HasError || s.NeedsPassword || s.HasWarnings ? 0 : 1)
                .ThenBy(s => s.Snapshot is { HadrEnabled: true } ? 0 : 1)
                .Take(DetailLimit).ToHashSet();

        // Disposed by the using once Task.WhenAll has finished, so no probe still holds it.
        using var gate = new SemaphoreSlim(ProbesAtATime);
        // Task.WhenAll returns results in the order of sessions, so probes[i] belongs to
        // sessions[i] in the loop below.
        var probes = await Task.WhenAll(sessions.Select(async s =>
        {
            // Brief servers return null before waiting on the semaphore, so they never take one of
            // the eight slots.
            if (!detailed.Contains(s)) return null;
            // If cancellation fires here the slot was never taken, and the finally below is not
            // reached, so no extra Release happens.
            await gate.WaitAsync(ct);
            try { return await ProbeAsync(s, runProbe, ct); }
            finally { gate.Release(); }
        }));

        for (var i = 0; i < sessions.Count; i++)
        {
            var s = sessions[i];
            // A connect timeout of zero or less is reported as 15 seconds. A user name is only
            // shown for modes that require one.
            input.Servers.Add(new ServerDiagnostics
            {
                TypedName = s.Connection.Server,
                Authentication = AuthenticationText(s.Connection.Authentication),
                UserName = s.Connection.RequiresUserName ? s.Connection.UserName : "",
                Encrypt = s.Connection.Encrypt,
                TrustServerCertificate = s.Connection.TrustServerCertificate,
                ConnectTimeoutSeconds = s.Connection.ConnectTimeout <= 0 ? 15 : s.Connection.ConnectTimeout,
                Included = s.Included,
                State = s.StateText,
                LastError = s.Error,
                LastErrorDetail = s.Data.LastErrorDetail,
                IdentityNote = s.Data.IdentityNote,
                LastLoaded = s.Data.LastLoaded,
                LastFullLoad = s.Data.LastFullLoad,
                LastRefreshDuration = s.Data.LastRefreshDuration,
                ClockDescription = s.Snapshot is null ? null : s.Clock.Description,
                TimeZoneOverride = s.TimeZoneOverride,
                Snapshot = s.Snapshot,
                Runs = s.Data.Runs,
                ArchivedOnlyRuns = s.Data.ArchivedOnlyRuns,
                Baselines = s.Data.Baselines,
                Probe = probes[i],
                Brief = !detailed.Contains(s),
            });
        }

        var current = workspace.Current;
        // Scopes are sorted case-insensitively so the report order does not depend on dictionary
        // order.
        foreach (var (scope, reader) in current.ScopeReader.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // AlsoSeenBy lists other sessions whose snapshot contains the scope; sessions without
            // a snapshot are skipped. Jobs and Running count items whose server matches the scope,
            // ignoring case.
            input.Scopes.Add(new ScopeDiagnostics
            {
                Scope = scope,
                GroupName = JobSource.IsAgScope(scope) ? current.GroupName(scope) : null,
                ReadBy = reader.DisplayName,
                AlsoSeenBy = current.Sessions
                    .Where(s => s != reader && s.Snapshot is { } n &&
                        n.Scopes.Contains(scope, StringComparer.OrdinalIgnoreCase))
                    .Select(s => s.DisplayName).ToList(),
                Jobs = current.Jobs.Count(j => j.Server.Equals(scope, StringComparison.OrdinalIgnoreCase)),
                Running = current.Running.Count(r => r.Server.Equals(scope, StringComparison.OrdinalIgnoreCase)),
            });
        }

        // With the defaults this takes up to 200 ordinary and 40 routine log lines, merged by
        // sequence number.
        input.Events.AddRange(DebugLog.ForReport());
        // The log's server names go in separately, so anonymising can also mask them inside the
        // log lines.
        input.EventServers.AddRange(DebugLog.KnownServers());

        // Building the text runs on the thread pool, so a large report does not block the caller's
        // thread.
        return await Task.Run(() => DiagnosticsReport.Build(input, anonymise), ct);
    }

    /// <summary>
    /// Null when probing is off or the connection is not configured. When the
    /// probe is not attempted, a probe carrying only the reason.
    /// </summary>
    private static async Task<ServerProbe?> ProbeAsync(ServerSession session, bool runProbe, CancellationToken ct)
    {
        // Returning null here, and for unconfigured connections, leaves the server with no probe
        // section at all.
        if (!runProbe) return null;

        var connection = session.Connection;
        if (!connection.IsConfigured) return null;
        // The checks below return a probe holding only a reason, so the report says why nothing
        // was tried. A login refused at the last read is checked before a missing password.
        if (session.Data.LastFailureWasLogin)
            return new ServerProbe { ConnectError = "not attempted: the server refused this login at the last read" };
        if (session.NeedsPassword)
            return new ServerProbe { ConnectError = "not attempted: no password is known for this connection" };
        // Interactive sign-in without data yet would open a sign-in prompt during
        // a diagnostics build.
        if (connection.Authentication == AuthenticationMode.EntraInteractive && !session.HasData)
            return new ServerProbe { ConnectError = "not attempted: interactive sign-in is needed first" };

        // Only servers whose name contains localdb can use the msdb override. Every other server
        // always reads msdb.
        var localDb = connection.Server.Contains("localdb", StringComparison.OrdinalIgnoreCase);
        var msdb = localDb ? AgentDataService.MsdbOverride ?? "msdb" : "msdb";
        var connectionString = connection.BuildConnectionString();

        try
        {
            // The probe runs on the thread pool with 30 seconds per command and 120 seconds
            // overall.
            return await Task.Run(() => DiagnosticsProbe.RunAsync(
                connectionString, msdb, commandTimeoutSeconds: 30, overallTimeoutSeconds: 120, ct: ct), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes the probe's connect error, so one bad
            // server does not fail the whole report. Cancellation still propagates to BuildAsync.
            return new ServerProbe { ConnectError = ExceptionDetail.Describe(ex) };
        }
    }

    /// <summary>
    /// Any mode not listed falls through to the default label.
    /// </summary>
    private static string AuthenticationText(AuthenticationMode mode) => mode switch
    {
        AuthenticationMode.Windows => "Windows authentication",
        AuthenticationMode.SqlServer => "SQL Server authentication",
        AuthenticationMode.EntraInteractive => "Microsoft Entra ID - interactive",
        AuthenticationMode.EntraIntegrated => "Microsoft Entra ID - integrated",
        _ => "Microsoft Entra ID - default",
    };

    #endregion

    #region Saving

    /// <summary>UTF-8 with a byte-order mark.</summary>
    public static void Save(string path, string report) =>
        File.WriteAllText(path, report, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

    #endregion
}
