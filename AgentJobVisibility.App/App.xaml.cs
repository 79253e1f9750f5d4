/*
 * Starts the desktop app. It loads settings, applies a theme, builds the update service and
 * license manager, creates the main view model and window, and then takes one of two paths. Normal
 * runs start the scheduler, the license check, an hourly license timer and the workspace restore.
 * When AJV_SNAPSHOT names an output path, an environment-driven capture renders the window to a
 * PNG and shuts the app down. Settings and Main are static so the capture and bulk-test helpers
 * reach the same view model the window is bound to. Capture problems are collected and written
 * beside the image as .error.txt, and the bulk tests write .import.txt and .scale.txt reports.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AgentJobVisibility.App.Controls;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.App.ViewModels;
using AgentJobVisibility.App.Views;
using AgentJobVisibility.Core.Import;
using AgentJobVisibility.Core.Licensing;

namespace AgentJobVisibility.App;

public partial class App : Application
{
    /// <summary>
    /// Replaced by the loaded copy in OnStartup and written back in OnExit; the initial new() only
    /// covers the time before startup.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// Assigned once in OnStartup before the window is shown; until then it is null despite the
    /// null! initialiser, which is why OnExit reads it with ?.
    /// </summary>
    public static MainViewModel Main { get; private set; } = null!;

    /// <summary>
    /// True for a run that renders the window to an image; such a run keeps the window
    /// off screen unless asked otherwise.
    /// </summary>
    public static bool IsHeadless { get; } = Environment.GetCommandLineArgs()
        .Any(a => a.StartsWith("-snapshot", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A non-empty AJV_SNAPSHOT_THEME wins, otherwise "Light", so a capture never depends on the
    /// theme the user saved.
    /// </summary>
    private static string SnapshotTheme =>
        Environment.GetEnvironmentVariable("AJV_SNAPSHOT_THEME") is { Length: > 0 } theme ? theme : "Light";

    protected override void OnStartup(StartupEventArgs e)
    {
        // The base startup runs first, and only then are handlers attached and services built.
        base.OnStartup(e);
        // Without this handler any exception thrown anywhere (XAML binding/animation,
        // template application, async void) brings the tool down. Catch it and show
        // a dialog instead.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // The tasks started below with _ = are never awaited; marking their faults observed here
        // keeps those exceptions from being raised again through this event.
        TaskScheduler.UnobservedTaskException += (_, args) => args.SetObserved();

        // Logged before anything else is loaded, so every run's log begins with the version.
        DebugLog.Write("startup, version " + AppVersion.Current);
        // Loaded before the theme, update service and license manager, all of which read from it;
        // any load problem is shown only at the end of startup via LoadWarning.
        Settings = SettingsStore.Load();
        // Headless runs use the snapshot theme instead of the saved one, so captures look the same
        // on any machine.
        ThemeService.Apply(IsHeadless ? SnapshotTheme : Settings.Theme);

        // Only the exact value "1" selects the fake service; any other value, such as "true", uses
        // the real feed URL and beta flag from settings.
        IUpdateService updates = Environment.GetEnvironmentVariable("AJV_FAKE_UPDATE") == "1"
            ? new FakeUpdateService()
            : new VelopackUpdateService(Settings.UpdateFeedUrl, Settings.UseBetaChannel);

        // Preview only (AJV_LICENSE_PREVIEW=expired): a separate store in temp, with the
        // trial already a day past, so the expired state can be seen and screenshotted
        // without waiting for the trial to run out or disturbing a real license file.
        var licensePreview = ExpiredTrialStoreForPreview();

        // The preview store, when present, replaces license.json in the settings folder. The
        // registry trial marker is passed only when there is no preview and the settings folder is
        // not overridden, so preview and overridden-folder runs get no marker at all.
        var license = new LicenseManager(
            licensePreview ?? new LicenseStore(Path.Combine(SettingsStore.Folder, "license.json")),
            new LicenseClient(Settings.LicenseServiceUrl),
            AppVersion.Current,
            marker: licensePreview == null && !SettingsStore.IsOverridden ? new RegistryTrialMarker() : null);
        // The result says whether this start created the trial; StartLicenseAsync uses it to
        // choose between the welcome dialog and a plain refresh.
        bool firstRun = license.EnsureTrial();
        license.RegisterStart();

        // Built after the license manager because the view model takes it, and before the window
        // so the window can bind to it.
        Main = new MainViewModel(Settings, updates, license);

        var window = new MainWindow { DataContext = Main };
        // The view model gets its owner window before anything is shown, so dialogs it opens
        // during startup have a parent.
        Main.Owner = window;
        // Making it the application's main window ties the app's lifetime to this window.
        MainWindow = window;

        // Headless runs still create a real window so the actual bindings can be
        // exercised, but they must not be visible.
        if (IsHeadless && Environment.GetEnvironmentVariable("AJV_SNAPSHOT_VISIBLE") != "1")
        {
            // Left and Top are honoured only with a Manual startup location. At -32,000 on both
            // axes the window lies outside any monitor area, yet it is still shown and laid out.
            // ShowActivated false keeps it from taking focus.
            window.ShowInTaskbar = false;
            window.ShowActivated = false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -32_000;
            window.Top = -32_000;
        }
        window.Show();

        // A capture run returns after starting the snapshot, so the scheduler, license check,
        // license timer and workspace restore below never start; SnapshotWorkAsync restores the
        // workspace itself when no bulk test asks for its own.
        if (Environment.GetEnvironmentVariable("AJV_SNAPSHOT") is { Length: > 0 })
        {
            // The capture is not awaited: OnStartup has to return so the dispatcher can keep
            // running layout and rendering while the capture waits.
            _ = SnapshotAsync(window, Environment.GetEnvironmentVariable("AJV_SNAPSHOT")!);
            return;
        }

        // Started only on normal runs and stopped again in OnExit.
        Main.Scheduler.Start();
        _ = StartLicenseAsync(firstRun);

        // An hourly tick on the UI thread lets the license manager re-check while the app stays
        // open; the first tick comes an hour after start.
        _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _licenseTimer.Tick += (_, _) => Main.License.TickAsync();
        _licenseTimer.Start();
        // Not awaited, so the window appears at once and servers fill in as they come back.
        _ = Main.RestoreWorkspaceAsync();

        // Shown last, after the window exists, so the error dialog has something to sit over.
        if (SettingsStore.LoadWarning is { } warning)
        {
            _ = DialogService.ShowErrorAsync("Settings", warning);
        }
    }

    private static System.Windows.Threading.DispatcherTimer? _licenseTimer;

    /// <summary>
    /// Preview only, via AJV_LICENSE_PREVIEW=expired: a store in temp holding a trial that is
    /// already spent, so the expired state can be reached without waiting and
    /// without touching a real license file.
    /// </summary>
    private static LicenseStore? ExpiredTrialStoreForPreview()
    {
        // Compared case-insensitively; an unset variable or any other value returns null, and the
        // normal license store is used.
        if (!string.Equals(Environment.GetEnvironmentVariable("AJV_LICENSE_PREVIEW"), "expired",
            StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The process ID in the name gives parallel preview runs separate files, for example
        // ajv-preview-license-4312.json for process 4312.
        var store = new LicenseStore(Path.Combine(Path.GetTempPath(),
            $"ajv-preview-license-{Environment.ProcessId}.json"));
        // One day before now, so the trial reads as already expired from the first check.
        var expired = DateTime.UtcNow.AddDays(-1);
        var state = new LicenseState
        {
            TrialKey = Guid.NewGuid().ToString(),
            TrialExpiresUtc = expired,
            MachineName = Environment.MachineName,
        };
        // Sealed with a valid checksum; only the date is old.
        state.TrialChecksum = LicenseManager.ComputeTrialChecksum(state.TrialKey, state.MachineName, expired);
        // Written to disk before LicenseManager is built, so the manager reads this state as it
        // would read an existing license file.
        store.Save(state);
        return store;
    }

    /// <summary>
    /// On the first run it greets the user; on any later run it waits and then refreshes the
    /// license.
    /// </summary>
    private static async Task StartLicenseAsync(bool firstRun)
    {
        if (firstRun)
        {
            // The short wait lets the main window appear before the welcome dialog opens over it.
            await System.Threading.Tasks.Task.Delay(800);
            var message = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Welcome to RalteVia Job Timeline",
                Content = new System.Windows.Controls.TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460,
                    Text = "A 30-day trial has started on this computer with every feature " +
                        "and any number of servers.\n\n" +
                        "After the trial the tool stays free for up to 3 servers. " +
                        "More servers then need a license key.\n\n" +
                        "If you already have a license key, enter it under Settings → License. You can buy a key " +
                        "online at any time.",
                },
                PrimaryButtonText = "Enter license key",
                CloseButtonText = "Start the trial",
            };
            // Only the primary button ("Enter license key") opens settings; the close button or
            // dismissing the dialog just continues. The return skips the refresh on the run that
            // created the trial.
            if (await message.ShowDialogAsync() == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                Main.OpenSettingsCommand.Execute(null);
            }
            return;
        }

        // A longer pause than the welcome path, so startup work finishes before the license
        // refresh runs.
        await System.Threading.Tasks.Task.Delay(1500);
        await Main.License.RefreshAsync();
    }

    private static async Task SnapshotAsync(Window window, string path)
    {
        // Seconds come from AJV_SNAPSHOT_TIMEOUT when it parses to a positive integer; "45" gives
        // 45 s, while "0", "-3" or "abc" give the 300 s default.
        var timeout = TimeSpan.FromSeconds(
            int.TryParse(Environment.GetEnvironmentVariable("AJV_SNAPSHOT_TIMEOUT"), out var t) && t > 0 ? t : 300);

        var work = SnapshotWorkAsync(window, path);
        // WhenAny does not cancel the work. If the delay finishes first, only a timeout note is
        // written, and the capture may still be running when shutdown begins.
        if (await System.Threading.Tasks.Task.WhenAny(work, System.Threading.Tasks.Task.Delay(timeout)) != work)
        {
            // A failure to write the note is swallowed so that Shutdown below is still reached.
            try { File.WriteAllText(path + ".error.txt", $"snapshot timed out after {timeout}"); } catch { }
        }
        // Reached both after a timeout and after the capture completes, so every capture run ends
        // the process.
        Current.Shutdown();
    }

    private static async Task SnapshotWorkAsync(Window window, string path)
    {
        // Data arrives on a background thread per server, and a server that has not
        // answered yet is simply not drawn, so give it a moment first.
        await System.Threading.Tasks.Task.Delay(1200);
        // Non-fatal failures gather here and end up in the .error.txt file next to the image.
        var problems = new List<string>();
        try
        {
            ThemeService.Apply(SnapshotTheme);
            // A maximised window ignores Width and Height, so the state is reset to Normal before
            // sizing.
            window.WindowState = System.Windows.WindowState.Normal;
            window.Width = 1540;
            window.Height = 940;
            // Accepts "1280x800" or "1280X800"; the size is used only when both parts parse and
            // exceed 400 by 300.
            var size = (Environment.GetEnvironmentVariable("AJV_SNAPSHOT_WINDOW") ?? "").Split('x', 'X');
            if (size.Length == 2
                && int.TryParse(size[0], out var windowWidth) && int.TryParse(size[1], out var windowHeight)
                && windowWidth > 400 && windowHeight > 300)
            {
                window.Width = windowWidth;
                window.Height = windowHeight;
            }
            else
            {
                windowWidth = windowHeight = 0;
            }

            // Gives the resized window time to lay out before servers are added.
            await System.Threading.Tasks.Task.Delay(400);

            // Demo / doc capture only, ignored otherwise. AJV_CONNECT names servers for
            // the workspace so a screenshot shows several of this computer's own databases
            // and agents rather than the same handful repeated.
            if (Environment.GetEnvironmentVariable("AJV_CONNECT") is { Length: > 0 } connect)
            {
                // Entries are split on semicolons, trimmed, and empty ones dropped, so "A; B;"
                // yields A and B. A saved connection with the same name (case-insensitive)
                // supplies its stored settings; otherwise only the server name is set.
                foreach (var server in connect.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var saved = Settings.SavedConnections.FirstOrDefault(c =>
                        string.Equals(c.Server, server, StringComparison.OrdinalIgnoreCase));
                    var result = await Main.Workspace.AddAsync(saved?.ToInfo() ?? new() { Server = server });
                    // A null result or one without data is recorded. The reason is the error text,
                    // else "password needed", else "already in the workspace", which is also what
                    // a null result reports.
                    if (result is not { HasData: true })
                    {
                        var why = result?.Error ?? (result?.NeedsPassword == true ? "password needed" : "already in the workspace");
                        problems.Add($"{server}: {why}");
                        DebugLog.Write($"snapshot: could not add {server}: {why}", server);
                    }
                }
            }
            else if (Environment.GetEnvironmentVariable("AJV_SCALE_TEST") is null
                && Environment.GetEnvironmentVariable("AJV_IMPORT") is null
                && Environment.GetEnvironmentVariable("AJV_AG_TEST") is null)
            {
                // As at the real launch, so a screenshot shows the workspace that was actually
                // saved rather than an empty one.
                await Main.RestoreWorkspaceAsync();
            }
            // Runs after the connections or the restore, and returns at once when no bulk test
            // variable is set.
            await BulkTestsAsync(path, problems);
            if (Environment.GetEnvironmentVariable("AJV_SNAPSHOT_SEARCH") is { Length: > 0 } search)
            {
                Main.Search = search;
            }
            if (Environment.GetEnvironmentVariable("AJV_FAKE_UPDATE") == "1")
            {
                await Main.Update.CheckAsync(false);
            }
            if (Environment.GetEnvironmentVariable("AJV_SNAPSHOT_KIND") is { Length: > 0 } kind)
            {
                // Kinds are matched by name, ignoring case; a name that matches nothing leaves the
                // current kind.
                Main.Kind = MainViewModel.Kinds.FirstOrDefault(k =>
                    k.Kind?.ToString().Equals(kind, StringComparison.OrdinalIgnoreCase) == true) ?? Main.Kind;
            }
            // Unknown or empty names show Jobs. "import" and "marks" also land on Jobs here and
            // are drawn separately further down.
            Main.ActiveView = (Environment.GetEnvironmentVariable("AJV_SNAPSHOT_PAGE") ?? "").ToLowerInvariant() switch
            {
                "servers" => WorkspaceView.Servers,
                "settings" => WorkspaceView.Settings,
                "replicas" => WorkspaceView.Replicas,
                "rhythm" => WorkspaceView.Rhythm,
                "running" => WorkspaceView.Running,
                "long" => WorkspaceView.LongRunning,
                "problems" => WorkspaceView.Problems,
                "history" => WorkspaceView.History,
                _ => WorkspaceView.Jobs,
            };

            // Gives the chosen view time to load and draw its data before any switches or
            // captures.
            await System.Threading.Tasks.Task.Delay(3000);

            // A diagnostics failure is recorded as a problem and does not stop the capture.
            if (Environment.GetEnvironmentVariable("AJV_DIAGNOSTICS") is { Length: > 0 } diagnosticsPath)
            {
                try
                {
                    var report = await DiagnosticsService.BuildAsync(Main,
                        Environment.GetEnvironmentVariable("AJV_DIAGNOSTICS_ANONYMISE") == "1");
                    DiagnosticsService.Save(diagnosticsPath, report);
                }
                catch (Exception ex) { problems.Add("diagnostics: " + ex); }
            }

            // After the wait rather than before, so the switches apply to the card that is
            // actually drawn.
            if (Main.ActiveView == WorkspaceView.Rhythm)
            {
                // The rhythm switches run in two passes, this one before any expand and the later
                // one after it, so each switch lands on the card layout it needs.
                await Main.Rhythm.ApplySnapshotSwitchesAsync(afterExpand: false);
            }

            // AJV_SNAPSHOT_SELECT picks a row on the replicas page by its position.
            if (int.TryParse(Environment.GetEnvironmentVariable("AJV_SNAPSHOT_SELECT"), out var selected)
                && Main.ActiveView == WorkspaceView.Replicas)
            {
                // The number is a zero-based row index; "2" picks the third row, and an index past
                // the end gives null, which leaves nothing selected.
                Main.Replicas.SelectedRow = Main.Replicas.Rows.ElementAtOrDefault(selected);
                await System.Threading.Tasks.Task.Delay(500);
            }

            if (Environment.GetEnvironmentVariable("AJV_SNAPSHOT_EXPAND") == "1"
                && Main.ActiveView == WorkspaceView.Rhythm)
            {
                Main.Rhythm.ExpandAllCommand.Execute(null);
                await System.Threading.Tasks.Task.Delay(1500);
            }

            if (Main.ActiveView == WorkspaceView.History)
            {
                await Main.History.ApplySnapshotSwitchesAsync();
            }
            // Keys are pressed for every view except Rhythm.
            if (Main.ActiveView != WorkspaceView.Rhythm
                && Environment.GetEnvironmentVariable("AJV_SNAPSHOT_KEYS") is { Length: > 0 } keys)
            {
                BeadChart.PressForSnapshot(window.Content as FrameworkElement, keys);
                await System.Threading.Tasks.Task.Delay(600);
            }
            if (Main.ActiveView == WorkspaceView.Rhythm)
            {
                await Main.Rhythm.ApplySnapshotSwitchesAsync(afterExpand: true);
            }

            // Before the hover capture, deliberately: a hover tooltip represents a pointer that
            // is pointing at that one place, so scrolling the window afterwards would move the
            // tooltip away from its own cell and out of the frame.
            if (Environment.GetEnvironmentVariable("AJV_SNAPSHOT_SCROLL") is { Length: > 0 } y
                && double.TryParse(y, out var scrollTo))
            {
                // Takes the first visible scroll viewer that can move vertically, in the
                // outer-to-inner order FindScrollViewers yields. With none, the offset is ignored.
                // The offset parses with the current culture's number format.
                var viewer = FindScrollViewers(window.Content as DependencyObject)
                    .FirstOrDefault(v => v.IsVisible && v.ScrollableHeight > 0);
                if (viewer != null)
                {
                    viewer.ScrollToVerticalOffset(scrollTo);
                    viewer.UpdateLayout();
                    await System.Threading.Tasks.Task.Delay(600);
                }
            }

            // Defaults to the main window's content; the import and marks pages swap in their own
            // root below.
            var root = (FrameworkElement)window.Content;
            // The bitmap size follows the valid AJV_SNAPSHOT_WINDOW size, or else 1540 by 940.
            int width = windowWidth > 0 ? windowWidth : 1540, height = windowHeight > 0 ? windowHeight : 940;
            var page = (Environment.GetEnvironmentVariable("AJV_SNAPSHOT_PAGE") ?? "").ToLowerInvariant();
            // The import dialog is shown as its own window, so the window snapshot
            // would miss it entirely; draw it into the same bitmap instead.
            if (page == "import")
            {
                // The dialog is filled from the AJV_IMPORT_PREVIEW file, or gets empty text when
                // the variable is unset.
                var dialog = Views.ImportDialog.CreateForSnapshot(Main,
                    Environment.GetEnvironmentVariable("AJV_IMPORT_PREVIEW") is { Length: > 0 } p
                        ? File.ReadAllText(p) : "");
                dialog.Show();
                await System.Threading.Tasks.Task.Delay(1200);
                root = (FrameworkElement)dialog.Content;
                width = 1000; height = 560;
            }
            if (page == "marks")
            {
                // The mark sheet gets its own window so it can be laid out and shown on its own
                // before being drawn into the bitmap.
                var sheet = new Window { Content = new Controls.BeadMarkSheet(), Width = 1180, Height = 800,
                    ShowInTaskbar = false, ShowActivated = false };
                sheet.Show();
                await System.Threading.Tasks.Task.Delay(600);
                root = (FrameworkElement)sheet.Content;
                width = 1180; height = 800;
            }
            // Independent of the window size so a capture can be sliced into tiles
            // without knock-on effects on layout.
            if (int.TryParse(Environment.GetEnvironmentVariable("AJV_SNAPSHOT_WIDTH"), out var estate) && estate > 400)
            {
                width = estate;
            }
            if (int.TryParse(Environment.GetEnvironmentVariable("AJV_SNAPSHOT_HEIGHT"), out var estateHeight) && estateHeight > 300)
            {
                height = estateHeight;
            }
            // Measuring and arranging root at exactly the bitmap size makes it fill the bitmap's
            // pixels; UpdateLayout flushes that layout before rendering.
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();
            await System.Threading.Tasks.Task.Delay(400);

            // Only after the layout is settled, so the tooltip is placed and drawn
            // over an already-correct bitmap rather than being repositioned into it.
            FrameworkElement? tip = null;
            // A hover tooltip is drawn only on the History view and only when AJV_SNAPSHOT_HOVER
            // is set; the kind is trimmed and lower-cased before lookup.
            if (Main.ActiveView == WorkspaceView.History
                && Environment.GetEnvironmentVariable("AJV_SNAPSHOT_HOVER") is { Length: > 0 } hoverKind)
            {
                // Asked for by name rather than by coordinate.
                tip = BeadChart.HoverForSnapshot(root,
                    Main.History.SnapshotTarget(hoverKind.Trim().ToLowerInvariant()));
                root.UpdateLayout();
                await System.Threading.Tasks.Task.Delay(300);
            }

            // At 96 DPI one device-independent unit is one pixel, so width and height are the
            // PNG's pixel size.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            // A new RenderTargetBitmap is transparent. A theme-coloured rectangle is painted
            // first, RGB 32,32,32 for dark and 243,243,243 for light, so uncovered areas are
            // opaque.
            var backdrop = new DrawingVisual();
            using (var dc = backdrop.RenderOpen())
            {
                var sheet = ThemeService.IsDark
                    ? new SolidColorBrush(Color.FromRgb(32, 32, 32))
                    : new SolidColorBrush(Color.FromRgb(243, 243, 243));
                dc.DrawRectangle(sheet, null, new Rect(0, 0, width, height));
            }
            // Render order is backdrop, then content, then tooltip; each later render paints over
            // the earlier ones.
            rtb.Render(backdrop);
            rtb.Render(root);
            if (tip != null)
            {
                rtb.Render(tip);
            }

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using (var fs = File.Create(path))
            {
                encoder.Save(fs);
            }
            // The image is still saved when there were problems; the error file is written beside
            // it only if the list is non-empty.
            if (problems.Count > 0)
            {
                File.WriteAllText(path + ".error.txt", string.Join(Environment.NewLine, problems));
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the capture. The file then holds the problems gathered so far
            // plus the exception, and the PNG may not exist.
            File.WriteAllText(path + ".error.txt", string.Join(Environment.NewLine, problems.Append(ex.ToString())));
        }
    }

    /// <summary>
    /// Head-less diagnostics driven by the environment, never set in normal runs.
    /// AJV_AG_TEST=N adds the first N of ReplicaTestEstate.Connections through
    /// the same add-path a person uses. AJV_IMPORT=file imports a host list, adds
    /// every suggested server, and logs what was added and why anything was not. AJV_SCALE_TEST=N adds N synthetic
    /// servers, settles, then times every view, several periods and full refreshes.
    /// </summary>
    private static async Task BulkTestsAsync(string path, List<string> problems)
    {
        if (int.TryParse(Environment.GetEnvironmentVariable("AJV_AG_TEST"), out var agCount) && agCount > 0)
        {
            // Each connection is added with no group; keepUnreachable true adds servers even when
            // they cannot be reached.
            var results = await Main.Workspace.AddManyAsync(
                ReplicaTestEstate.Connections(agCount).Select(c => (c, (string?)null)).ToList(),
                keepUnreachable: true);
            // Only Failed outcomes become problems; added-with-warnings outcomes do not.
            problems.AddRange(results.Results
                .Where(r => r.Outcome == BulkAddOutcome.Failed)
                .Select(r => $"{r.Server}: {r.Detail}"));
            await System.Threading.Tasks.Task.Delay(1500);
        }

        if (Environment.GetEnvironmentVariable("AJV_IMPORT") is { Length: > 0 } importPath)
        {
            var parsed = ServerListParser.Parse(File.ReadAllText(importPath), "List");
            // Only suggested servers are added. A saved connection of the same name
            // (case-insensitive) is reused; otherwise a bare entry with a 5-second connect timeout
            // is built. The parsed group goes with each one.
            var items = parsed.Servers.Where(s => s.Suggested)
                .Select(s => (Settings.SavedConnections.FirstOrDefault(c =>
                        string.Equals(c.Server, s.Server, StringComparison.OrdinalIgnoreCase))?.ToInfo()
                    ?? new ConnectionInfo { Server = s.Server, ConnectTimeout = 5 }, (string?)s.Group)).ToList();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Unreachable servers are kept unless AJV_IMPORT_KEEP is exactly "0".
            var run = await Main.Workspace.AddManyAsync(items,
                keepUnreachable: Environment.GetEnvironmentVariable("AJV_IMPORT_KEEP") != "0");
            var results = run.Results;
            var file = new List<string>
            {
                $"{results.Count} server(s) in {clock.Elapsed.TotalSeconds:0.0} s; skipped lines: {parsed.Skipped.Count}; " +
                    $"listed but not ticked, so not added: {parsed.Servers.Count(s => !s.Suggested)}; stopped: {run.StoppedBecause ?? "no"}",
            };
            // One line per result: the outcome left-aligned in 18 characters, then the workspace
            // flag, server and detail.
            file.AddRange(results.Select(r => $"{r.Outcome,-18} in workspace: {(r.IsInWorkspace ? "yes" : "no "),-3} {r.Server}  {r.Detail}"));
            File.WriteAllLines(path + ".import.txt", file);
        }

        if (int.TryParse(Environment.GetEnvironmentVariable("AJV_SCALE_TEST"), out var count) && count > 0)
        {
            // Groups cycle by i % 5, so server 5 goes to "Production / Europe" and server 4 gets
            // the empty name.
            string[] groups = ["Production / Europe", "Production / US", "Acceptance", "Test", ""];
            // A multi-database estate is tested in the same way: these are user
            // databases on the one SQL Server.
            string[] databases = (Environment.GetEnvironmentVariable("AJV_SCALE_DATABASES") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Every fifth server is named DEV and the rest PRD, zero-padded to at least three
            // digits: i=5 gives SQLDEV005, i=7 SQLPRD007, i=1000 SQLPRD1000. All of them point at
            // the same LocalDB instance.
            var items = Enumerable.Range(1, count).Select(i => (new ConnectionInfo
            {
                Server = $"SQL{(i % 5 == 0 ? "DEV" : "PRD")}{i:000}",
                DataSourceForTests = @"(localdb)\MSSQLLocalDB",
                // One physical host holding several msdb copies: the run data is per
                // database, so each simulated server adopts one.
                MsdbOverrideForTests = databases.Length > 0 ? databases[i % databases.Length] : null,
            }, (string?)groups[i % groups.Length])).ToList();
            var process = System.Diagnostics.Process.GetCurrentProcess();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var results = (await Main.Workspace.AddManyAsync(items, keepUnreachable: true)).Results;
            // Captured before the 2.5 s settle, so the reported add time excludes it.
            var added = clock.Elapsed;
            await System.Threading.Tasks.Task.Delay(2500);

            // Both Added and AddedWithWarnings count as added.
            var lines = new List<string> { $"servers asked {count}; added {results.Count(r => r.Outcome is BulkAddOutcome.Added or BulkAddOutcome.AddedWithWarnings)}; failed {results.Count(r => r.Outcome == BulkAddOutcome.Failed)}" };
            lines.Add($"bulk add took {added.TotalSeconds:0.0} s");
            lines.Add($"jobs {Main.Workspace.Current.Jobs.Count}; runs {Main.Workspace.Servers.Sum(s => s.Runs.Count)}; step rows {Main.Workspace.Servers.Sum(s => s.Runs.Sum(r => r.Steps.Count))}; scopes {Main.Workspace.Current.ScopeReader.Count}");
            lines.Add($"after the add, with the {Main.ActiveView} view: {Mem()}");
            // Every view is timed, not just Problems.
            foreach (var view in new[] { WorkspaceView.Servers, WorkspaceView.Jobs, WorkspaceView.Running, WorkspaceView.LongRunning, WorkspaceView.Problems, WorkspaceView.History, WorkspaceView.Rhythm })
            {
                clock.Restart();
                Main.ActiveView = view;
                // Yielding at ApplicationIdle resumes only after the dispatcher has worked through
                // higher-priority layout and render, so the elapsed time approximates the view's
                // first appearance.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                var shown = clock.ElapsedMilliseconds;
                lines.Add($"view {view,-12} first shown in {shown} ms; then {Mem()}" +
                    (view == WorkspaceView.Rhythm ? "; " + await WaitForRhythmAsync() : ""));
            }

            Main.ActiveView = WorkspaceView.Problems;
            clock.Restart();
            // Changing the period triggers the recompute that the following yield waits out.
            Main.Problems.Period = ProblemPeriod.Last30Days;
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            lines.Add($"Problems, last 30 days: {clock.ElapsedMilliseconds} ms ({Main.Problems.Rows.Count} rows)");

            Main.ActiveView = WorkspaceView.LongRunning;
            clock.Restart();
            Main.LongRunning.Period = LongRunPeriod.Quarter;
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            lines.Add($"Long-running, last 90 days: {clock.ElapsedMilliseconds} ms ({Main.LongRunning.LongRuns.Count} long runs)");

            Main.ActiveView = WorkspaceView.History;
            clock.Restart();
            Main.History.Range = HistoryRange.D7;
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            lines.Add($"History, last 7 days: {clock.ElapsedMilliseconds} ms ({Main.History.Summary}); then {Mem()}");
            Main.History.Range = HistoryRange.H24;
            // Let the 24 h compute above settle before switching to the next view.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Main.ActiveView = WorkspaceView.Rhythm;
            // Windows[0] is treated as the last 24 hours, as the report line says; Windows[1] is
            // then loaded and awaited without being reported.
            Main.Rhythm.Window = RhythmViewModel.Windows[0];
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            lines.Add($"Rhythm, last 24 h: {await WaitForRhythmAsync()}; then {Mem()}");
            Main.Rhythm.Window = RhythmViewModel.Windows[1];
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            await WaitForRhythmAsync();

            // Rhythm appears twice, so a full refresh is timed twice with it open.
            foreach (var view in new[] { WorkspaceView.Jobs, WorkspaceView.History, WorkspaceView.LongRunning,
                                         WorkspaceView.Rhythm, WorkspaceView.Rhythm })
            {
                Main.ActiveView = view;
                clock.Restart();
                // Only the refresh itself is timed; the 2.5 s pause and the rhythm wait come after
                // the elapsed time is taken.
                await Main.Workspace.RefreshAllAsync();
                var took = clock.Elapsed;
                await System.Threading.Tasks.Task.Delay(2500);
                if (view == WorkspaceView.Rhythm)
                {
                    await WaitForRhythmAsync();
                }
                lines.Add($"full refresh of all with {view,-11} open took {took.TotalSeconds:0.0} s; runs " +
                    $"{Main.Workspace.Servers.Sum(s => s.Runs.Count)} (archive only " +
                    $"{Main.Workspace.Servers.Sum(s => s.Data.ArchivedOnlyRuns)}); {Mem()}");
            }

            // Refresh updates the Process object, which otherwise keeps the working set and thread
            // count read when it was first fetched.
            process.Refresh();
            // GetTotalMemory(true) forces a full collection first, so the figure is live managed
            // memory; 1,048,576 bytes make one MB.
            lines.Add($"managed memory {GC.GetTotalMemory(true) / 1_048_576.0:0} MB; working set " +
                $"{process.WorkingSet64 / 1_048_576.0:0} MB; threads {process.Threads.Count}");

            lines.Add("events:");
            // Only the last 40 log events are kept in the report.
            lines.AddRange(DebugLog.Recent().TakeLast(40));
            File.WriteAllLines(path + ".scale.txt", lines);
        }
    }

    /// <summary>
    /// Forces a full collection on each call, so it is only called after a timing has already been
    /// taken.
    /// </summary>
    internal static string Mem() => $"{GC.GetTotalMemory(true) / 1_048_576.0:0} MB managed";

    /// <summary>
    /// Bounded wait for the rhythm analysis to finish, so a view is not timed by how
    /// far the UI thread has caught up.
    /// </summary>
    internal static async Task<string> WaitForRhythmAsync()
    {
        // Polls every 100 ms and gives up after 3 minutes. The returned text says whether the
        // analysis finished, with either the empty-view text or the summary.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (Main.Rhythm.IsBusy && clock.Elapsed < TimeSpan.FromMinutes(3))
        {
            await System.Threading.Tasks.Task.Delay(100);
        }
        return Main.Rhythm.IsBusy ? "analysis still running after 3 min"
            : $"analysis ready after {clock.ElapsedMilliseconds} ms" +
              (Main.Rhythm.IsEmptyView ? $" (\"{Main.Rhythm.EmptyText}\")" : $" ({Main.Rhythm.Summary})");
    }

    /// <summary>
    /// Walks the visual tree depth-first, yielding a node before its descendants, so outer scroll
    /// viewers come before nested ones. Nested viewers are yielded too, and a null node yields
    /// nothing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Windows.Controls.ScrollViewer> FindScrollViewers(DependencyObject? node)
    {
        if (node is null)
        {
            yield break;
        }
        if (node is System.Windows.Controls.ScrollViewer viewer)
        {
            yield return viewer;
        }
        var children = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < children; i++)
        {
            foreach (var found in FindScrollViewers(VisualTreeHelper.GetChild(node, i)))
            {
                yield return found;
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Main may still be null if startup failed before it was assigned. Settings are saved on
        // every exit, including capture runs that end through Shutdown.
        Main?.Scheduler.Stop();
        SettingsStore.Save(Settings);
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app running; the user sees only the exception's
        // message, not its stack.
        e.Handled = true;
        _ = DialogService.ShowErrorAsync("Unexpected error", e.Exception.Message);
    }
}
