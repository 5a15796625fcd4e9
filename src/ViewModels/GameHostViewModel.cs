/*
 * Host-side view model for a briefcase game: it turns host button presses into calls on the game
 * engine, then mirrors the engine's state into host-panel properties and the audience display view
 * model. Control runs one way: a command calls the engine, the engine raises StateChanged, and
 * RefreshFromEngine re-syncs the audience view, audio, telemetry and the recovery checkpoint
 * before recomputing the host flags and the offer preview. Settings live in one shared
 * DealSettings object, which property-change hooks write back through the database service. Saves
 * go either through SaveGameNow, which reports to the host and lets errors surface, or through the
 * auto-save path, which stays silent on failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using Selvavel.Shared;

namespace DealOrNoDeal.ViewModels;

public partial class GameHostViewModel : ObservableObject
{
    /// <summary>
    /// Game state source; its StateChanged event drives RefreshFromEngine and its CaseOpened event
    /// starts the audience reveal animation.
    /// </summary>
    private readonly DealGameEngine _engine;
    /// <summary>
    /// Persists presets, settings and saved games; the id returned by SaveGame is stored back on
    /// the engine after each save.
    /// </summary>
    private readonly IDealDatabaseService _db;
    private readonly IDealSoundService _sound;
    /// <summary>
    /// Second view model for the audience screen; most host-panel collections, the grid column
    /// count and the status banner are copied from it after each sync.
    /// </summary>
    private readonly AudienceDisplayViewModel _audienceVm;
    /// <summary>
    /// Optional services; every use below is null-conditional, so the view model still runs without
    /// crash recovery or telemetry.
    /// </summary>
    private readonly IGameRecoveryService? _recovery;
    private readonly IAiTelemetryService? _aiTelemetry;
    /// <summary>
    /// Callbacks from the owner: _notify shows a host status message, and _onHistoryChanged is
    /// called after each successful database save so the saved-game history can reload.
    /// </summary>
    private readonly Action<string> _notify;
    private readonly Action _onHistoryChanged;

    /// <summary>
    /// Shared, mutable settings object; the hooks below change its fields and save the whole
    /// object, and ApplySettings replaces the reference.
    /// </summary>
    private DealSettings _settings;

    // Used to remember the previous scene while BLACKOUT is active, so toggling back restores it
    private AudienceSceneMode _sceneBeforeBlackout = AudienceSceneMode.Auto;

    public AudienceDisplayViewModel AudienceVm => _audienceVm;

    /// <summary>
    /// Radio-button helpers, each raised by the NotifyPropertyChangedFor attributes on
    /// SelectedSceneOverride, so a new scene helper must also be listed there.
    /// </summary>
    public bool IsSceneAuto => SelectedSceneOverride == AudienceSceneMode.Auto;
    public bool IsSceneTitle => SelectedSceneOverride == AudienceSceneMode.TitleScreen;
    public bool IsSceneDraw => SelectedSceneOverride == AudienceSceneMode.ContestantDraw;
    public bool IsSceneBoard => SelectedSceneOverride == AudienceSceneMode.GameBoard;
    public bool IsSceneRinging => SelectedSceneOverride == AudienceSceneMode.BankerCalling;
    public bool IsSceneOffer => SelectedSceneOverride == AudienceSceneMode.BankerOffer;
    public bool IsSceneResult => SelectedSceneOverride == AudienceSceneMode.FinalResult;
    public bool IsScenePhotoBackdrop => SelectedSceneOverride == AudienceSceneMode.PhotoBackdrop;
    public bool IsSceneBlackout => SelectedSceneOverride == AudienceSceneMode.Blackout;

    /// <summary>
    /// Listed in SelectedSceneOverride's notifications as well, so the label flips whenever the
    /// backdrop scene is entered or left.
    /// </summary>
    public string PhotoBackdropButtonText => IsScenePhotoBackdrop ? "📸 Hide Photo Backdrop (Back to Result)" : "📸 Show Winner Photo Backdrop";

    /// <summary>
    /// Cleared and refilled from the database list by ReloadPresets.
    /// </summary>
    public ObservableCollection<PrizeBoardPreset> AvailablePresets { get; } = [];

    /// <summary>
    /// Changing the selection re-syncs the audience view through OnSelectedPresetChanged;
    /// StartNewGame prefers it over the database default.
    /// </summary>
    [ObservableProperty]
    private PrizeBoardPreset? _selectedPreset;

    // Partition into two columns
    public ObservableCollection<PrizeSlot> LowSlots { get; } = [];

    /// <summary>
    /// Both column collections hold the audience view model's own slot instances, refreshed by
    /// reference comparison in MirrorIfChanged.
    /// </summary>
    public ObservableCollection<PrizeSlot> HighSlots { get; } = [];

    public ObservableCollection<BriefcaseItem> Cases { get; } = [];
    /// <summary>
    /// Rebuilt on every refresh in reverse of the engine's order.
    /// </summary>
    public ObservableCollection<BankerOfferRecord> OfferHistory { get; } = [];
    /// <summary>
    /// Holds at most the first 60 entries of the engine's event log.
    /// </summary>
    public ObservableCollection<GameEventEntry> EventLog { get; } = [];

    [ObservableProperty]
    private string _contestantName = string.Empty;

    [ObservableProperty]
    private string _gameNotes = string.Empty;

    [ObservableProperty]
    private bool _hostPeekEnabled;

    [ObservableProperty]
    private string _phaseBanner = "Configure a preset and click New Game to begin.";

    [ObservableProperty]
    private string _roundInfo = "Ready";

    [ObservableProperty]
    private string _contestantCaseLabel = "—";

    [ObservableProperty]
    private string _expectedValueText = "$0";

    [ObservableProperty]
    private string _suggestedOfferText = "$0";

    [ObservableProperty]
    private string _topRemainingText = "$0";

    [ObservableProperty]
    private string _lowRemainingText = "$0";

    /// <summary>
    /// Text the host edits; parsed by TryParseDecimal, and overwritten by RefreshFromEngine with
    /// the live suggested offer during the open-case, staged, calling and proveout phases.
    /// </summary>
    [ObservableProperty]
    private string _customOfferInput = string.Empty;

    [ObservableProperty]
    private string _bankerMessageInput = string.Empty;

    [ObservableProperty]
    private string _activeOfferDisplay = "$0";

    /// <summary>
    /// Copied from the audience view model on each refresh so both case grids use the same column
    /// count.
    /// </summary>
    [ObservableProperty]
    private int _caseGridColumns = 6;

    // Audience TV scene override radios
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSceneAuto))]
    [NotifyPropertyChangedFor(nameof(IsSceneTitle))]
    [NotifyPropertyChangedFor(nameof(IsSceneDraw))]
    [NotifyPropertyChangedFor(nameof(IsSceneBoard))]
    [NotifyPropertyChangedFor(nameof(IsSceneRinging))]
    [NotifyPropertyChangedFor(nameof(IsSceneOffer))]
    [NotifyPropertyChangedFor(nameof(IsSceneResult))]
    [NotifyPropertyChangedFor(nameof(IsScenePhotoBackdrop))]
    [NotifyPropertyChangedFor(nameof(IsSceneBlackout))]
    [NotifyPropertyChangedFor(nameof(PhotoBackdropButtonText))]
    private AudienceSceneMode _selectedSceneOverride = AudienceSceneMode.Auto;

    /// <summary>
    /// These state flags are recomputed from the engine's phase in RefreshFromEngine; a value set
    /// anywhere else is replaced on the next refresh.
    /// </summary>
    [ObservableProperty]
    private bool _isGameActive;

    [ObservableProperty]
    private bool _isGameOver;

    [ObservableProperty]
    private bool _isCaseStaged;

    [ObservableProperty]
    private string _stagedCaseLabel = string.Empty;

    [ObservableProperty]
    private bool _isBankerCalling;

    [ObservableProperty]
    private bool _isBankerOfferActive;

    [ObservableProperty]
    private bool _isFinalTwoPhase;

    [ObservableProperty]
    private bool _isBarrelStyle;

    [ObservableProperty]
    private bool _isBriefcaseStyle = true;

    [ObservableProperty]
    private string _keepCaseButtonText = "Keep Case";

    [ObservableProperty]
    private string _swapCaseButtonText = "Swap Case";

    [ObservableProperty]
    private bool _canStartProveout;

    [ObservableProperty]
    private bool _isProveoutActive;

    [ObservableProperty]
    private bool _isProveoutOfferActive;

    [ObservableProperty]
    private bool _canShowProveoutOfferNow;

    [ObservableProperty]
    private string _proveoutBannerSummary = string.Empty;

    [ObservableProperty]
    private bool _canRevealContestantCase;

    [ObservableProperty]
    private bool _canTriggerBankerNow;

    [ObservableProperty]
    private bool _canUndo;

    /// <summary>
    /// Settings-backed toggles; the sound and suspense hooks push the value where it is used and
    /// save settings, while ShowExpectedValue has no hook here.
    /// </summary>
    [ObservableProperty]
    private bool _isSoundEnabled = true;

    [ObservableProperty]
    private bool _isBgmEnabled = true;

    [ObservableProperty]
    private double _soundVolume = 0.85;

    [ObservableProperty]
    private bool _showExpectedValue = true;

    [ObservableProperty]
    private bool _suspenseModeEnabled;

    /// <summary>
    /// Raw case numbers typed for SwapManualCases; cleared only after a successful swap.
    /// </summary>
    [ObservableProperty]
    private string _swapCaseAInput = string.Empty;

    [ObservableProperty]
    private string _swapCaseBInput = string.Empty;

    [ObservableProperty]
    private bool _canManualSwapBeforeStart;

    /// <summary>
    /// Wires the engine events, copies settings into fields and services, then loads presets and
    /// performs a first refresh.
    /// </summary>
    public GameHostViewModel(DealGameEngine engine, IDealDatabaseService db, IDealSoundService sound, AudienceDisplayViewModel audienceVm, DealSettings settings, Action<string> notify, Action onHistoryChanged, IGameRecoveryService? recovery = null, IAiTelemetryService? aiTelemetry = null)
    {
        _engine = engine;
        _db = db;
        _sound = sound;
        _audienceVm = audienceVm;
        _recovery = recovery;
        _aiTelemetry = aiTelemetry;
        _settings = settings;
        _notify = notify;
        _onHistoryChanged = onHistoryChanged;

        // Backing fields are assigned directly rather than through the generated properties, so
        // the On...Changed hooks, which save settings to the database, do not run during
        // construction; the sound service is therefore updated by hand just below.
        _suspenseModeEnabled = settings.SuspenseRevealMode;
        _isSoundEnabled = settings.EnableSoundEffects;
        _isBgmEnabled = settings.EnableBackgroundMusic;
        _soundVolume = settings.SoundVolume;
        _showExpectedValue = settings.ShowExpectedValueToHost;
        _isBarrelStyle = settings.CaseVisualStyle == CaseVisualStyle.BourbonBarrel;
        _isBriefcaseStyle = !IsBarrelStyle;

        // Wire up settings properties to live services
        _sound.IsEnabled = _isSoundEnabled;
        _sound.IsBgmEnabled = _isBgmEnabled;
        _sound.Volume = _soundVolume;
        _engine.DramaticProveoutOffers = settings.DramaticProveoutOffers;

        // Every engine state change funnels into RefreshFromEngine; case openings go straight to
        // the audience reveal animation along with the shared sound service.
        _engine.StateChanged += (_, _) => RefreshFromEngine();
        _engine.CaseOpened += (_, args) => _audienceVm.StartCaseReveal(args, _sound);

        // Presets are loaded before the first refresh so the audience sync already receives a
        // selected preset.
        ReloadPresets();
        RefreshFromEngine();
    }

    /// <summary>
    /// Unlike the constructor, this goes through the generated properties, so each value that
    /// actually differs fires its hook and saves settings again, while an unchanged value skips its
    /// hook.
    /// </summary>
    public void ApplySettings(DealSettings settings)
    {
        _settings = settings;
        SuspenseModeEnabled = settings.SuspenseRevealMode;
        IsSoundEnabled = settings.EnableSoundEffects;
        IsBgmEnabled = settings.EnableBackgroundMusic;
        SoundVolume = settings.SoundVolume;
        ShowExpectedValue = settings.ShowExpectedValueToHost;
        IsBarrelStyle = settings.CaseVisualStyle == CaseVisualStyle.BourbonBarrel;
        IsBriefcaseStyle = !IsBarrelStyle;
        // Personality, host, venue and proveout drama are pushed into the live engine without
        // starting a new game.
        _engine.BankerPersonality = settings.BankerPersonality;
        _engine.DramaticProveoutOffers = settings.DramaticProveoutOffers;
        _engine.HostName = settings.HostName;
        _engine.VenueName = settings.VenueName;
        _audienceVm.SyncFromEngine(_engine, _settings, SelectedSceneOverride, SelectedPreset);

        // When badges are host-cleared and one is already pending, it is cleared at once;
        // RefreshFromEngine runs the same check.
        if (_settings.BadgeRemovalMode == BadgeRemovalMode.HostManual && _audienceVm.IsManualBadgeClearMode && _audienceVm.IsAwaitingBadgeClear)
        {
            _audienceVm.ClearPendingBadgeNow();
        }

        _sound.SyncGameAudioState(_engine.Phase, _audienceVm.EffectiveScene, _audienceVm.IsOpeningIntroVisible);
        _aiTelemetry?.WriteProgress(_engine);
    }

    /// <summary>
    /// The target id comes from the argument, then the current selection, then the persisted active
    /// preset. If no preset matches, the selection falls back to the one flagged default, then to
    /// the first, and is null only when the database returns none. Example: preferred id 7 is
    /// absent, so the current selection is not consulted and the default preset is chosen.
    /// </summary>
    public void ReloadPresets(long? preferredPresetId = null)
    {
        long targetId = preferredPresetId ?? SelectedPreset?.Id ?? _settings.ActivePresetId;
        var all = _db.GetAllPresets();

        AvailablePresets.Clear();
        foreach (var preset in all)
        {
            AvailablePresets.Add(preset);
        }

        SelectedPreset = AvailablePresets.FirstOrDefault(p => p.Id == targetId) ?? AvailablePresets.FirstOrDefault(p => p.IsDefault) ?? AvailablePresets.FirstOrDefault();
    }

    /// <summary>
    /// Created lazily by OnSoundVolumeChanged and reused for every later volume change.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _volumeSaveTimer;

    /// <summary>
    /// Stopping first makes each tick a one-shot save. A failed save is ignored, leaving the new
    /// volume only in the in-memory settings until another settings save writes it.
    /// </summary>
    private void OnVolumeSaveTick(object? sender, EventArgs e)
    {
        _volumeSaveTimer?.Stop();

        try
        {
            _db.SaveSettings(_settings);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Trims and proper-cases the name, writing back only when the text differs, so an
    /// already-normal name raises no change hook and no checkpoint.
    /// </summary>
    public void NormalizeContestantName()
    {
        var normalized = NameFormatting.ProperCase(ContestantName?.Trim() ?? string.Empty);

        if (!string.Equals(ContestantName, normalized, StringComparison.Ordinal))
        {
            ContestantName = normalized;
        }
    }

    /// <summary>
    /// Asks before discarding a live game, persists the chosen preset as the active one, resets the
    /// audience view, starts the engine and holds the opening screen until the host releases it.
    /// </summary>
    [RelayCommand]
    public void StartNewGame()
    {
        // The selected preset wins; the database default is used only when nothing is selected.
        var preset = SelectedPreset ?? _db.GetActiveDefaultPreset();
        if (preset is null)
        {
            _notify("No prize board preset found.");
            return;
        }

        // IsGameInProgress treats an auto-saved game as not in progress, so the prompt appears
        // only when unsaved play would be discarded.
        if (IsGameInProgress())
        {
            var result = System.Windows.MessageBox.Show("A game is still in progress. Start a new game and discard it?", "Deal or No Deal", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Make new started game the persisted default preset
        _settings.ActivePresetId = preset.Id;
        _db.SaveSettings(_settings);

        NormalizeContestantName();

        // Purge AI telemetry files older than 30 days.
        _aiTelemetry?.PurgeExpiredFiles(retentionDays: AiTelemetryService.DefaultRetentionDays);

        // Running animations are cancelled and the scene reset before the engine restarts, so
        // nothing from the previous game is still playing when the new game's first refresh syncs
        // the audience view.
        _audienceVm.CancelCaseReveal();
        _audienceVm.CancelOpeningIntro(_sound);
        SelectedSceneOverride = AudienceSceneMode.Auto;

        _engine.StartNewGame(preset, ContestantName, _settings.HostName, _settings.VenueName, _settings.BankerPersonality);
        // Set again after the start call so the new game carries the current setting.
        _engine.DramaticProveoutOffers = _settings.DramaticProveoutOffers;

        // The currency symbol is read only after the engine has started the new game.
        var topPrizeFormatted = CurrencyFormatter.Format(preset.TopPrize, _engine.CurrencySymbol);
        _audienceVm.StartOpeningIntro(_engine.ContestantName, topPrizeFormatted, _settings.HostName, _sound);

        _notify($"Started new {preset.CaseCount}-case game ({preset.Name}). Opening Screen held on Audience TV — click 'Release Opening Screen' (or pick a case) when ready!");
        AutoSaveIfEnabled();
    }

    /// <summary>
    /// Reloads presets so the launched one is in the list; if the database does not return it, the
    /// passed instance is selected as is. A normal new game then starts, including the in-progress
    /// prompt.
    /// </summary>
    public void LaunchWithPreset(PrizeBoardPreset preset)
    {
        ReloadPresets(preset.Id);
        SelectedPreset = AvailablePresets.FirstOrDefault(p => p.Id == preset.Id) ?? preset;
        StartNewGame();
    }

    /// <summary>
    /// An unreadable snapshot stops with a message and leaves the current game untouched.
    /// </summary>
    public void LoadSavedGame(SavedGameRecord record)
    {
        var snapshot = DealGameEngine.DeserializeSnapshot(record.SnapshotJson);

        if (snapshot is null)
        {
            _notify("Unable to read saved game snapshot.");
            return;
        }

        // Reloading the record that is already live skips the prompt.
        if (IsGameInProgress() && _engine.SavedGameId != record.Id)
        {
            var result = System.Windows.MessageBox.Show("A game is still in progress. Load the saved game and replace it?", "Deal or No Deal", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
        }

        _audienceVm.CancelCaseReveal();
        _audienceVm.CancelOpeningIntro(_sound);
        // The record id is written into the snapshot before restore so the restored engine carries
        // it, which IsGameInProgress and UndoLastAction both check.
        snapshot.SavedGameId = record.Id;
        ContestantName = snapshot.ContestantName;
        GameNotes = snapshot.Notes;
        SelectedSceneOverride = AudienceSceneMode.Auto;
        // No auto-save follows a load, unlike a recovery restore.
        _engine.RestoreFromSnapshot(snapshot);

        _notify($"Loaded game '{record.SaveTitle}' ({record.OutcomeLabel}).");
    }

    /// <summary>
    /// Unlike a saved-game load, this keeps the checkpoint's scene override and auto-saves straight
    /// after restoring. A null checkpoint throws.
    /// </summary>
    public void RestoreFromRecoveryCheckpoint(RecoveryCheckpoint checkpoint)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);

        _audienceVm.CancelCaseReveal();
        _audienceVm.CancelOpeningIntro(_sound);
        ContestantName = checkpoint.Snapshot.ContestantName;
        GameNotes = checkpoint.Snapshot.Notes;
        SelectedSceneOverride = checkpoint.SceneOverride;
        _engine.RestoreFromSnapshot(checkpoint.Snapshot);
        AutoSaveIfEnabled();

        _notify($"⚡ Restored game right where you left off (Round {_engine.CurrentRound}, {_engine.UnopenedCasesCount}/{_engine.Cases.Count} cases left).");
    }

    /// <summary>
    /// With no recovery service the check below is true and the clear call does nothing; the
    /// telemetry wait still runs in either branch.
    /// </summary>
    public void FlushOnCleanExit()
    {
        // Keep the recovery checkpoint alive while a game is recoverable (any in-play phase)
        // so closing the app mid-game never wipes the session. A finished (or empty) game clears it.
        if (_engine.Cases.Count == 0 || !(_recovery?.IsRecoverablePhase(_engine.Phase) ?? false))
        {
            _recovery?.ClearCheckpoint();
        }
        else
        {
            // Final safety net: persist the exact live state again on exit.
            AutoSaveIfEnabled();
            _recovery?.SaveCheckpoint(_engine, SelectedSceneOverride, isCleanExit: true);
        }

        // Give any in-flight background checkpoint / telemetry write a moment to land
        // before the process tears down.
        _recovery?.WaitForPendingWrites(3000);
        _aiTelemetry?.WaitForPendingWrites(3000);
    }

    /// <summary>
    /// Builds a saved-game record from a checkpoint using a separate engine, so the live game and
    /// its SavedGameId are never touched. Any failure is logged and swallowed, and nothing is shown
    /// to the host.
    /// </summary>
    public void ArchiveRecoveryCheckpoint(RecoveryCheckpoint checkpoint)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);

        try
        {
            var engine = new DealGameEngine();
            engine.RestoreFromSnapshot(checkpoint.Snapshot);

            var record = engine.BuildSavedGameRecord();
            long id = _db.SaveGame(record);
            engine.SavedGameId = id;

            _aiTelemetry?.WriteProgress(engine);
        }
        catch (Exception ex)
        {
            Globals.LogError("DealOrNoDeal", $"{nameof(GameHostViewModel)}.{nameof(ArchiveRecoveryCheckpoint)}", ex);
        }
    }

    #region Commands (host control actions)

    /// <summary>
    /// A null parameter is ignored.
    /// </summary>
    [RelayCommand]
    private void ClickBriefcase(BriefcaseItem? item)
    {
        if (item is null) return;

        // Manual release gate: choosing a case releases the hold on the opening screen
        if (_audienceVm.IsOpeningIntroVisible)
        {
            _audienceVm.ReleaseOpeningIntro(_sound);
        }

        // The suspense setting is passed along; only a true result, named opened here, triggers an
        // auto-save.
        bool opened = _engine.InteractWithCase(item.CaseNumber, SuspenseModeEnabled);
        if (opened)
        {
            AutoSaveIfEnabled();
        }
    }

    [RelayCommand]
    private void RevealStagedCase()
    {
        if (_engine.RevealStagedCase())
        {
            AutoSaveIfEnabled();
        }
    }

    /// <summary>
    /// Cancelling makes no auto-save call.
    /// </summary>
    [RelayCommand]
    private void CancelStagedCase()
    {
        _engine.CancelStagedCase();
    }

    /// <summary>
    /// Stops only the audience-side reveal animation; the engine is not called.
    /// </summary>
    [RelayCommand]
    private void SkipRevealAnimation()
    {
        _audienceVm.CancelCaseReveal();
    }

    /// <summary>
    /// ClearPendingBadgeNow reports whether a badge was cleared; the message appears only then.
    /// </summary>
    [RelayCommand]
    private void ClearPendingBadge()
    {
        if (_audienceVm.ClearPendingBadgeNow())
        {
            _notify("Cleared opened dollar badge from Prize Board.");
        }
    }

    /// <summary>
    /// Click any Prize Board amount to clear its flashing badge / pending ring instantly.
    /// </summary>
    [RelayCommand]
    private void ClickPrizeSlot(PrizeSlot? slot)
    {
        // Only a slot marked pending can clear a badge; clicks on other slots do nothing.
        if (slot is not null && slot.IsPendingElimination && _audienceVm.ClearPendingBadgeNow())
        {
            _notify($"Cleared {slot.DisplayText} badge from Prize Board.");
        }
    }

    /// <summary>
    /// Releases the Opening Screen hold, returning to the live game board.
    /// </summary>
    [RelayCommand]
    private void ReleaseOpeningScreen()
    {
        // The "Pick Your Case" cue plays only while the contestant's case is still being chosen.
        // Audio is re-synced because intro visibility changed.
        _audienceVm.ReleaseOpeningIntro(_sound, playChooseCaseCue: _engine.Phase == GamePhase.SelectContestantCase);
        _sound.SyncGameAudioState(_engine.Phase, _audienceVm.EffectiveScene, _audienceVm.IsOpeningIntroVisible);
        _aiTelemetry?.WriteProgress(_engine);
        _notify("Fading out Opening Screen to live Game Board...");
    }

    [RelayCommand]
    private void SkipOpeningIntro()
    {
        // Alias for ReleaseOpeningScreen, including its cue choice and audio sync.
        ReleaseOpeningScreen();
    }

    /// <summary>
    /// Toggles the Winner Photo Backdrop scene on the audience display.
    /// </summary>
    [RelayCommand]
    private void TogglePhotoBackdrop()
    {
        // Any held intro is released first, whichever way the toggle goes; the scene hook then
        // syncs audio and saves a checkpoint.
        _audienceVm.ReleaseOpeningIntro(_sound);

        if (SelectedSceneOverride == AudienceSceneMode.PhotoBackdrop)
        {
            SelectedSceneOverride = AudienceSceneMode.Auto;
        }
        else
        {
            SelectedSceneOverride = AudienceSceneMode.PhotoBackdrop;
        }
    }

    [RelayCommand]
    private void TriggerBankerCallNow()
    {
        // Any running reveal is cut before the engine is asked; a false result leaves everything
        // else unchanged.
        _audienceVm.CancelCaseReveal();
        if (_engine.TriggerBankerCallNow())
        {
            _notify("Banker phone ringing on Audience Display! Adjust offer and click Show Offer.");
            AutoSaveIfEnabled();
        }
    }

    [RelayCommand]
    private void ShowBankerOffer()
    {
        _audienceVm.CancelCaseReveal();
        // Empty or unparseable input gives null, which is passed to the engine as no override.
        decimal? overrideOffer = TryParseDecimal(CustomOfferInput);

        if (_engine.PresentBankerOffer(overrideOffer, BankerMessageInput))
        {
            // On success the input is rewritten with the offer the engine stored, in invariant
            // two-decimal form such as 12500.00, so it parses back unchanged.
            CustomOfferInput = _engine.CurrentBankerOffer.GetValueOrDefault().ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            _notify($"Banker Offer displayed: {CurrencyFormatter.FormatOffer(_engine.CurrentBankerOffer.GetValueOrDefault(), _engine.CurrencySymbol)}");
            AutoSaveIfEnabled();
        }
    }

    [RelayCommand]
    private void NudgeOfferDown()
    {
        // The floor is the smallest amount still in play, never below zero. The starting value
        // falls back from typed input to the engine's suggestion to that floor. Example: 1000.00
        // typed becomes 900 before RoundForShow, and the result is raised to the floor if rounding
        // took it below.
        decimal min = Math.Max(0m, _engine.MinRemainingAmount);
        decimal parsed = TryParseDecimal(CustomOfferInput) ?? _engine.SuggestedBankerOffer ?? min;
        decimal nudged = BankerEngine.RoundForShow(parsed * 0.90m, _engine.BoardTopPrize);
        CustomOfferInput = Math.Max(min, nudged).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void NudgeOfferUp()
    {
        // The same 10% step upward, with no cap; blank input with no engine suggestion starts from
        // 0.
        decimal parsed = TryParseDecimal(CustomOfferInput) ?? _engine.SuggestedBankerOffer ?? 0m;
        decimal raised = BankerEngine.RoundForShow(parsed * 1.10m, _engine.BoardTopPrize);
        CustomOfferInput = raised.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void MatchExpectedValueOffer()
    {
        // Puts the show-rounded expected value into the input without presenting it to the
        // audience.
        decimal ev = BankerEngine.RoundForShow(_engine.CurrentExpectedValue, _engine.BoardTopPrize);
        CustomOfferInput = ev.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void AcceptDeal()
    {
        // The deal is saved with SaveGameNow regardless of the auto-save setting.
        if (_engine.AcceptDeal())
        {
            SaveGameNow();
            _notify($"DEAL! Contestant won {CurrencyFormatter.FormatOffer(_engine.FinalPayout.GetValueOrDefault(), _engine.CurrencySymbol)}! Saved to history.");
        }
    }

    [RelayCommand]
    private void RejectDeal()
    {
        // The settings flag tells the engine whether a swap may be offered at the final two. If
        // rejecting ended the game it is saved in full; otherwise only auto-save runs.
        bool rejected = _engine.RejectDeal(_settings.AllowSwapAtFinalTwo);
        if (rejected)
        {
            if (_engine.Phase == GamePhase.GameOver)
            {
                SaveGameNow();
            }
            else
            {
                AutoSaveIfEnabled();
            }
            _notify("NO DEAL! Game continues!");
        }
    }

    [RelayCommand]
    private void KeepContestantCase()
    {
        // Both final choices save in full; the keep and swap button labels come from
        // RefreshFromEngine.
        if (_engine.ResolveFinalTwo(swapCase: false))
        {
            SaveGameNow();
            _notify($"Kept Case #{_engine.ContestantCaseNumber}! Won {CurrencyFormatter.Format(_engine.FinalPayout.GetValueOrDefault(), _engine.CurrencySymbol)}!");
        }
    }

    [RelayCommand]
    private void SwapToOtherCase()
    {
        if (_engine.ResolveFinalTwo(swapCase: true))
        {
            SaveGameNow();
            _notify($"Swapped cases! Won {CurrencyFormatter.Format(_engine.FinalPayout.GetValueOrDefault(), _engine.CurrencySymbol)}!");
        }
    }

    /// <summary>
    /// Starts Proveout Mode after a DEAL — reveal remaining unopened cases to see what every offer would have been.
    /// </summary>
    [RelayCommand]
    private void StartProveout()
    {
        // The scene override returns to Auto when proveout starts.
        if (_engine.StartProveout())
        {
            SelectedSceneOverride = AudienceSceneMode.Auto;
            AutoSaveIfEnabled();
            _notify("Proveout Mode active — open cases to see what your offers would have been!");
        }
    }

    /// <summary>
    /// Shows a hypothetical Proveout 'What If?' Offer, separate from the taken deal.
    /// </summary>
    [RelayCommand]
    private void ShowProveoutOfferNow()
    {
        _audienceVm.CancelCaseReveal();
        // Same offer parsing as ShowBankerOffer; the message reports CurrentBankerOffer, while the
        // proveout banner keeps showing the accepted deal amount separately.
        decimal? overrideOffer = TryParseDecimal(CustomOfferInput);

        if (_engine.ShowProveoutOfferNow(overrideOffer, BankerMessageInput))
        {
            AutoSaveIfEnabled();
            _notify($"Proveout 'What If?' Offer shown: {CurrencyFormatter.FormatOffer(_engine.CurrentBankerOffer.GetValueOrDefault(), _engine.CurrencySymbol)}");
        }
    }

    /// <summary>
    /// Clears the displayed 'What If?' Offer and continues opening cases.
    /// </summary>
    [RelayCommand]
    private void ContinueProveout()
    {
        _audienceVm.CancelCaseReveal();

        if (_engine.ContinueProveout())
        {
            AutoSaveIfEnabled();
            // The noun follows the count, so 1 reads "open 1 case" and 3 reads "open 3 cases".
            _notify($"Continuing Proveout (Round {_engine.CurrentRound}) — open {_engine.CasesRemainingToOpenThisRound} {(_engine.CasesRemainingToOpenThisRound == 1 ? "case" : "cases")}.");
        }
    }

    /// <summary>
    /// Game Over — reveal the contestant's held case so viewers see what they called home with.
    /// </summary>
    [RelayCommand]
    private void RevealContestantCaseNow()
    {
        // Saved in full; the message shows 0 if the engine has no contestant case.
        if (_engine.RevealContestantCaseNow())
        {
            SaveGameNow();
            _notify($"Contestant's Case #{_engine.ContestantCaseNumber} held {CurrencyFormatter.Format(_engine.ContestantCase?.Amount ?? 0m, _engine.CurrencySymbol)}!");
        }
    }

    [RelayCommand]
    private void SwapManualCases()
    {
        // Non-numeric input in either box does nothing and shows no message; numbers the engine
        // rejects produce the invalid message and keep the inputs.
        if (int.TryParse(SwapCaseAInput, out int a) && int.TryParse(SwapCaseBInput, out int b))
        {
            if (_engine.SwapCaseAssignmentsBeforeStart(a, b))
            {
                SwapCaseAInput = string.Empty;
                SwapCaseBInput = string.Empty;
                _notify($"Swapped Case #{a} and Case #{b} assignments.");
                AutoSaveIfEnabled();
            }
            else
            {
                _notify("Invalid case numbers for manual swap.");
            }
        }
    }

    [RelayCommand]
    private void UndoLastAction()
    {
        // Any running reveal animation is stopped before undoing.
        _audienceVm.CancelCaseReveal();

        bool didUndo = _engine.Undo();
        if (didUndo)
        {
            _notify("Undid last action.");
            // Saves when auto-save is on or the game already has a database id, so a game already
            // in the database is saved again even with auto-save off; ForceSaveQuietly is called
            // directly to skip AutoSaveIfEnabled's setting check.
            if (_settings.AutoSaveInProgress || _engine.SavedGameId.HasValue)
            {
                ForceSaveQuietly();
            }
        }
    }

    /// <summary>
    /// Explicit save used by the host button and by every end-of-game command. Unlike
    /// ForceSaveQuietly, database errors are not caught here, and an empty board is reported rather
    /// than skipped.
    /// </summary>
    [RelayCommand]
    public void SaveGameNow()
    {
        if (_engine.Cases.Count == 0)
        {
            _notify("Start a game before saving.");
            return;
        }

        // Name and notes are copied into the engine first so the built record includes the latest
        // text boxes.
        NormalizeContestantName();
        _engine.ContestantName = ContestantName;
        _engine.Notes = GameNotes;

        var record = _engine.BuildSavedGameRecord();
        long id = _db.SaveGame(record);
        _engine.SavedGameId = id;
        _aiTelemetry?.WriteProgress(_engine);

        _onHistoryChanged();
        _notify($"Game saved to database (#{id} • {record.OutcomeLabel}).");
    }

    [RelayCommand]
    private void CopyCaseCheatSheet()
    {
        if (_engine.Cases.Count == 0)
        {
            _notify("Start a game first to generate a Case Packing Cheat Sheet.");
            return;
        }

        var cheatSheet = _engine.GenerateCaseCheatSheet();
        try
        {
            // Clipboard access can throw when another process holds it; the failure becomes a host
            // message.
            System.Windows.Clipboard.SetText(cheatSheet);
            _notify("Case Packing Cheat Sheet copied to clipboard (for stuffing physical cases/envelopes).");
        }
        catch
        {
            _notify("Could not access Windows clipboard.");
        }
    }

    [RelayCommand]
    private void SetSceneMode(string modeName)
    {
        // modeName must match an enum member name exactly, since this overload parses
        // case-sensitively; anything else is ignored.
        if (!Enum.TryParse<AudienceSceneMode>(modeName, out var mode)) return;

        // Any manual scene change releases the held opening screen back to the live board
        if (_audienceVm.IsOpeningIntroVisible && mode != AudienceSceneMode.Auto)
        {
            _audienceVm.ReleaseOpeningIntro(_sound);
        }

        // BLACKOUT is a toggle: pressing it while already blacked out
        // restores whatever scene was active before.
        if (mode == AudienceSceneMode.Blackout)
        {
            if (SelectedSceneOverride == AudienceSceneMode.Blackout)
            {
                SelectedSceneOverride = _sceneBeforeBlackout;
            }
            else
            {
                // Example: Board active and Blackout pressed, so Board is remembered and the
                // screen blacks out; Blackout pressed again, so Board returns.
                _sceneBeforeBlackout = SelectedSceneOverride;
                SelectedSceneOverride = AudienceSceneMode.Blackout;
            }
            return;
        }

        // Re-clicking the already-active scene returns the audience display to AUTO
        // (e.g. leaving the Winner Photo Backdrop back to the normal game flow)
        if (mode != AudienceSceneMode.Auto && SelectedSceneOverride == mode)
        {
            SelectedSceneOverride = AudienceSceneMode.Auto;
            return;
        }

        SelectedSceneOverride = mode;
    }

    /// <summary>
    /// Manual sound cue buttons; each plays its effect directly and leaves engine and scene state
    /// alone.
    /// </summary>
    [RelayCommand]
    private void SfxChooseCase()
    {
        _sound.PlayChooseCase();
    }

    [RelayCommand]
    private void SfxPhoneRing()
    {
        _sound.PlayBankerRing();
    }

    [RelayCommand]
    private void SfxDrumroll()
    {
        _sound.PlaySuspenseDrumroll();
    }

    [RelayCommand]
    private void SfxDeal()
    {
        _sound.PlayDealAccepted();
    }

    [RelayCommand]
    private void SfxFanfare()
    {
        _sound.PlayGrandWinner();
    }

    [RelayCommand]
    private void SfxGroan()
    {
        _sound.PlayTopPrizeEliminated();
    }

    [RelayCommand]
    private void SfxNoDeal()
    {
        _sound.PlayNoDeal();
    }

    [RelayCommand]
    private void SfxStopAll()
    {
        _sound.StopAll();
    }

    #endregion

    #region PropertyChanged Hooks

    partial void OnSelectedPresetChanged(PrizeBoardPreset? value)
    {
        // The audience view is re-synced with the newly selected preset.
        _audienceVm.SyncFromEngine(_engine, _settings, SelectedSceneOverride, value);
    }

    partial void OnIsSoundEnabledChanged(bool value)
    {
        // Applied to the sound service and persisted to the database on every toggle.
        _sound.IsEnabled = value;
        _settings.EnableSoundEffects = value;
        _db.SaveSettings(_settings);
    }

    partial void OnIsBgmEnabledChanged(bool value)
    {
        _sound.IsBgmEnabled = value;
        _settings.EnableBackgroundMusic = value;
        _db.SaveSettings(_settings);
    }

    partial void OnSoundVolumeChanged(double value)
    {
        // Volume reaches the sound service at once, but the database write waits: each change
        // restarts the timer, so a drag saves once, 600 ms after the last movement. Removing and
        // re-adding the handler keeps exactly one subscription however often this runs.
        _sound.Volume = value;
        _settings.SoundVolume = value;

        // Debounce settings save (written after 600ms of dragging stop)
        _volumeSaveTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _volumeSaveTimer.Tick -= OnVolumeSaveTick;
        _volumeSaveTimer.Tick += OnVolumeSaveTick;
        _volumeSaveTimer.Stop();
        _volumeSaveTimer.Start();
    }

    partial void OnContestantNameChanged(string value)
    {
        // The engine gets a trimmed, proper-cased name on every keystroke, while the text box
        // keeps the raw text until NormalizeContestantName runs. The change is checkpointed and
        // sent to telemetry immediately.
        _engine.ContestantName = Selvavel.Shared.NameFormatting.ProperCase(value?.Trim() ?? string.Empty);
        _audienceVm.SyncFromEngine(_engine, _settings, SelectedSceneOverride, SelectedPreset);
        _recovery?.SaveCheckpoint(_engine, SelectedSceneOverride);
        _aiTelemetry?.WriteProgress(_engine);
    }

    partial void OnGameNotesChanged(string value)
    {
        // Notes pass through unchanged and are checkpointed on every edit.
        _engine.Notes = value;
        _recovery?.SaveCheckpoint(_engine, SelectedSceneOverride);
        _aiTelemetry?.WriteProgress(_engine);
    }

    partial void OnSuspenseModeEnabledChanged(bool value)
    {
        _settings.SuspenseRevealMode = value;
        _db.SaveSettings(_settings);

        // If disabled while staged, reveal immediately to unlock controls
        if (!value && _engine.Phase == GamePhase.CaseStaged)
        {
            if (_engine.RevealStagedCase()) AutoSaveIfEnabled();
        }
    }

    partial void OnSelectedSceneOverrideChanged(AudienceSceneMode value)
    {
        // Entering blackout stops any reveal and intro so nothing keeps animating behind the black
        // screen.
        if (value == AudienceSceneMode.Blackout)
        {
            _audienceVm.CancelCaseReveal();
            _audienceVm.CancelOpeningIntro(_sound);
        }

        // Audience sync runs before the audio sync because the audio call reads the audience
        // view's EffectiveScene. The checkpoint stores the new override, which
        // RestoreFromRecoveryCheckpoint reapplies.
        _audienceVm.SyncFromEngine(_engine, _settings, value, SelectedPreset);
        _sound.SyncGameAudioState(_engine.Phase, _audienceVm.EffectiveScene, _audienceVm.IsOpeningIntroVisible);
        _aiTelemetry?.WriteProgress(_engine);
        _recovery?.SaveCheckpoint(_engine, value);
        _notify($"Audience display scene set to: {value}");
    }

    #endregion

    #region Private Logic

    /// <summary>
    /// Called after most host actions; does nothing unless the auto-save setting is on.
    /// </summary>
    private void AutoSaveIfEnabled()
    {
        if (!_settings.AutoSaveInProgress) return;
        ForceSaveQuietly();
    }

    /// <summary>
    /// Saves without messages and skips an empty board. Any exception is swallowed, so a failure at
    /// SaveGame leaves SavedGameId and the history list as they were.
    /// </summary>
    private void ForceSaveQuietly()
    {
        if (_engine.Cases.Count == 0) return;
        try
        {
            var record = _engine.BuildSavedGameRecord();
            long id = _db.SaveGame(record);
            _engine.SavedGameId = id;
            _aiTelemetry?.WriteProgress(_engine);
            _onHistoryChanged();
        }
        catch
        {
            // Ignore silent failure
        }
    }

    /// <summary>
    /// Runs at construction and on every engine StateChanged.
    /// </summary>
    private void RefreshFromEngine()
    {
        // The audience view is synced first: the slot lists, cases, grid columns, status banner
        // and effective scene read below all come from it.
        _audienceVm.SyncFromEngine(_engine, _settings, SelectedSceneOverride, SelectedPreset);

        if (_settings.BadgeRemovalMode == BadgeRemovalMode.HostManual && _audienceVm.IsManualBadgeClearMode && _audienceVm.IsAwaitingBadgeClear)
        {
            _audienceVm.ClearPendingBadgeNow();
        }

        _sound.SyncGameAudioState(_engine.Phase, _audienceVm.EffectiveScene, _audienceVm.IsOpeningIntroVisible);
        _aiTelemetry?.WriteProgress(_engine);

        // Prize slots and cases reuse the audience view's instances, compared by reference so
        // unchanged lists are not rebuilt.
        MirrorIfChanged(LowSlots, _audienceVm.LowSlots);
        MirrorIfChanged(HighSlots, _audienceVm.HighSlots);
        MirrorIfChanged(Cases, _audienceVm.Cases);

        // Offer history is rebuilt every time; reversing puts the engine's last entry first.
        OfferHistory.Clear();
        foreach (var offer in _engine.OfferHistory.AsEnumerable().Reverse())
        {
            OfferHistory.Add(offer);
        }

        // The list built here is new each time, but its items are the engine's own, so an
        // unchanged log still matches by reference and is not rebuilt.
        MirrorIfChanged(EventLog, _engine.EventLog.Take(60).ToList());

        CaseGridColumns = _audienceVm.CaseGridColumns;

        IsGameActive = _engine.Phase != GamePhase.Idle;
        IsGameOver = _engine.Phase == GamePhase.GameOver;
        IsCaseStaged = _engine.Phase == GamePhase.CaseStaged;
        StagedCaseLabel = _engine.StagedCaseNumber.HasValue ? $"CASE #{_engine.StagedCaseNumber}" : string.Empty;
        IsBankerCalling = _engine.Phase == GamePhase.BankerCalling;
        IsBankerOfferActive = _engine.Phase == GamePhase.BankerOffer;
        IsFinalTwoPhase = _engine.Phase == GamePhase.FinalTwoDecision;
        CanUndo = _engine.CanUndo;
        // The banker can be summoned early while opening cases, with a case staged, or at the
        // final-two decision.
        CanTriggerBankerNow = _engine.Phase is GamePhase.OpenCases or GamePhase.CaseStaged or GamePhase.FinalTwoDecision;
        // Proveout is offered only after an accepted deal that left at least one case unopened.
        CanStartProveout = _engine.Phase == GamePhase.GameOver && _engine.Outcome == GameOutcome.DealAccepted && _engine.UnopenedCasesCount > 0;

        // Proveout Mode: hypothetical remaining-offer reveals after a DEAL
        IsProveoutActive = _engine.Phase is GamePhase.Proveout or GamePhase.ProveoutOffer;
        IsProveoutOfferActive = _engine.Phase == GamePhase.ProveoutOffer;

        // "Show 'What If?' Offer Now" is enabled during Proveout while at least 2 cases remain unopened.
        CanShowProveoutOfferNow = IsProveoutActive && _engine.UnopenedCasesCount >= 2;

        // Game Over — let the host reveal the contestant's held case.
        // Once revealed, CanRevealContestantCase flips false since the case's IsOpened becomes true.
        CanRevealContestantCase = _engine.Phase is GamePhase.Proveout or GamePhase.GameOver or GamePhase.ProveoutOffer
            && _engine.ContestantCase is not null && !_engine.ContestantCase.IsOpened;

        // Manual reassignment is allowed only while the contestant case is being chosen and no
        // case has been opened.
        CanManualSwapBeforeStart = _engine.Phase == GamePhase.SelectContestantCase && _engine.OpenedCasesCount == 0;

        ContestantCaseLabel = _engine.ContestantCaseNumber.HasValue ? $"#{_engine.ContestantCaseNumber}" : "None Yet";

        // The keep and swap labels change only when the engine supplies a case; otherwise they
        // keep their last text.
        if (_engine.ContestantCaseNumber.HasValue)
        {
            KeepCaseButtonText = $"💼 KEEP CASE #{_engine.ContestantCaseNumber}";
        }

        if (_engine.FinalOtherCase is not null)
        {
            SwapCaseButtonText = $"🔄 SWAP TO CASE #{_engine.FinalOtherCase.CaseNumber}";
        }

        PhaseBanner = _audienceVm.StatusBanner;
        RoundInfo = _engine.Phase == GamePhase.Idle ? "No active game" : $"Round {_engine.CurrentRound} • {_engine.UnopenedCasesCount}/{_engine.Cases.Count} cases unopened";

        // Amounts still in play; with 1, 500 and 1000 unopened, top shows 1000 and low shows 1. An
        // empty list shows a dash because Max and Min would throw on it.
        var unopened = _engine.Cases.Where(c => !c.IsOpened).Select(c => c.Amount).ToList();
        ExpectedValueText = CurrencyFormatter.FormatOffer(_engine.CurrentExpectedValue, _engine.CurrencySymbol);
        TopRemainingText = unopened.Count > 0 ? CurrencyFormatter.Format(unopened.Max(), _engine.CurrencySymbol) : "—";
        LowRemainingText = unopened.Count > 0 ? CurrencyFormatter.Format(unopened.Min(), _engine.CurrencySymbol) : "—";

        // Refresh the suggested offer preview (personality, pushback, wildcard multiplier)
        if (unopened.Count > 0 && (_engine.Phase is GamePhase.OpenCases or GamePhase.CaseStaged or GamePhase.BankerCalling or GamePhase.Proveout))
        {
            // Live preview: during play the offer is recalculated from the unopened amounts on
            // each refresh, and the host's offer and message inputs are replaced by the result.
            // The round passed in is never below 1.
            var suggestedResult = BankerEngine.CalculateOffer(
                unopened,
                _engine.Cases.Count,
                Math.Max(1, _engine.CurrentRound),
                _engine.BankerPersonality,
                _engine.LastRevealedAmount,
                _engine.BoardTopPrize,
                _engine.WildcardMultiplier,
                _engine.RoundStartExpectedValue,
                false);

            SuggestedOfferText = CurrencyFormatter.FormatOffer(suggestedResult.SuggestedOffer, _engine.CurrencySymbol);
            CustomOfferInput = suggestedResult.SuggestedOffer.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            BankerMessageInput = suggestedResult.SuggestedMessage;
        }
        else if (_engine.SuggestedBankerOffer.HasValue)
        {
            // Outside those phases, or with nothing unopened, the engine's stored suggestion is
            // shown; the inputs are refreshed only while the banker is calling or a proveout offer
            // is up, preferring the offer actually presented.
            SuggestedOfferText = CurrencyFormatter.FormatOffer(_engine.SuggestedBankerOffer.Value, _engine.CurrencySymbol);

            if (_engine.Phase is GamePhase.BankerCalling or GamePhase.ProveoutOffer)
            {
                var offer = _engine.CurrentBankerOffer ?? _engine.SuggestedBankerOffer!.Value;
                CustomOfferInput = offer.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                BankerMessageInput = _engine.CurrentBankerMessage;
            }
        }

        // Shows the presented offer when one exists, otherwise the suggestion text.
        ActiveOfferDisplay = _engine.CurrentBankerOffer is null ? SuggestedOfferText : CurrencyFormatter.FormatOffer(_engine.CurrentBankerOffer.Value, _engine.CurrencySymbol);

        // Proveout banner summary (shown above the board in place of the normal phase banner)
        if (IsProveoutActive)
        {
            // A dash when the engine holds no accepted deal amount.
            string takenDeal = _engine.AcceptedDealAmount is null ? "—" : CurrencyFormatter.FormatOffer(_engine.AcceptedDealAmount.Value, _engine.CurrencySymbol);

            ProveoutBannerSummary = IsProveoutOfferActive
                ? $"PROVEOUT OFFER SHOWN: {ActiveOfferDisplay}  •  DEAL TAKEN: {takenDeal}"
                : $"PROVEOUT MODE  •  DEAL TAKEN: {takenDeal}  •  NEXT 'WHAT IF?' OFFER: {SuggestedOfferText}";
        }
        else
        {
            ProveoutBannerSummary = string.Empty;
        }

        // Background checkpoint; the final flush-to-disk save happens on exit via FlushOnCleanExit.
        _recovery?.SaveCheckpoint(_engine, SelectedSceneOverride);
    }

    /// <summary>
    /// Example: target [A, B] and source [A, B] with the same instances returns early; source [A,
    /// C] or [A, B, C] clears and refills. Edits inside an item that keeps its reference are not
    /// detected here.
    /// </summary>
    private static void MirrorIfChanged<T>(ObservableCollection<T> target, IList<T> source) where T : class
    {
        // Rebuild the ObservableCollection only when the underlying data actually
        // changed (count or identity), not on every refresh — rebuilds on
        // every refresh cause WPF item-container churn and contribute to micro-stutter.
        if (target.Count == source.Count)
        {
            bool identical = true;
            
            for (int i = 0; i < source.Count; i++)
            {
                if (!ReferenceEquals(target[i], source[i]))
                {
                    identical = false;
                    break;
                }
            }
            
            if (identical)
            {
                return;
            }
        }

        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// False with no board, when idle or after game over. With auto-save on, a game that already
    /// has a database id counts as safe to replace; with it off, any live game counts. Example:
    /// auto-save on and SavedGameId 12 gives false; no id yet gives true.
    /// </summary>
    private bool IsGameInProgress()
    {
        if (_engine.Cases.Count == 0 || _engine.Phase == GamePhase.GameOver || _engine.Phase == GamePhase.Idle) return false;
        if (_settings.AutoSaveInProgress) return !_engine.SavedGameId.HasValue;
        return true;
    }

    /// <summary>
    /// Strips dollar, pound and euro signs and commas, then parses with the invariant culture, so
    /// "$1,250.50" gives 1250.50. Null, blank or unparseable text gives null.
    /// </summary>
    private static decimal? TryParseDecimal(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (decimal.TryParse(raw.Replace("$", "").Replace(",", "").Replace("£", "").Replace("€", "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal val))
        {
            return val;
        }
        return null;
    }

    #endregion
}
