/*
 * Builds and wires the whole application at startup. Settings are loaded from the database and
 * used to configure the sound service, game engine, display manager and every view model, which
 * reach each other through callbacks that route user messages to the main view model once it
 * exists. Global exception handlers log failures and keep the UI alive, showing at most one error
 * dialog per ten seconds. After the window is shown, startup offers to restore a pending recovery
 * checkpoint and may schedule a delayed update check. Manual and automatic update checks share one
 * flag, so a second check returns at once while one is running. The exit and installer paths both
 * flush the game and dispose the display and sound services.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using DealOrNoDeal.ViewModels;
using DealOrNoDeal.Views;
using Selvavel.Shared;

namespace DealOrNoDeal;

public partial class App : Application
{
    /// <summary>
    /// Shared with UpdateAvailableWindow, so the dialog uses the same service that performed the
    /// check.
    /// </summary>
    private readonly AppUpdateService _updateService = new();
    /// <summary>
    /// The display manager, sound service and game host view model are kept in fields so that
    /// OnExit and the installer callback can flush and dispose them. They stay null if startup
    /// never reached them.
    /// </summary>
    private DealDisplayManager? _displayManager;
    private DealSoundService? _soundService;
    private GameHostViewModel? _gameHostVm;
    /// <summary>
    /// Set while an update check is running, so a manual request made during an automatic check, or
    /// the reverse, returns immediately.
    /// </summary>
    private bool _isCheckingForUpdates;

    /// <summary>
    /// The handlers are attached here, before OnStartup, so that exceptions thrown while services
    /// and view models are built are also logged.
    /// </summary>
    public App()
    {
        TextBoxSelectionHelper.EnableGlobalSelectAllOnFocus();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        Globals.LogAppStart("DealOrNoDeal");
        Globals.PurgeOldLogs();
    }

    /// <summary>
    /// MinValue guarantees that the first error always shows a message.
    /// </summary>
    private static DateTime _lastErrorDialogUtc = DateTime.MinValue;

    /// <summary>
    /// Every dispatcher exception is logged and marked handled, so the app keeps running. Only one
    /// message is shown per ten seconds. For example, errors at t=0s, 4s and 11s all get logged,
    /// but only the first and third produce a notification or dialog. When the main window's
    /// DataContext is not yet a MainViewModel, as during startup, a MessageBox is used instead.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Globals.LogError("DealOrNoDeal", "DispatcherUnhandledException", e.Exception);
        e.Handled = true;
        var now = DateTime.UtcNow;
        if (now - _lastErrorDialogUtc < TimeSpan.FromSeconds(10)) return;
        _lastErrorDialogUtc = now;
        if (Current?.MainWindow?.DataContext is MainViewModel vm)
            vm.Notify($"Unexpected error (logged): {e.Exception.Message}");
        else
            MessageBox.Show($"An unexpected error occurred:\n{e.Exception.Message}", "Deal or No Deal", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object, so a non-Exception value is not logged.
        if (e.ExceptionObject is Exception ex)
            Globals.LogError("DealOrNoDeal", "AppDomainUnhandledException", ex);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Globals.LogError("DealOrNoDeal", "UnobservedTaskException", e.Exception);
        // Marking the exception observed after logging stops the runtime from escalating the
        // faulted task.
        e.SetObserved();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // A second instance shuts down before base.OnStartup, so it creates no database, services
        // or window.
        if (!SingleInstanceHelper.EnsureSingleInstance("DealOrNoDeal"))
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);

        try
        {
            var db = new DealDatabaseService();
            // The database must be initialized before settings can be loaded from it.
            db.Initialize();
            var settings = db.LoadSettings();

            var sound = new DealSoundService
            {
                IsEnabled = settings.EnableSoundEffects,
                IsBgmEnabled = settings.EnableBackgroundMusic,
                Volume = settings.SoundVolume
            };
            _soundService = sound;

            var engine = new DealGameEngine(sound)
            {
                HostName = settings.HostName,
                VenueName = settings.VenueName,
                BankerPersonality = settings.BankerPersonality,
                DramaticProveoutOffers = settings.DramaticProveoutOffers
            };
            var audienceVm = new AudienceDisplayViewModel();
            var displayManager = new DealDisplayManager(audienceVm);
            _displayManager = displayManager;
            var recovery = new GameRecoveryService();
            var telemetry = new AiTelemetryService();
            telemetry.PurgeExpiredFiles();

            // The view models below need notify and navigation callbacks, but MainViewModel can
            // only be built after all of them. The lambdas therefore capture these variables and
            // use ?., so any message sent before the variable is assigned is dropped.
            MainViewModel? mainVm = null;
            AboutViewModel? aboutVm = null;

            var gameHostVm = new GameHostViewModel(engine, db, sound, audienceVm, settings,
                msg => mainVm?.Notify(msg),
                onHistoryChanged: () => { },
                recovery: recovery,
                aiTelemetry: telemetry);
            _gameHostVm = gameHostVm;

            // When the contestant draw starts a game, the winner's name is set on the host view
            // model before the app navigates to the host screen.
            var drawVm = new ContestantDrawViewModel(db, displayManager, audienceVm, sound, settings,
                topPrize: () => audienceVm.PreGameTopPrizeFormatted,
                onStartGame: winnerName =>
                {
                    gameHostVm.ContestantName = winnerName;
                    mainVm?.NavigateToHost();
                },
                setAudienceScene: scene => gameHostVm.SelectedSceneOverride = scene,
                isGameActive: () => gameHostVm.IsGameActive,
                notify: msg => mainVm?.Notify(msg));

            var editorVm = new PrizeBoardEditorViewModel(db,
                notify: msg => mainVm?.Notify(msg),
                onPresetsChanged: presetId => gameHostVm.ReloadPresets(presetId),
                onLaunchPreset: preset =>
                {
                    gameHostVm.LaunchWithPreset(preset);
                    mainVm?.NavigateToHost();
                });

            var castVm = new DisplayCastViewModel(displayManager, db, settings,
                notify: msg => mainVm?.Notify(msg));

            var historyVm = new HistoryViewModel(db,
                onResumeGame: record =>
                {
                    gameHostVm.LoadSavedGame(record);
                    mainVm?.NavigateToHost();
                },
                notify: msg => mainVm?.Notify(msg));

            // Applied settings are pushed to the game host, the draw and the live sound service,
            // so changes take effect without a restart.
            var settingsVm = new SettingsViewModel(db, settings,
                onSettingsApplied: updated =>
                {
                    gameHostVm.ApplySettings(updated);
                    drawVm.ApplySettings(updated);
                    sound.IsEnabled = updated.EnableSoundEffects;
                    sound.Volume = updated.SoundVolume;
                },
                notify: msg => mainVm?.Notify(msg),
                checkForUpdatesAsync: () => RunUpdateCheckAsync(db, settings, isManual: true, aboutVm, msg => mainVm?.Notify(msg)));

            var helpVm = new HelpViewModel();
            aboutVm = new AboutViewModel(
                checkForUpdatesAsync: () => RunUpdateCheckAsync(db, settings, isManual: true, aboutVm, msg => mainVm?.Notify(msg)));

            mainVm = new MainViewModel(displayManager, settings, gameHostVm, drawVm, editorVm, castVm, historyVm, settingsVm, helpVm, aboutVm);

            // Setting this DataContext is what lets OnDispatcherUnhandledException use in-app
            // notifications instead of message boxes.
            MainWindow window = new() { DataContext = mainVm };
            MainWindow = window;
            window.Show();

            if (settings.AutoOpenAudienceDisplay)
            {
                displayManager.OpenSelectedMonitors(settings.SelectedMonitorDeviceNames);
            }
            // A pending checkpoint can still fail to load. In that case TryLoadCheckpoint returns
            // null and the user is not asked anything.
            if (recovery.HasPendingCheckpoint())
            {
                var cp = recovery.TryLoadCheckpoint();
                if (cp != null)
                {
                    var snap = cp.Snapshot;
                    string contestant = string.IsNullOrWhiteSpace(snap.ContestantName) ? "Unnamed Contestant" : snap.ContestantName;
                    // Counts cases that are still closed. For example, a 26-case board with 10
                    // opened shows "16/26 cases remaining".
                    int openCases = snap.Cases.Count(c => !c.IsOpened);
                    string time = cp.SavedUtc.ToLocalTime().ToString("MMM d, yyyy h:mm:ss tt");
                    // WasCleanExit selects the wording: an ordinary unfinished game versus an
                    // unexpected shutdown.
                    string reason = cp.WasCleanExit
                        ? "An unfinished game from your previous session was found:"
                        : "⚡ Unexpected shutdown / power failure detected! Your live game was safely checkpointed:";
                    var ask = MessageBox.Show(window,
                        $"{reason}\n\n" +
                        $"  • Contestant: {contestant}\n" +
                        $"  • Board: {snap.PresetName}\n" +
                        $"  • Progress: Round {snap.CurrentRound} ({openCases}/{snap.Cases.Count} cases remaining)\n" +
                        $"  • Last Saved: {time}\n\n" +
                        "Restore this game right where you left off?\n(Choosing No saves it to History & Saves instead.)",
                        "Deal or No Deal — Restore Unfinished Game",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (ask == MessageBoxResult.Yes)
                    {
                        gameHostVm.RestoreFromRecoveryCheckpoint(cp);
                    }
                    else
                    {
                        // Declining archives the game to history first and then clears the
                        // checkpoint, so the game is kept without being restored.
                        gameHostVm.ArchiveRecoveryCheckpoint(cp);
                        recovery.ClearCheckpoint();
                        mainVm.Notify("Started fresh (the previous game was saved to History & Saves).");
                    }
                }
            }
            // This check comes after the restore prompt, so a game restored above can prevent the
            // automatic update check.
            if (settings.AutoCheckForUpdates && !gameHostVm.IsGameActive)
            {
                // The 2.5 s delay runs on a thread-pool thread. Dispatcher.InvokeAsync then moves
                // the check back to the UI thread, because it sets view-model text and shows
                // windows.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(2500).ConfigureAwait(false);
                    await Dispatcher.InvokeAsync(() =>
                        RunUpdateCheckAsync(db, settings, isManual: false, aboutVm, msg => mainVm?.Notify(msg)));
                });
            }
        }
        catch (Exception ex)
        {
            // Any failure while building the app is logged and shown, and the app shuts down
            // rather than running half-wired.
            Globals.LogError("DealOrNoDeal", "App.OnStartup", ex);
            MessageBox.Show($"Deal or No Deal failed to start:\n\n{ex.Message}", "Deal or No Deal — Startup Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Returns early on error or when no update is found. Automatic checks stay silent except for
    /// the About status text. Manual checks also notify and show a dialog.
    /// </summary>
    private async Task RunUpdateCheckAsync(IDealDatabaseService db, DealSettings settings, bool isManual, AboutViewModel? aboutVm, Action<string> notify)
    {
        if (_isCheckingForUpdates) return;
        _isCheckingForUpdates = true;

        try
        {
            // A blank setting falls back to a built-in manifest address. A set value is trimmed
            // first.
            string manifestUrl = string.IsNullOrWhiteSpace(settings.UpdateManifestUrl) ? "https://updates.example/downloads/dond-version.json" : settings.UpdateManifestUrl.Trim();
            var result = await _updateService.CheckForUpdateAsync(manifestUrl, Assembly.GetExecutingAssembly());

            if (result.Status == UpdateCheckStatus.Error)
            {
                // Failures are logged at info level, so an offline automatic check does not count
                // as an error.
                Globals.LogInfo("DealOrNoDeal", $"Update check skipped/failed ({manifestUrl}): {result.ErrorMessage}");
                if (isManual)
                {
                    string errMsg = $"Could not check for updates: {result.ErrorMessage}";
                    if (aboutVm != null) aboutVm.UpdateStatusText = errMsg;
                    notify(errMsg);
                    MessageBox.Show(MainWindow, $"Unable to reach the update server:\n\n{result.ErrorMessage}\n\nCheck your internet connection or Update Manifest URL in Settings.", "Deal or No Deal — Update Check", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            if (result.Status == UpdateCheckStatus.NoUpdateAvailable)
            {
                string upToDateMsg = $"You're up to date! (Package Version {result.CurrentVersion})";
                if (aboutVm != null) aboutVm.UpdateStatusText = upToDateMsg;
                if (isManual)
                {
                    notify(upToDateMsg);
                    MessageBox.Show(MainWindow,
                        $"Deal or No Deal is up to date!\n\nInstalled Package Version: {result.CurrentVersion}\nBuild: {result.CurrentBuildVersion}",
                        "Deal or No Deal — Up to Date", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            // Any status other than Error or NoUpdateAvailable is treated here as having a
            // manifest.
            var manifest = result.Manifest!;
            if (aboutVm != null) aboutVm.UpdateStatusText = $"Update available: Package Version {manifest.Version}";

            // Auto-check fallbacks: respect skip preference and don't interrupt live game broadcasts
            if (!isManual)
            {
                // The comparison is trimmed and case-insensitive, so a stored "1.2.0 " matches a
                // manifest "1.2.0". Manual checks skip this test, so a skipped version can still
                // be installed.
                if (string.Equals(settings.SkippedUpdateVersion?.Trim(), manifest.Version.Trim(), StringComparison.OrdinalIgnoreCase))
                    return;
                // Game activity is checked again because a game may have started during the
                // startup delay or the network request.
                if (_gameHostVm != null && _gameHostVm.IsGameActive)
                    return;
            }

            notify($"Update available: v{manifest.Version}!");

            var dlg = new UpdateAvailableWindow(_updateService, result.CurrentVersion, manifest, installerPath =>
            {
                // Performs the same cleanup as OnExit before the installer launches. Each step is
                // wrapped separately so that one failure does not block the others. Shutdown then
                // leads to OnExit, which repeats these three calls.
                try { _gameHostVm?.FlushOnCleanExit(); } catch { }
                try { _displayManager?.Dispose(); } catch { }
                try { _soundService?.Dispose(); } catch { }
                AppUpdateService.LaunchInnoInstaller(installerPath);
                Shutdown();
            });

            // The owner is set only on a loaded main window. Otherwise the dialog opens unowned.
            if (MainWindow != null && MainWindow.IsLoaded)
                dlg.Owner = MainWindow;

            dlg.ShowDialog();

            if (dlg.SkipVersionRequested)
            {
                // The version is stored trimmed, to match the trimmed comparison made by later
                // automatic checks.
                settings.SkippedUpdateVersion = manifest.Version.Trim();
                db.SaveSettings(settings);
                if (aboutVm != null) aboutVm.UpdateStatusText = $"Skipped update v{manifest.Version}.";
                notify($"Skipped update v{manifest.Version}. You can still install it anytime via Check for Updates.");
            }
        }
        catch (Exception ex)
        {
            Globals.LogError("DealOrNoDeal", "App.RunUpdateCheckAsync", ex);
        }
        finally
        {
            // Always reset, even after an exception, so later checks are not blocked for good.
            _isCheckingForUpdates = false;
        }
    }

    /// <summary>
    /// Each cleanup call is isolated so that one failure still lets the others and base.OnExit run.
    /// The fields can be null for a second instance or a failed startup.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try { _gameHostVm?.FlushOnCleanExit(); } catch { }
        try { _displayManager?.Dispose(); } catch { }
        try { _soundService?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
