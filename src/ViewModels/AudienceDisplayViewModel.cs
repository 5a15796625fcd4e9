/*
 * Turns a game engine's state into bindable properties for an audience display, and runs two timed
 * overlays: the opening intro and the case-reveal sequence. SyncFromEngine does the main
 * projection and keeps the last engine, settings and preset, so the timers can re-run it through
 * ResyncCachedState after each step. During a reveal, _pendingEliminationAmount and
 * _holdBoardForBadgeClear keep the just-opened amount lit as a pending badge and keep the scene on
 * the game board until the badge is cleared. The draw and join-portal methods fill a separate
 * group of draw properties. ToBroadcastPayload copies the current state into a flat DTO.
 */
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace DealOrNoDeal.ViewModels;

public partial class AudienceDisplayViewModel : ObservableObject
{
    /// <summary>
    /// Accent colours cycled during a spinning draw, one per tick, picked by Math.Abs(tickIndex) %
    /// 6, so negative ticks still index safely.
    /// </summary>
    private static readonly string[] ThinkingPalette = { "#FDE047", "#38BDF8", "#F97316", "#A78BFA", "#EC4899", "#22D3EE" };

    /// <summary>
    /// Owns the running reveal timeline. StartCaseReveal replaces it after cancelling the old one,
    /// so only the newest timeline can still change state.
    /// </summary>
    private CancellationTokenSource? _revealCts;
    /// <summary>
    /// Owns the pending intro fade completion. Cancelled and disposed by CancelIntroFadeTimer
    /// before any new fade, start or cancel.
    /// </summary>
    private CancellationTokenSource? _introFadeCts;
    /// <summary>
    /// Set only once the reveal overlay has ended and the timeline waits for the badge to clear.
    /// Completing it through ClearPendingBadgeNow ends that wait early, and it is null outside that
    /// window.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingBadgeClearTcs;
    /// <summary>
    /// Amount whose prize slot SyncFromEngine shows as pending rather than eliminated. It is
    /// cleared when the badge clears, when the reveal is cancelled, or when the engine is back in
    /// Ready or SelectContestantCase.
    /// </summary>
    private decimal? _pendingEliminationAmount;
    /// <summary>
    /// While true, an Auto scene resolves to GameBoard and the BankerCalling banner reads "ROUND n
    /// COMPLETE". After a reveal that leads into a banker or proveout phase, it stays true through
    /// PostBadgeClearSceneHoldMs.
    /// </summary>
    private bool _holdBoardForBadgeClear;
    /// <summary>
    /// Once the setter has run, the delay no longer follows the settings.
    /// </summary>
    private bool _hasExplicitBadgeClearDelayOverride;
    /// <summary>
    /// Filled by each SyncFromEngine call. ResyncCachedState does nothing until both engine and
    /// settings are known, and SyncAudioIfAvailable needs the engine.
    /// </summary>
    private DealGameEngine? _lastEngine;
    private DealSettings? _lastSettings;
    private PrizeBoardPreset? _lastPreset;
    /// <summary>
    /// One part of the logo cache, keyed by path and last-write time. See LoadCachedLogo.
    /// </summary>
    private BitmapImage? _cachedLogoBitmap;

    /// <summary>
    /// Wait before a badge is removed automatically. It follows BadgeAutoRemoveSeconds until the
    /// setter is used: 3.2 s gives 3200, 20 s is clamped to 15 s and gives 15000, and with no
    /// settings the 2.5 s default gives 2500.
    /// </summary>
    public int BadgeClearDelayMs
    {
        get
        {
            if (_hasExplicitBadgeClearDelayOverride)
                return _badgeClearDelayMs;

            // The clamp keeps a bad settings value between 0 and 15 seconds.
            double seconds = Math.Clamp(_lastSettings?.BadgeAutoRemoveSeconds ?? 2.5, 0.0, 15.0);
            return (int)Math.Round(seconds * 1000.0);
        }

        set
        {
            // Negative values are stored as 0, so auto mode then clears the badge as soon as the
            // overlay ends.
            _badgeClearDelayMs = Math.Max(0, value);
            _hasExplicitBadgeClearDelayOverride = true;
        }
    }
    /// <summary>
    /// Returned only after the setter has been used.
    /// </summary>
    private int _badgeClearDelayMs = 2400;

    /// <summary>
    /// Cache key for the logo: the trimmed path, compared ignoring case, plus the file's last-write
    /// ticks. A value of -1 means nothing is cached.
    /// </summary>
    private string _cachedLogoPath = string.Empty;
    private long _cachedLogoTicks = -1;
    private string _cachedLogoDataUri = string.Empty;

    /// <summary>
    /// Timeline lengths in milliseconds, each clamped to at least 0 where used. With the defaults,
    /// the reveal sound plays 840 ms after the latch and the overlay hides 3250 ms later.
    /// </summary>
    public int RevealOpenSoundDelayMs { get; set; } = 840;
    public int RevealOverlayHoldMs { get; set; } = 3250;
    /// <summary>
    /// Pause after the badge clears before the scene moves to the banker or proveout view, so the
    /// audience sees the updated board first.
    /// </summary>
    public int PostBadgeClearSceneHoldMs { get; set; } = 900;
    /// <summary>
    /// A value of 0 makes ReleaseOpeningIntro hide the intro at once, with no timer.
    /// </summary>
    public int OpeningIntroFadeOutMs { get; set; } = 1150;

    /// <summary>
    /// The first half of the engine's prize slot definitions go here and the rest to HighSlots.
    /// Existing instances are updated in place while the counts still match.
    /// </summary>
    public ObservableCollection<PrizeSlot> LowSlots { get; } = new();
    public ObservableCollection<PrizeSlot> HighSlots { get; } = new();
    /// <summary>
    /// Mirrors engine.Cases by index. Items are reused while the count matches.
    /// </summary>
    public ObservableCollection<BriefcaseItem> Cases { get; } = new();
    /// <summary>
    /// Cleared and rebuilt on every sync from the decided offers.
    /// </summary>
    public ObservableCollection<AudienceOfferBadge> PreviousOffers { get; } = new();

    /// <summary>
    /// Each StartCaseReveal first raises CaseRevealCancelled, through CancelCaseReveal, and then
    /// CaseRevealStarted.
    /// </summary>
    public event EventHandler<CaseRevealEventArgs>? CaseRevealStarted;
    public event EventHandler? CaseRevealCancelled;
    public event EventHandler? OpeningIntroStarted;
    /// <summary>
    /// The argument is the fade length in milliseconds, already clamped to at least 0.
    /// </summary>
    public event EventHandler<int>? OpeningIntroFadeOutStarted;
    /// <summary>
    /// Raised when a visible intro is cancelled, and also when a fade-out finishes.
    /// </summary>
    public event EventHandler? OpeningIntroCancelled;

    /// <summary>
    /// Raised only when the scene changes into PhotoBackdrop, not on each sync while it stays
    /// there.
    /// </summary>
    public event EventHandler? PhotoBackdropActivated;

    [ObservableProperty]
    private bool _hasPreviousOffers;

    /// <summary>
    /// Auto lets the engine phase pick the scene. Any other value wins over the phase and over the
    /// badge hold.
    /// </summary>
    [ObservableProperty]
    private AudienceSceneMode _sceneOverride;

    /// <summary>
    /// Recomputed at the end of every SyncFromEngine. The Is…Visible flags are derived from it.
    /// </summary>
    [ObservableProperty]
    private AudienceSceneMode _effectiveScene = AudienceSceneMode.TitleScreen;

    /// <summary>
    /// These defaults come back whenever the matching settings value is blank.
    /// </summary>
    [ObservableProperty] private string _welcomeTitle = "DEAL OR NO DEAL";
    [ObservableProperty] private string _welcomeSubtitle = "Pick Your Case • Beat The Banker";
    [ObservableProperty] private string _venueName = string.Empty;
    [ObservableProperty] private bool _isVenueBrandingEnabled = true;
    [ObservableProperty] private string _venueTagline = string.Empty;
    /// <summary>
    /// Always a value NormalizeHexColor has accepted, or its fallback.
    /// </summary>
    [ObservableProperty] private string _venueBrandAccentHex = "#F59E0B";
    [ObservableProperty] private BitmapImage? _venueLogoImage;
    [ObservableProperty] private string _venueLogoDataUri = string.Empty;
    [ObservableProperty] private bool _showVenueLogo;
    [ObservableProperty] private bool _showBoardVenueTagline;
    [ObservableProperty] private bool _showBoardDefaultFooter = true;
    [ObservableProperty] private bool _showFinalResultVenueBrand;

    /// <summary>
    /// Pre-game card text. The Show… flags below decide what ToBroadcastPayload actually sends.
    /// </summary>
    [ObservableProperty] private string _preGameEditionBadge = "💼 LIVE GAME SHOW EDITION";
    [ObservableProperty] private string _preGameHostLine = string.Empty;
    [ObservableProperty] private string _preGameVenueLine = string.Empty;
    [ObservableProperty] private string _preGameTopPrizeLabel = "TOP PRIZE";
    [ObservableProperty] private string _preGameTopPrizeFormatted = "$1,000,000";
    [ObservableProperty] private string _preGamePromoMessage = string.Empty;
    [ObservableProperty] private bool _showPreGameVenueLine;
    [ObservableProperty] private bool _showPreGameHostLine;
    [ObservableProperty] private bool _showPreGameTopPrizeBlock = true;
    [ObservableProperty] private bool _showPreGamePromoLine;

    [ObservableProperty] private string _contestantName = string.Empty;
    /// <summary>
    /// Copied from the engine on each sync. Null until the engine has those cases.
    /// </summary>
    [ObservableProperty] private int? _contestantCaseNumber;
    [ObservableProperty] private int? _stagedCaseNumber;
    [ObservableProperty] private string _statusBanner = "READY TO PLAY";
    [ObservableProperty] private string _lastRevealBanner = string.Empty;
    [ObservableProperty] private int? _finalOtherCaseNumber;

    /// <summary>
    /// Banker panel visibility follows EffectiveScene. Offer text is formatted for offers even when
    /// no offer exists, as 0.
    /// </summary>
    [ObservableProperty] private bool _isBankerCallingVisible;
    [ObservableProperty] private bool _isBankerOfferVisible;
    [ObservableProperty] private string _formattedBankerOffer = "$0";
    [ObservableProperty] private string _bankerMessage = string.Empty;

    /// <summary>
    /// Filled only when the engine has both an accepted deal and a current offer. Otherwise the
    /// texts are blank and the colour is reset.
    /// </summary>
    [ObservableProperty] private bool _isProveoutOfferVisible;
    [ObservableProperty] private string _proveoutDealTakenText = string.Empty;
    [ObservableProperty] private string _proveoutComparisonText = string.Empty;
    [ObservableProperty] private string _proveoutComparisonColor = "#FDE047";

    [ObservableProperty] private bool _isFinalTwoVisible;
    [ObservableProperty] private bool _isFinalResultVisible;
    [ObservableProperty] private string _resultHeadline = "GAME OVER";
    [ObservableProperty] private string _formattedFinalPayout = "$0";
    [ObservableProperty] private string _resultSubtext = string.Empty;

    [ObservableProperty] private bool _isBlackoutVisible;

    [ObservableProperty] private bool _isTitleScreenVisible = true;

    /// <summary>
    /// Draw properties. UpdateJoinPortalState sets them while the draw is idle, and
    /// UpdateContestantDrawFrame sets them for each animation frame.
    /// </summary>
    [ObservableProperty] private bool _isContestantDrawVisible;
    [ObservableProperty] private bool _isDrawSpinning;
    [ObservableProperty] private bool _isDrawWinnerSelected;
    [ObservableProperty] private string _drawStatusBadge = "🎟️ CONTESTANT DRAW";
    [ObservableProperty] private string _drawPrevName = string.Empty;
    [ObservableProperty] private string _drawCurrentName = "SCAN TO ENTER!";
    [ObservableProperty] private string _drawNextName = string.Empty;
    [ObservableProperty] private string _drawSubtitle = string.Empty;
    [ObservableProperty] private double _drawProgressPercent;
    [ObservableProperty] private string _drawThinkingPhaseText = string.Empty;
    [ObservableProperty] private string _drawTelemetryText = string.Empty;
    [ObservableProperty] private bool _drawChasePhase;
    /// <summary>
    /// The two chase flags flip opposite each other while spinning. Both are true once a winner is
    /// locked.
    /// </summary>
    [ObservableProperty] private bool _drawChasePhaseInverse = true;
    [ObservableProperty] private double _drawBarrelTiltAngle;
    [ObservableProperty] private string _drawAccentHex = "#F59E0B";
    /// <summary>
    /// Bar heights. While spinning, each is 18 plus a value mod 52, so it stays between 18 and 69.
    /// A locked winner sets all to 64.
    /// </summary>
    [ObservableProperty] private double _drawBar1 = 18.0;
    [ObservableProperty] private double _drawBar2 = 34.0;
    [ObservableProperty] private double _drawBar3 = 52.0;
    [ObservableProperty] private double _drawBar4 = 28.0;
    [ObservableProperty] private double _drawBar5 = 60.0;
    [ObservableProperty] private double _drawBar6 = 40.0;
    [ObservableProperty] private double _drawBar7 = 24.0;
    [ObservableProperty] private double _drawBar8 = 46.0;
    [ObservableProperty] private int _drawApplicantCount;

    /// <summary>
    /// URL, QR image and data URI are blanked whenever the portal is not shown.
    /// RefreshJoinQrVisibility works from these values.
    /// </summary>
    [ObservableProperty] private string _joinApplyUrl = string.Empty;
    [ObservableProperty] private BitmapImage? _joinQrImage;
    [ObservableProperty] private bool _showJoinQrCard;
    [ObservableProperty] private bool _showSymmetricRightBarrel = true;
    [ObservableProperty] private bool _showDrawQrCard;
    [ObservableProperty] private string _drawEntriesBadgeText = "0 PLAYERS ENTERED";
    [ObservableProperty] private string _joinQrDataUri = string.Empty;

    /// <summary>
    /// After a sync these two are always opposite, set from the case visual style.
    /// </summary>
    [ObservableProperty] private bool _isBarrelStyle;
    [ObservableProperty] private bool _isBriefcaseStyle = true;

    [ObservableProperty] private bool _isStagedBannerVisible;
    [ObservableProperty] private string _stagedBannerText = string.Empty;

    /// <summary>
    /// Set from the case count in SyncFromEngine: 4, 5 or 6 columns.
    /// </summary>
    [ObservableProperty] private int _caseGridColumns = 6;

    [ObservableProperty] private bool _isRevealAnimationVisible;
    /// <summary>
    /// Incremented on each reveal, so the view can restart the animation even when the same case
    /// number comes up again.
    /// </summary>
    [ObservableProperty] private int _revealSequenceId;
    [ObservableProperty] private int _revealCaseNumber;
    [ObservableProperty] private string _revealFormattedAmount = string.Empty;
    [ObservableProperty] private string _revealCustomLabel = string.Empty;
    [ObservableProperty] private bool _revealHasCustomLabel;
    [ObservableProperty] private string _revealMoodText = string.Empty;
    [ObservableProperty] private string _revealAccentHex = "#38BDF8";
    [ObservableProperty] private string _revealGlowHex = "#2563EB";
    [ObservableProperty] private bool _revealIsHighTier;
    [ObservableProperty] private bool _revealIsContestantCase;
    [ObservableProperty] private double _revealBackdropOpacity = 0.55;
    /// <summary>
    /// True between the end of the overlay and the badge clearing. The two banner texts explain the
    /// wait to the host.
    /// </summary>
    [ObservableProperty] private bool _isAwaitingBadgeClear;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PendingBadgeBannerSubtext))]
    private bool _isManualBadgeClearMode;
    [ObservableProperty] private string _pendingBadgeBannerTitle = string.Empty;
    public string PendingBadgeBannerSubtext => IsManualBadgeClearMode
        ? "Manual mode — click 'Remove Dollar Badge' (or click the highlighted amount on the Prize Board) when ready!"
        : "Auto-removing from Prize Board shortly — or click to remove immediately.";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowReleaseOpeningBanner))]
    private bool _isOpeningIntroVisible;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowReleaseOpeningBanner))]
    private bool _isOpeningIntroFadingOut;
    /// <summary>
    /// Incremented on each StartOpeningIntro, so the view can replay the intro animation.
    /// </summary>
    [ObservableProperty] private int _openingIntroSequenceId;
    [ObservableProperty] private string _openingIntroSubtitle = string.Empty;
    [ObservableProperty] private string _openingIntroHostLine = string.Empty;
    [ObservableProperty] private bool _showOpeningIntroHostLine;

    /// <summary>
    /// True only while the intro is shown and no fade-out has started.
    /// </summary>
    public bool ShowReleaseOpeningBanner => IsOpeningIntroVisible && !IsOpeningIntroFadingOut;

    [ObservableProperty] private bool _isPhotoBackdropVisible;
    /// <summary>
    /// Filled by SyncFromEngine from the contestant name and payout, with fallbacks.
    /// </summary>
    [ObservableProperty] private string _photoWinnerName = "CONGRATULATIONS!";
    [ObservableProperty] private string _photoAmountWon = "$0.00";
    [ObservableProperty] private string _photoHostLine = string.Empty;
    [ObservableProperty] private bool _showPhotoHostLine;

    /// <summary>
    /// Shows the intro overlay and starts its audio. Any fade timer still pending is cancelled
    /// first, so an older fade cannot hide the new intro. For example, " ava " with "$1,000,000"
    /// gives "NOW PLAYING: AVA  •  TOP PRIZE $1,000,000". While the intro is visible, a later
    /// SyncFromEngine rebuilds these texts from synced data.
    /// </summary>
    public void StartOpeningIntro(string contestantName, string topPrizeFormatted, string hostName, IDealSoundService? sound)
    {
        CancelIntroFadeTimer();
        IsOpeningIntroFadingOut = false;
        // Stops any intro audio still playing before it is started again below.
        sound?.StopOpeningIntro();

        string cleanName = contestantName?.Trim() ?? string.Empty;
        string topPrizeFragment = string.IsNullOrWhiteSpace(topPrizeFormatted)
            ? string.Empty
            : $"  •  TOP PRIZE {topPrizeFormatted}";

        OpeningIntroSubtitle = !string.IsNullOrWhiteSpace(cleanName)
            ? $"NOW PLAYING: {cleanName.ToUpperInvariant()}{topPrizeFragment}"
            : $"PICK YOUR PERSONAL CASE{topPrizeFragment}";

        string cleanHost = hostName?.Trim() ?? string.Empty;
        OpeningIntroHostLine = string.IsNullOrWhiteSpace(cleanHost) ? string.Empty : $"🎙️ HOSTED BY  {cleanHost}";
        ShowOpeningIntroHostLine = !string.IsNullOrWhiteSpace(OpeningIntroHostLine);

        // The id changes before visibility turns on, so listeners that react to visibility already
        // see the new id.
        OpeningIntroSequenceId++;
        IsOpeningIntroVisible = true;
        OpeningIntroStarted?.Invoke(this, EventArgs.Empty);
        // Audio state is synced with the intro marked visible before the intro sound starts.
        SyncAudioIfAvailable(sound);
        sound?.PlayOpeningIntro();
    }

    /// <summary>
    /// Smoothly fades out the opening intro overlay, then lets the live playing board resume.
    /// For a zero-duration fade it releases immediately so legacy/unit-test call sites keep
    /// deterministic behaviour.
    /// </summary>
    public void ReleaseOpeningIntro(IDealSoundService? sound = null, bool playChooseCaseCue = false)
    {
        // Does nothing if no intro is shown or a fade is already running, so repeated calls cannot
        // restart the fade.
        if (!IsOpeningIntroVisible || IsOpeningIntroFadingOut)
            return;

        int fadeMs = Math.Max(0, OpeningIntroFadeOutMs);
        if (fadeMs == 0)
        {
            CancelOpeningIntro(sound);
            // The choose-case cue plays only if the engine is in SelectContestantCase right now.
            if (playChooseCaseCue && _lastEngine?.Phase == GamePhase.SelectContestantCase)
                sound?.PlayChooseCase();
            SyncAudioIfAvailable(sound);
            return;
        }

        // Any earlier timer is cancelled before its replacement is stored in _introFadeCts.
        CancelIntroFadeTimer();
        IsOpeningIntroFadingOut = true;

        sound?.FadeOutOpeningIntro(fadeMs);
        OpeningIntroFadeOutStarted?.Invoke(this, fadeMs);

        // The completion is not awaited. Its token lets CancelOpeningIntro or a new
        // StartOpeningIntro stop it from hiding the intro.
        var cts = new CancellationTokenSource();
        _introFadeCts = cts;
        _ = CompleteOpeningIntroFadeAsync(fadeMs, sound, playChooseCaseCue, cts.Token);
    }

    /// <summary>
    /// Hides the intro at once, with no fade, and cancels any pending fade completion.
    /// OpeningIntroCancelled is raised only if the intro was visible, so calling twice raises it
    /// once.
    /// </summary>
    public void CancelOpeningIntro(IDealSoundService? sound = null)
    {
        CancelIntroFadeTimer();
        bool wasVisible = IsOpeningIntroVisible;
        IsOpeningIntroFadingOut = false;
        IsOpeningIntroVisible = false;
        sound?.StopOpeningIntro();
        SyncAudioIfAvailable(sound);

        if (wasVisible)
            OpeningIntroCancelled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any exception from Cancel is ignored. The source is then disposed and cleared, so calling
    /// this again does no harm.
    /// </summary>
    private void CancelIntroFadeTimer()
    {
        if (_introFadeCts != null)
        {
            try { _introFadeCts.Cancel(); } catch { }
            _introFadeCts.Dispose();
            _introFadeCts = null;
        }
    }

    /// <summary>
    /// Finishes a fade after fadeMs on the UI thread. The token is checked again inside the UI
    /// callback, because a cancel can arrive between the end of the delay and the dispatch.
    /// </summary>
    private async Task CompleteOpeningIntroFadeAsync(int fadeMs, IDealSoundService? sound, bool playChooseCaseCue, CancellationToken token)
    {
        try
        {
            await Task.Delay(fadeMs, token);
            RunOnUi(() =>
            {
                if (token.IsCancellationRequested) return;
                IsOpeningIntroFadingOut = false;
                IsOpeningIntroVisible = false;
                OpeningIntroCancelled?.Invoke(this, EventArgs.Empty);
                // The cue is checked against the engine phase when the fade ends, not when it
                // started.
                if (playChooseCaseCue && _lastEngine?.Phase == GamePhase.SelectContestantCase)
                    sound?.PlayChooseCase();
                SyncAudioIfAvailable(sound);
            });
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Does nothing before the first SyncFromEngine, because the engine phase is unknown until
    /// then.
    /// </summary>
    private void SyncAudioIfAvailable(IDealSoundService? sound)
    {
        if (sound != null && _lastEngine != null)
        {
            sound.SyncGameAudioState(_lastEngine.Phase, EffectiveScene, IsOpeningIntroVisible);
        }
    }

    /// <summary>
    /// Starts the reveal: sets the overlay text, marks the amount as pending on the board, raises
    /// CaseRevealStarted and plays the latch sound, then starts RunRevealTimelineAsync. Any reveal
    /// already running is cancelled first without a resync, because a resync follows below once the
    /// new pending state is in place.
    /// </summary>
    public void StartCaseReveal(CaseRevealEventArgs args, IDealSoundService? sound)
    {
        ArgumentNullException.ThrowIfNull(args);
        CancelCaseReveal(resyncBoard: false);

        // These are set before ResyncCachedState, so the board shows this amount as a pending
        // badge rather than an eliminated slot.
        _pendingEliminationAmount = args.Amount;
        _holdBoardForBadgeClear = true;

        RevealCaseNumber = args.CaseNumber;
        RevealFormattedAmount = CurrencyFormatter.Format(args.Amount, args.CurrencySymbol);
        RevealCustomLabel = args.CustomLabel?.Trim() ?? string.Empty;
        RevealHasCustomLabel = !string.IsNullOrWhiteSpace(RevealCustomLabel);
        RevealIsHighTier = args.Tier == PrizeTier.High;
        RevealIsContestantCase = args.IsContestantCase;

        // The checks run in priority order: contestant case, then top prize, then High tier, then
        // low. A contestant case that holds the top prize therefore shows the contestant mood.
        if (args.IsContestantCase)
        {
            RevealMoodText = "🏆 INSIDE YOUR CASE!";
            RevealAccentHex = "#FDE047";
            RevealGlowHex = "#D97706";
        }
        else if (args.IsTopPrize)
        {
            RevealMoodText = "💔 TOP PRIZE ELIMINATED!";
            RevealAccentHex = "#FCA5A5";
            RevealGlowHex = "#DC2626";
        }
        else if (args.Tier == PrizeTier.High)
        {
            RevealMoodText = "😬 OUCH! BIG MONEY GONE!";
            RevealAccentHex = "#FBBF24";
            RevealGlowHex = "#B45309";
        }
        else
        {
            RevealMoodText = "🎉 GREAT PICK! LOW VALUE GONE!";
            RevealAccentHex = "#6EE7B7";
            RevealGlowHex = "#2563EB";
        }

        RevealSequenceId++;
        IsRevealAnimationVisible = true;
        // The badge wait starts only when the overlay ends.
        IsAwaitingBadgeClear = false;
        // Read now for the banner text, and read again from settings when the overlay ends.
        IsManualBadgeClearMode = _lastSettings?.BadgeRemovalMode == BadgeRemovalMode.ManualByHost;

        PendingBadgeBannerTitle =
            $"✨ DOLLAR BADGE LIT ON BOARD: CASE #{args.CaseNumber}  →  {RevealFormattedAmount}" +
            (RevealHasCustomLabel ? $" ({RevealCustomLabel})" : string.Empty);
        // The board redraws with the pending badge, and an Auto scene is held on GameBoard.
        ResyncCachedState();

        CaseRevealStarted?.Invoke(this, args);
        sound?.PlayCaseLatch();

        // The timeline gets its own token, which CancelCaseReveal cancels.
        var cts = new CancellationTokenSource();
        _revealCts = cts;
        _ = RunRevealTimelineAsync(args, sound, cts.Token);
    }

    /// <summary>
    /// Removes the pending dollar badge immediately (manual host action).
    /// </summary>
    public bool ClearPendingBadgeNow()
    {
        // Returns false while the reveal overlay is still playing, because the badge cannot be
        // removed yet.
        if (IsRevealAnimationVisible)
            return false;

        // Ends a timeline that is waiting for the badge. TrySetResult returns false if that wait
        // has already finished or been cancelled.
        if (_pendingBadgeClearTcs != null)
            return _pendingBadgeClearTcs.TrySetResult(true);

        // An amount still pending with no wait in place is dropped by cancelling the reveal, which
        // also resyncs the board.
        if (_pendingEliminationAmount.HasValue)
        {
            CancelCaseReveal(resyncBoard: true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Public cancel. Always resyncs the board when a reveal was pending.
    /// </summary>
    public void CancelCaseReveal() => CancelCaseReveal(resyncBoard: true);

    /// <summary>
    /// Cancels the timeline and clears every piece of reveal state. CaseRevealCancelled is raised
    /// each time. The board is resynced only when requested and when something was actually
    /// pending.
    /// </summary>
    private void CancelCaseReveal(bool resyncBoard)
    {
        if (_revealCts != null)
        {
            try { _revealCts.Cancel(); } catch { }
            _revealCts.Dispose();
            _revealCts = null;
        }

        // Only the reference is dropped here. A timeline waiting on it ends through the token
        // registration inside RunRevealTimelineAsync.
        _pendingBadgeClearTcs = null;
        bool hadPendingReveal = _pendingEliminationAmount.HasValue || _holdBoardForBadgeClear;
        _pendingEliminationAmount = null;
        _holdBoardForBadgeClear = false;

        IsRevealAnimationVisible = false;
        IsAwaitingBadgeClear = false;
        CaseRevealCancelled?.Invoke(this, EventArgs.Empty);

        if (resyncBoard && hadPendingReveal)
            RunOnUi(ResyncCachedState);
    }

    /// <summary>
    /// Runs the action synchronously with Dispatcher.Invoke when called off the UI thread.
    /// Otherwise, including when there is no current Application, it calls the action directly.
    /// Callers rely on it having run by the time it returns.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.Invoke(action);
        else
            action();
    }

    /// <summary>
    /// Replays SyncFromEngine with the cached inputs and the current SceneOverride, so pending and
    /// hold changes reach every bound property.
    /// </summary>
    private void ResyncCachedState()
    {
        if (_lastEngine != null && _lastSettings != null)
        {
            SyncFromEngine(_lastEngine, _lastSettings, SceneOverride, _lastPreset);
        }
    }

    /// <summary>
    /// Reveal timeline. It plays the tier sound after RevealOpenSoundDelayMs, hides the overlay
    /// after RevealOverlayHoldMs, waits for the badge to clear, then resyncs the board. If a banker
    /// or proveout phase follows, it holds the board for PostBadgeClearSceneHoldMs and then resyncs
    /// again. With the defaults in auto mode: sound at 840 ms, overlay ends at 4090, badge clears
    /// at 6590, and a banker scene appears at 7490.
    /// </summary>
    private async Task RunRevealTimelineAsync(CaseRevealEventArgs args, IDealSoundService? sound, CancellationToken token)
    {
        try
        {
            await Task.Delay(Math.Max(0, RevealOpenSoundDelayMs), token);
            // The sound follows the same priority order as the mood text in StartCaseReveal.
            if (args.IsContestantCase) sound?.PlayGrandWinner();
            else if (args.IsTopPrize) sound?.PlayTopPrizeEliminated();
            else if (args.Tier == PrizeTier.High) sound?.PlayHighReveal();
            else sound?.PlayLowReveal();

            await Task.Delay(Math.Max(0, RevealOverlayHoldMs), token);

            // RunContinuationsAsynchronously keeps the rest of this timeline from running inside
            // ClearPendingBadgeNow's TrySetResult call.
            var clearTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored before the overlay hides, so a host click can complete it as soon as
            // ClearPendingBadgeNow stops refusing.
            _pendingBadgeClearTcs = clearTcs;

            // RunOnUi is synchronous, so manualMode is set inside the callback before it is read
            // below.
            bool manualMode = false;
            RunOnUi(() =>
            {
                if (!token.IsCancellationRequested)
                {
                    manualMode = _lastSettings?.BadgeRemovalMode == BadgeRemovalMode.ManualByHost;
                    IsManualBadgeClearMode = manualMode;
                    IsRevealAnimationVisible = false;
                    IsAwaitingBadgeClear = true;
                }
            });

            // Cancelling the token cancels the completion source. This matters in manual mode,
            // which has no timeout. The wait then throws OperationCanceledException, which is
            // caught at the end.
            using (token.Register(() => clearTcs.TrySetCanceled(token)))
            {
                if (manualMode)
                {
                    await clearTcs.Task;
                }
                else
                {
                    // The wait ends at whichever comes first, the delay or a manual clear. WhenAny
                    // does not throw on cancellation, so the check below stops a cancelled
                    // timeline here.
                    await Task.WhenAny(
                        Task.Delay(Math.Max(0, BadgeClearDelayMs), token),
                        clearTcs.Task);
                    token.ThrowIfCancellationRequested();
                }
            }

            // Cleared only if no newer reveal has stored its own completion source in the
            // meantime.
            if (ReferenceEquals(_pendingBadgeClearTcs, clearTcs))
                _pendingBadgeClearTcs = null;

            bool hasDeferredSceneTransition = false;
            RunOnUi(() =>
            {
                if (!token.IsCancellationRequested)
                {
                    IsAwaitingBadgeClear = false;
                    _pendingEliminationAmount = null;
                    // The scene change is deferred when this reveal triggered a banker call or
                    // proveout offer, or when the engine is already in such a phase. The hold then
                    // stays on so the board remains visible.
                    hasDeferredSceneTransition =
                        args.TriggeredBankerCall ||
                        args.TriggeredProveoutOffer ||
                        _lastEngine?.Phase is GamePhase.BankerCalling
                            or GamePhase.Proveout
                            or GamePhase.ProveoutOffer;
                    if (!hasDeferredSceneTransition)
                        _holdBoardForBadgeClear = false;

                    // _pendingEliminationAmount is now null, so the slot shows as eliminated.
                    ResyncCachedState();
                    SyncAudioIfAvailable(sound);
                    sound?.PlayCaseSelect();
                }
            });

            if (hasDeferredSceneTransition && !token.IsCancellationRequested)
            {
                // Second stage: after the pause, the hold is released and the scene moves on to
                // the banker or proveout view.
                await Task.Delay(Math.Max(0, PostBadgeClearSceneHoldMs), token);
                if (!token.IsCancellationRequested)
                {
                    RunOnUi(() =>
                    {
                        _holdBoardForBadgeClear = false;
                        ResyncCachedState();
                        SyncAudioIfAvailable(sound);
                    });
                    // The ring or offer sound plays after the scene has switched.
                    if (args.TriggeredBankerCall) sound?.PlayBankerRing();
                    else if (args.TriggeredProveoutOffer) sound?.PlayOfferReveal();
                }
            }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Copies the engine state into every bound property: branding, pre-game card, prize board,
    /// cases, banners, offers, proveout comparison, result texts and the resolved scene. It keeps
    /// the inputs for later resyncs. Reveal pending and hold state only shape the output here; the
    /// timeline is what changes them.
    /// </summary>
    public void SyncFromEngine(
        DealGameEngine engine,
        DealSettings settings,
        AudienceSceneMode sceneOverride,
        PrizeBoardPreset? selectedPreset = null)
    {
        _lastEngine = engine;
        _lastSettings = settings;
        _lastPreset = selectedPreset;

        // Returning to Ready or case selection drops any pending reveal state left from an earlier
        // game.
        if (engine.Phase is GamePhase.Ready or GamePhase.SelectContestantCase)
        {
            _pendingEliminationAmount = null;
            _holdBoardForBadgeClear = false;
        }

        SceneOverride = sceneOverride;
        IsBarrelStyle = settings.CaseVisualStyle == CaseVisualStyle.BourbonBarrel;
        IsBriefcaseStyle = !IsBarrelStyle;

        WelcomeTitle = string.IsNullOrWhiteSpace(settings.WelcomeTitle)
            ? "DEAL OR NO DEAL"
            : settings.WelcomeTitle;
        WelcomeSubtitle = string.IsNullOrWhiteSpace(settings.WelcomeSubtitle)
            ? "Pick Your Case • Beat The Banker"
            : settings.WelcomeSubtitle;

        IsVenueBrandingEnabled = settings.EnableVenueBranding;
        // A colour that fails validation falls back to the default accent.
        VenueBrandAccentHex = NormalizeHexColor(settings.VenueBrandColorHex, "#F59E0B");

        // A venue name in settings wins over the engine's, and either is trimmed.
        string resolvedVenue = !string.IsNullOrWhiteSpace(settings.VenueName)
            ? settings.VenueName.Trim()
            : engine.VenueName?.Trim() ?? string.Empty;

        if (IsVenueBrandingEnabled)
        {
            VenueName = resolvedVenue;
            VenueTagline = settings.VenueTagline?.Trim() ?? string.Empty;
            (BitmapImage? bitmap, string dataUri) = LoadCachedLogo(settings.VenueLogoPath);
            VenueLogoImage = bitmap;
            VenueLogoDataUri = dataUri;
        }
        else
        {
            VenueName = string.Empty;
            VenueTagline = string.Empty;
            VenueLogoImage = null;
            VenueLogoDataUri = string.Empty;
        }
        // Tagline and default footer are exclusive: the footer shows only when no venue tagline is
        // shown.
        ShowVenueLogo = IsVenueBrandingEnabled && VenueLogoImage != null;
        ShowBoardVenueTagline = IsVenueBrandingEnabled && !string.IsNullOrWhiteSpace(VenueTagline);
        ShowBoardDefaultFooter = !ShowBoardVenueTagline;
        ShowFinalResultVenueBrand = IsVenueBrandingEnabled && (!string.IsNullOrWhiteSpace(VenueName) || ShowVenueLogo);

        // The engine name is trimmed, and blank becomes empty, before casing.
        ContestantName = Selvavel.Shared.NameFormatting.ProperCase(engine.ContestantName?.Trim() ?? string.Empty);

        PreGameEditionBadge = string.IsNullOrWhiteSpace(settings.PreGameEditionBadge)
            ? "💼 LIVE GAME SHOW EDITION"
            : settings.PreGameEditionBadge.Trim();

        // Built from VenueName, which is empty when branding is off. The line also needs branding
        // and the ShowPreGameVenue setting to be shown.
        string preGameVenue = VenueName?.Trim() ?? string.Empty;
        PreGameVenueLine = string.IsNullOrWhiteSpace(preGameVenue)
            ? string.Empty
            : $"LIVE AT {preGameVenue.ToUpperInvariant()}";
        ShowPreGameVenueLine = IsVenueBrandingEnabled && settings.ShowPreGameVenue && !string.IsNullOrWhiteSpace(preGameVenue);

        // Host comes from settings, then the engine, then "Guest DJ". The host text is therefore
        // never blank, and its visibility depends only on ShowPreGameHosts.
        string preGameHost = !string.IsNullOrWhiteSpace(settings.HostName) ? settings.HostName.Trim() :
                             !string.IsNullOrWhiteSpace(engine.HostName) ? engine.HostName.Trim() : "Guest DJ";
        PreGameHostLine = $"HOSTED BY  {preGameHost}";
        ShowPreGameHostLine = settings.ShowPreGameHosts && !string.IsNullOrWhiteSpace(preGameHost);

        // The engine's top prize is used if positive, otherwise the preset's, otherwise 1,000,000.
        // The currency symbol comes from the same source.
        decimal resolvedTopPrize = engine.BoardTopPrize > 0 ? engine.BoardTopPrize : (selectedPreset?.TopPrize ?? 1000000m);
        string currencySymbol = engine.BoardTopPrize > 0 ? engine.CurrencySymbol : (selectedPreset?.CurrencySymbol ?? "$");

        PreGameTopPrizeLabel = string.IsNullOrWhiteSpace(settings.PreGameTopPrizeLabel)
            ? "TOP PRIZE"
            : settings.PreGameTopPrizeLabel.Trim().ToUpperInvariant();
        PreGameTopPrizeFormatted = CurrencyFormatter.Format(resolvedTopPrize, currencySymbol);
        ShowPreGameTopPrizeBlock = settings.ShowPreGameTopPrize && resolvedTopPrize > 0;

        PreGamePromoMessage = settings.PreGamePromoMessage?.Trim() ?? string.Empty;
        ShowPreGamePromoLine = !string.IsNullOrWhiteSpace(PreGamePromoMessage);

        ContestantCaseNumber = engine.ContestantCaseNumber;
        StagedCaseNumber = engine.StagedCaseNumber;
        FinalOtherCaseNumber = engine.FinalOtherCase?.CaseNumber;
        // Backdrop opacity is kept between 0 and 0.95.
        RevealBackdropOpacity = Math.Clamp(settings.RevealBackdropOpacity, 0.0, 0.95);

        int caseCount = engine.Cases.Count;
        // For example, 10 cases give 4 columns, 16 give 5, and 26 give 6.
        CaseGridColumns = caseCount switch { <= 12 => 4, <= 20 => 5, _ => 6 };

        // With an odd count, the extra slot goes to High. For example, 25 definitions give 12 low
        // slots and 13 high.
        int halfSlots = engine.PrizeSlotDefinitions.Count / 2;
        // Slot instances are kept when both halves already have the right size.
        bool skipRebuild = LowSlots.Count == halfSlots && HighSlots.Count == (engine.PrizeSlotDefinitions.Count - halfSlots);
        if (!skipRebuild)
        {
            LowSlots.Clear();
            HighSlots.Clear();
        }

        // Counts opened cases per amount, because amounts can repeat across cases.
        var openedAmounts = engine.Cases.Where(c => c.IsOpened)
            .GroupBy(c => c.Amount)
            .ToDictionary(g => g.Key, g => g.Count());

        // A pending reveal takes one opening off the count, so one matching slot shows the pending
        // badge instead of being eliminated. For example, 500 opened twice with 500 pending leaves
        // a count of 1: the first 500 slot is eliminated and the second is pending.
        if (_pendingEliminationAmount.HasValue &&
            openedAmounts.TryGetValue(_pendingEliminationAmount.Value, out int pendingCount) &&
            pendingCount > 0)
        {
            openedAmounts[_pendingEliminationAmount.Value] = pendingCount - 1;
        }

        var remainingCounts = new Dictionary<decimal, int>(openedAmounts);
        bool pendingBadgeAssigned = false;

        for (int i = 0; i < engine.PrizeSlotDefinitions.Count; i++)
        {
            var def = engine.PrizeSlotDefinitions[i];
            bool isEliminated = false;
            // Slots use up the counts in definition order, so earlier duplicate slots are
            // eliminated first.
            if (remainingCounts.TryGetValue(def.Amount, out var remaining) && remaining > 0)
            {
                isEliminated = true;
                remainingCounts[def.Amount] = remaining - 1;
            }

            bool isPending = false;
            // Only one slot gets the pending badge: the first slot with that amount that is not
            // eliminated.
            if (!isEliminated && !pendingBadgeAssigned &&
                _pendingEliminationAmount.HasValue &&
                _pendingEliminationAmount.Value == def.Amount)
            {
                isPending = true;
                pendingBadgeAssigned = true;
            }

            PrizeSlot slotTarget = skipRebuild
                ? (i < halfSlots ? LowSlots[i] : HighSlots[i - halfSlots])
                : new PrizeSlot();

            slotTarget.SortOrder = def.SortOrder;
            slotTarget.Amount = def.Amount;
            slotTarget.CustomLabel = def.CustomLabel;
            slotTarget.CurrencySymbol = engine.CurrencySymbol;
            // Tier comes from the slot's position in the list, not from the definition.
            slotTarget.Tier = i < halfSlots ? PrizeTier.Low : PrizeTier.High;
            slotTarget.IsEliminated = isEliminated;
            slotTarget.IsPendingElimination = isPending;
            // Every eliminated slot whose amount equals the last revealed amount is flagged,
            // including duplicates.
            slotTarget.IsJustRevealed = isEliminated && engine.LastRevealedAmount.HasValue && engine.LastRevealedAmount.Value == def.Amount;

            if (!skipRebuild)
            {
                if (i < halfSlots) LowSlots.Add(slotTarget);
                else HighSlots.Add(slotTarget);
            }
        }

        // Items are reused by index whenever the counts match, and every field is rewritten below.
        bool skipCasesRebuild = Cases.Count == engine.Cases.Count;
        if (!skipCasesRebuild) Cases.Clear();

        for (int i = 0; i < engine.Cases.Count; i++)
        {
            var c = engine.Cases[i];
            var targetItem = skipCasesRebuild ? Cases[i] : new BriefcaseItem();

            targetItem.CaseNumber = c.CaseNumber;
            targetItem.Amount = c.Amount;
            targetItem.CustomLabel = c.CustomLabel;
            targetItem.CurrencySymbol = engine.CurrencySymbol;
            targetItem.Tier = c.Tier;
            targetItem.IsOpened = c.IsOpened;
            targetItem.IsContestantCase = c.IsContestantCase;
            targetItem.IsStagedForReveal = engine.StagedCaseNumber == c.CaseNumber;
            // During FinalTwoDecision, each unopened case that is not the contestant's is flagged.
            targetItem.IsFinalOtherCase = engine.Phase == GamePhase.FinalTwoDecision && !c.IsOpened && !c.IsContestantCase;
            targetItem.OpenedInRound = c.OpenedInRound;

            if (!skipCasesRebuild) Cases.Add(targetItem);
        }

        string acceptedDealStr = engine.AcceptedDealAmount.HasValue
            ? CurrencyFormatter.FormatOffer(engine.AcceptedDealAmount.Value, engine.CurrencySymbol)
            : string.Empty;
        // Example: OpenCases in round 3 with one case left gives "ROUND 3  •  OPEN 1 CASE". While
        // the board is held, BankerCalling shows that the round is complete instead of the call.
        StatusBanner = engine.Phase switch
        {
            GamePhase.Ready => "READY TO PLAY",
            GamePhase.SelectContestantCase => "PICK YOUR PERSONAL CASE",
            GamePhase.OpenCases => $"ROUND {engine.CurrentRound}  •  OPEN {engine.CasesRemainingToOpenThisRound} {(engine.CasesRemainingToOpenThisRound == 1 ? "CASE" : "CASES")}",
            GamePhase.CaseStaged => $"OPENING CASE #{engine.StagedCaseNumber}...",
            GamePhase.BankerCalling => _holdBoardForBadgeClear
                ? $"ROUND {engine.CurrentRound} COMPLETE"
                : "INCOMING CALL FROM THE BANKER",
            GamePhase.BankerOffer => $"ROUND {engine.CurrentRound}  •  BANKER OFFER",
            GamePhase.FinalTwoDecision => "FINAL TWO CASES  •  KEEP OR SWAP?",
            GamePhase.Proveout => engine.UnopenedCasesCount == 1 ? $"PROVEOUT  •  OPEN YOUR CASE!  (DEAL TAKEN: {acceptedDealStr})" : $"PROVEOUT RD {engine.CurrentRound}  •  OPEN {engine.CasesRemainingToOpenThisRound} {(engine.CasesRemainingToOpenThisRound == 1 ? "CASE" : "CASES")}  •  DEAL TAKEN: {acceptedDealStr}",
            GamePhase.ProveoutOffer => "PROVEOUT  •  IF YOU HAD SAID 'NO DEAL'",
            GamePhase.GameOver => "GAME COMPLETE",
            _ => "DEAL OR NO DEAL"
        };

        LastRevealBanner = engine.LastRevealedCaseNumber.HasValue && engine.LastRevealedAmount.HasValue
            ? $"LAST OPENED: CASE #{engine.LastRevealedCaseNumber} → {CurrencyFormatter.Format(engine.LastRevealedAmount.Value, engine.CurrencySymbol)}"
            : string.Empty;

        FormattedBankerOffer = engine.CurrentBankerOffer.HasValue 
            ? CurrencyFormatter.FormatOffer(engine.CurrentBankerOffer.Value, engine.CurrencySymbol) 
            : CurrencyFormatter.FormatOffer(0m, engine.CurrencySymbol);
        BankerMessage = engine.CurrentBankerMessage;

        // Offers whose decision is "Pending" are left out, ignoring case. In ProveoutOffer, a
        // trailing "WHAT IF" entry is also dropped from the list.
        var decidedOffers = engine.OfferHistory.Where(o => !string.Equals(o.Decision, "Pending", StringComparison.OrdinalIgnoreCase)).ToList();
        if (engine.Phase == GamePhase.ProveoutOffer && decidedOffers.Count > 0 && string.Equals(decidedOffers[^1].Decision, "WHAT IF", StringComparison.OrdinalIgnoreCase))
        {
            decidedOffers.RemoveAt(decidedOffers.Count - 1);
        }
        // Offers tied at the maximum are all flagged as highest. No flag is set when only one
        // offer exists.
        decimal maxOfferAmount = decidedOffers.Count > 0 ? decidedOffers.Max(o => o.ActualAmount) : 0m;
        
        PreviousOffers.Clear();
        foreach (var offer in decidedOffers)
        {
            bool isDeal = string.Equals(offer.Decision, "DEAL", StringComparison.OrdinalIgnoreCase);
            bool isWhatIf = string.Equals(offer.Decision, "WHAT IF", StringComparison.OrdinalIgnoreCase);
            
            PreviousOffers.Add(new AudienceOfferBadge
            {
                RoundNumber = offer.RoundNumber,
                RoundLabel = isWhatIf ? $"RD {offer.RoundNumber} (IF)" : (isDeal ? $"RD {offer.RoundNumber} ✓" : $"RD {offer.RoundNumber}"),
                FormattedAmount = CurrencyFormatter.FormatOffer(offer.ActualAmount, engine.CurrencySymbol),
                Decision = offer.Decision,
                IsDealAccepted = isDeal,
                IsWhatIf = isWhatIf,
                IsHighestOffer = decidedOffers.Count > 1 && offer.ActualAmount == maxOfferAmount
            });
        }
        HasPreviousOffers = PreviousOffers.Count > 0;

        // The accepted deal is compared with the current offer. For example, a 40,000 deal against
        // a 55,000 offer gives a difference of 15,000 and the "higher than your deal" text.
        if (engine.AcceptedDealAmount.HasValue && engine.CurrentBankerOffer.HasValue)
        {
            decimal dealAmt = engine.AcceptedDealAmount.Value;
            decimal boardAmt = engine.CurrentBankerOffer.Value;
            decimal diff = boardAmt - dealAmt;

            ProveoutDealTakenText = $"DEAL ACCEPTED EARLIER: {CurrencyFormatter.FormatOffer(dealAmt, engine.CurrencySymbol)}";
            if (diff > 0)
            {
                ProveoutComparisonText = $"WOULD HAVE BEEN {CurrencyFormatter.FormatOffer(diff, engine.CurrencySymbol)} HIGHER THAN YOUR DEAL!";
                ProveoutComparisonColor = "#F87171";
            }
            else if (diff < 0)
            {
                ProveoutComparisonText = $"GREAT DEAL! YOU BEAT THIS OFFER BY {CurrencyFormatter.FormatOffer(Math.Abs(diff), engine.CurrencySymbol)}!";
                ProveoutComparisonColor = "#34D399";
            }
            else
            {
                ProveoutComparisonText = "EXACT SAME AMOUNT AS YOUR ACCEPTED DEAL!";
                ProveoutComparisonColor = "#FDE047";
            }
        }
        else
        {
            ProveoutDealTakenText = string.Empty;
            ProveoutComparisonText = string.Empty;
            ProveoutComparisonColor = "#FDE047";
        }

        // The staged banner needs both the CaseStaged phase and a staged case number.
        IsStagedBannerVisible = engine.Phase == GamePhase.CaseStaged && engine.StagedCaseNumber.HasValue;
        StagedBannerText = engine.StagedCaseNumber.HasValue
            ? $"OPENING CASE #{engine.StagedCaseNumber}..."
            : string.Empty;

        string congrats = string.IsNullOrWhiteSpace(ContestantName) ? "CONGRATULATIONS!" : $"CONGRATULATIONS, {ContestantName}!";
        ResultHeadline = engine.Outcome switch
        {
            GameOutcome.DealAccepted => $"DEAL ACCEPTED!  •  {congrats}",
            GameOutcome.NoDealSwappedCase => $"SWAPPED CASE!  •  {congrats}",
            GameOutcome.NoDealKeptCase => $"KEPT YOUR CASE!  •  {congrats}",
            _ => congrats
        };
        // A deal payout uses offer formatting, and other payouts use plain amount formatting. With
        // no payout, the text shows 0.
        FormattedFinalPayout = engine.FinalPayout.HasValue
            ? (engine.Outcome == GameOutcome.DealAccepted
                ? CurrencyFormatter.FormatOffer(engine.FinalPayout.Value, engine.CurrencySymbol)
                : CurrencyFormatter.Format(engine.FinalPayout.Value, engine.CurrencySymbol))
            : CurrencyFormatter.Format(0m, engine.CurrencySymbol);

        PhotoWinnerName = !string.IsNullOrWhiteSpace(ContestantName) ? ContestantName : "CONGRATULATIONS!";
        // Uses the final payout if there is one, otherwise the accepted deal, otherwise the zero
        // payout text.
        PhotoAmountWon = engine.FinalPayout.HasValue
            ? FormattedFinalPayout
            : engine.AcceptedDealAmount.HasValue
                ? CurrencyFormatter.FormatOffer(engine.AcceptedDealAmount.Value, engine.CurrencySymbol)
                : FormattedFinalPayout;
        PhotoHostLine = !string.IsNullOrWhiteSpace(preGameHost) ? $"🎙️ HOSTED BY  {preGameHost}" : string.Empty;
        ShowPhotoHostLine = !string.IsNullOrWhiteSpace(PhotoHostLine);

        // While the intro is visible, its subtitle and host line are rebuilt from synced data and
        // replace what StartOpeningIntro set. The host line uses the same fallback, so it is never
        // blank.
        if (IsOpeningIntroVisible)
        {
            string topPrizeFragment = ShowPreGameTopPrizeBlock && !string.IsNullOrWhiteSpace(PreGameTopPrizeFormatted)
                ? $"  •  TOP PRIZE {PreGameTopPrizeFormatted}"
                : string.Empty;

            OpeningIntroSubtitle = !string.IsNullOrWhiteSpace(ContestantName)
                ? $"NOW PLAYING: {ContestantName.ToUpperInvariant()}{topPrizeFragment}"
                : $"PICK YOUR PERSONAL CASE{topPrizeFragment}";
            OpeningIntroHostLine = PhotoHostLine;
            ShowOpeningIntroHostLine = ShowPhotoHostLine;
        }

        // For a deal, the payout is compared with the contestant's case once that case is opened.
        // For example, a 30,000 payout against a 10,000 case shows "beat the banker by" 20,000.
        if (engine.Outcome == GameOutcome.DealAccepted && engine.ContestantCase != null)
        {
            string caseLine = engine.ContestantCase.IsOpened
                ? $"Your Case #{engine.ContestantCase.CaseNumber} held {CurrencyFormatter.FormatWithLabel(engine.ContestantCase.Amount, engine.ContestantCase.CustomLabel, engine.CurrencySymbol)}"
                : $"Your Case #{engine.ContestantCase.CaseNumber} is still sealed!";
            if (engine.ContestantCase.IsOpened && engine.FinalPayout.HasValue)
            {
                decimal versus = engine.FinalPayout.Value - engine.ContestantCase.Amount;
                string versusText = versus > 0
                    ? $"YOU BEAT THE BANKER BY {CurrencyFormatter.FormatOffer(versus, engine.CurrencySymbol)}!"
                    : versus < 0
                        ? $"The Banker came out ahead by {CurrencyFormatter.FormatOffer(Math.Abs(versus), engine.CurrencySymbol)}."
                        : "An exact dead heat with the Banker!";
                ResultSubtext = $"{caseLine}\n{versusText}";
            }
            else
            {
                ResultSubtext = caseLine;
            }
        }
        else if (engine.ContestantCase != null)
        {
            ResultSubtext = engine.SwappedFinalCase
                ? $"You swapped away Case #{engine.ContestantCase.CaseNumber} ({CurrencyFormatter.Format(engine.ContestantCase.Amount, engine.CurrencySymbol)})!"
                : $"You trusted Case #{engine.ContestantCase.CaseNumber} all the way to the end!";
        }
        else
        {
            ResultSubtext = string.Empty;
        }

        // The scene is chosen in this order: an explicit override, then the badge hold, which
        // forces GameBoard, then the engine phase. Ready shows the title screen only when the
        // pre-game banner setting is on.
        AudienceSceneMode effective = sceneOverride != AudienceSceneMode.Auto ? sceneOverride :
                                     _holdBoardForBadgeClear ? AudienceSceneMode.GameBoard :
                                     engine.Phase switch
                                     {
                                         GamePhase.Ready => settings.ShowPreGameBanner ? AudienceSceneMode.TitleScreen : AudienceSceneMode.GameBoard,
                                         GamePhase.BankerCalling => AudienceSceneMode.BankerCalling,
                                         GamePhase.BankerOffer => AudienceSceneMode.BankerOffer,
                                         GamePhase.ProveoutOffer => AudienceSceneMode.ProveoutOffer,
                                         GamePhase.GameOver => AudienceSceneMode.FinalResult,
                                         _ => AudienceSceneMode.GameBoard
                                     };

        EffectiveScene = effective;

        // Kept to detect a change into the photo backdrop below.
        bool wasPhotoBackdropVisible = IsPhotoBackdropVisible;
        IsTitleScreenVisible = EffectiveScene == AudienceSceneMode.TitleScreen;
        IsContestantDrawVisible = EffectiveScene == AudienceSceneMode.ContestantDraw;
        IsBankerCallingVisible = EffectiveScene == AudienceSceneMode.BankerCalling;
        IsBankerOfferVisible = EffectiveScene == AudienceSceneMode.BankerOffer;
        IsProveoutOfferVisible = EffectiveScene == AudienceSceneMode.ProveoutOffer;
        // The final-two panel shows only on the game board during FinalTwoDecision.
        IsFinalTwoVisible = EffectiveScene == AudienceSceneMode.GameBoard && engine.Phase == GamePhase.FinalTwoDecision;
        IsFinalResultVisible = EffectiveScene == AudienceSceneMode.FinalResult;
        IsPhotoBackdropVisible = EffectiveScene == AudienceSceneMode.PhotoBackdrop;
        IsBlackoutVisible = EffectiveScene == AudienceSceneMode.Blackout;

        if (!wasPhotoBackdropVisible && IsPhotoBackdropVisible)
        {
            PhotoBackdropActivated?.Invoke(this, EventArgs.Empty);
        }

        RefreshJoinQrVisibility();
    }

    /// <summary>
    /// Updates the entry count and join portal data. The idle draw texts are reset only when the
    /// draw is neither spinning nor showing a winner, so a running animation is not overwritten.
    /// </summary>
    public void UpdateJoinPortalState(bool showQr, string applyUrl, BitmapImage? qrImage, int eligibleCount, string qrDataUri = "")
    {
        DrawApplicantCount = eligibleCount;
        DrawEntriesBadgeText = eligibleCount == 1
            ? "🎟️ 1 PLAYER ENTERED"
            : $"🎟️ {eligibleCount} PLAYERS ENTERED";
        // With showQr false, all three portal values are blanked, which hides both QR cards.
        JoinApplyUrl = showQr ? (applyUrl ?? string.Empty) : string.Empty;
        JoinQrImage = showQr ? qrImage : null;
        JoinQrDataUri = showQr ? (qrDataUri ?? string.Empty) : string.Empty;
        if (!IsDrawSpinning && !IsDrawWinnerSelected)
        {
            DrawStatusBadge = "🎟️ CONTESTANT DRAW";
            DrawPrevName = string.Empty;
            // With no entries, the idle screen asks people to scan instead of showing a count.
            DrawCurrentName = eligibleCount > 0 ? $"{eligibleCount} {(eligibleCount == 1 ? "PLAYER" : "PLAYERS")} ENTERED" : "SCAN TO ENTER!";
            DrawNextName = string.Empty;
            DrawThinkingPhaseText = "CONTESTANT SELECTION COMPUTER  •  STANDBY";
            DrawTelemetryText = eligibleCount > 0 ? $"POOL READY: {eligibleCount} VERIFIED ENTRIES" : "WAITING FOR CONTESTANT ENTRIES";
            DrawProgressPercent = 0;
            DrawBarrelTiltAngle = 0;
            DrawAccentHex = "#F59E0B";
            DrawSubtitle = showQr && !string.IsNullOrWhiteSpace(applyUrl)
                ? $"Scan the QR code or visit {applyUrl} on your phone to enter!"
                : "Give your name to the host to enter the Contestant Draw!";
        }

        RefreshJoinQrVisibility();
    }

    /// <summary>
    /// Draws one frame of the contestant draw. While spinning, visuals come from tickIndex alone.
    /// For example, tick 5 gives chase false, palette index 5, tilt -(10+2×4) = -18, and DrawBar1 =
    /// 18 + 115 mod 52 = 29.
    /// </summary>
    public void UpdateContestantDrawFrame(bool isSpinning, bool isWinnerSelected, string displayName, string subtitle, int eligibleCount, string prevName = "", string nextName = "", double progressPercent = 0, string phaseText = "", string telemetryText = "", int tickIndex = 0)
    {
        IsDrawSpinning = isSpinning;
        IsDrawWinnerSelected = isWinnerSelected;
        DrawApplicantCount = eligibleCount;
        DrawPrevName = isSpinning ? prevName : string.Empty;
        DrawCurrentName = displayName;
        DrawNextName = isSpinning ? nextName : string.Empty;
        DrawSubtitle = subtitle;
        // A selected winner always shows 100 percent. Otherwise progress is clamped between 0 and
        // 100.
        DrawProgressPercent = isWinnerSelected ? 100.0 : Math.Clamp(progressPercent, 0.0, 100.0);
        DrawThinkingPhaseText = phaseText;
        DrawTelemetryText = telemetryText;

        if (isSpinning)
        {
            DrawStatusBadge = "🤖 COMPUTER ANALYZING & SHUFFLING CONTESTANTS...";
            DrawChasePhase = (tickIndex % 2) == 0;
            DrawChasePhaseInverse = !DrawChasePhase;
            DrawAccentHex = ThinkingPalette[Math.Abs(tickIndex) % ThinkingPalette.Length];
            // The sign alternates with each tick, and the size cycles through 10, 14 and 18
            // degrees.
            DrawBarrelTiltAngle = (tickIndex % 2 == 0 ? 1.0 : -1.0) * (10.0 + (tickIndex % 3) * 4.0);
            DrawBar1 = 18.0 + (tickIndex * 23 % 52);
            DrawBar2 = 18.0 + (tickIndex * 37 + 11) % 52;
            DrawBar3 = 18.0 + (tickIndex * 19 + 29) % 52;
            DrawBar4 = 18.0 + (tickIndex * 43 + 7) % 52;
            DrawBar5 = 18.0 + (tickIndex * 31 + 17) % 52;
            DrawBar6 = 18.0 + (tickIndex * 29 + 3) % 52;
            DrawBar7 = 18.0 + (tickIndex * 41 + 23) % 52;
            DrawBar8 = 18.0 + (tickIndex * 17 + 31) % 52;
        }
        else if (isWinnerSelected)
        {
            DrawStatusBadge = "🏆 TARGET LOCKED — NEXT CONTESTANT!";
            DrawChasePhase = true;
            DrawChasePhaseInverse = true;
            DrawAccentHex = "#34D399";
            DrawBarrelTiltAngle = 0;
            DrawBar1 = DrawBar2 = DrawBar3 = DrawBar4 = DrawBar5 = DrawBar6 = DrawBar7 = DrawBar8 = 64.0;
        }
        else
        {
            DrawStatusBadge = "🎟️ CONTESTANT DRAW";
            DrawAccentHex = "#F59E0B";
            DrawBarrelTiltAngle = 0;
        }

        RefreshJoinQrVisibility();
    }

    /// <summary>
    /// The join card is public when a URL exists together with a QR image or data URI. The right
    /// barrel shows otherwise. The draw QR card is also hidden while spinning or once a winner is
    /// shown.
    /// </summary>
    private void RefreshJoinQrVisibility()
    {
        bool joinPublic = !string.IsNullOrWhiteSpace(JoinApplyUrl) &&
                          (JoinQrImage != null || !string.IsNullOrWhiteSpace(JoinQrDataUri));
        ShowJoinQrCard = joinPublic;
        ShowSymmetricRightBarrel = !joinPublic;
        ShowDrawQrCard = joinPublic && !IsDrawSpinning && !IsDrawWinnerSelected;
    }

    /// <summary>Loads the venue logo from disk as a frozen bitmap plus a base64 data URI.</summary>
    public static (BitmapImage? Bitmap, string DataUri) LoadVenueLogoAssets(string? logoPath)
    {
        // A blank path or a missing file gives no bitmap and an empty URI.
        if (string.IsNullOrWhiteSpace(logoPath))
            return (null, string.Empty);

        string path = logoPath.Trim();
        if (!File.Exists(path))
            return (null, string.Empty);

        try
        {
            byte[] fileBytes = File.ReadAllBytes(path);
            // Empty files and files over 8 MiB are rejected.
            if (fileBytes.Length == 0 || fileBytes.Length > 8 * 1024 * 1024)
                return (null, string.Empty);

            string extension = Path.GetExtension(path).ToLowerInvariant();
            // The MIME type comes only from the file extension, and unknown extensions are
            // labelled PNG.
            string mimeType = extension switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                _ => "image/png"
            };

            string dataUri = "data:" + mimeType + ";base64," +
                Convert.ToBase64String(fileBytes);

            // If decoding fails, the data URI is still returned with a null bitmap. A read
            // failure, caught by the outer handler, returns neither.
            BitmapImage? bitmap = null;
            try
            {
                using MemoryStream ms = new MemoryStream(fileBytes);
                BitmapImage decoded = new BitmapImage();
                decoded.BeginInit();
                // OnLoad reads the whole image before the stream is disposed. Freeze makes the
                // bitmap usable from other threads.
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.StreamSource = ms;
                decoded.EndInit();
                decoded.Freeze();
                bitmap = decoded;
            }
            catch
            {
                bitmap = null;
            }

            return (bitmap, dataUri);
        }
        catch
        {
            return (null, string.Empty);
        }
    }

    /// <summary>
    /// Returns cached logo assets while the path and last-write time are unchanged. A blank or
    /// missing path clears the cache.
    /// </summary>
    private (BitmapImage? Bitmap, string DataUri) LoadCachedLogo(string? logoPath)
    {
        string path = logoPath?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            _cachedLogoPath = string.Empty;
            _cachedLogoTicks = -1;
            _cachedLogoBitmap = null;
            _cachedLogoDataUri = string.Empty;
            return (null, string.Empty);
        }

        long lastWrite = File.GetLastWriteTimeUtc(path).Ticks;
        // A hit needs the same path, ignoring case, and the same last-write ticks. Saving over the
        // file therefore forces a reload.
        if (string.Equals(_cachedLogoPath, path, StringComparison.OrdinalIgnoreCase) &&
            _cachedLogoTicks == lastWrite)
        {
            return (_cachedLogoBitmap, _cachedLogoDataUri);
        }

        (BitmapImage? bitmap, string dataUri) = LoadVenueLogoAssets(path);
        _cachedLogoPath = path;
        _cachedLogoTicks = lastWrite;
        _cachedLogoBitmap = bitmap;
        _cachedLogoDataUri = dataUri;
        return (bitmap, dataUri);
    }

    /// <summary>
    /// Accepts '#' followed by 6 or 8 hex digits and returns it in upper case. For example, "
    /// #f59e0b " becomes "#F59E0B", while "#F59E0" or a value with no '#' gives the fallback.
    /// </summary>
    public static string NormalizeHexColor(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;

        string value = raw.Trim();
        if (value.Length is not (7 or 9) || value[0] != '#')
            return fallback;
        if (!value.Skip(1).All(Uri.IsHexDigit))
            return fallback;

        return value.ToUpperInvariant();
    }

    /// <summary>
    /// Flattens the current state into a broadcast payload. Pre-game fields are blanked when their
    /// Show flag is off, so receivers need no flags. Slots, cases and offers are copied into new
    /// lists, and a case's opened value is sent only once it is opened.
    /// </summary>
    public AudienceBroadcastPayload ToBroadcastPayload() => new()
    {
        EffectiveScene = EffectiveScene.ToString(),
        WelcomeTitle = WelcomeTitle,
        WelcomeSubtitle = WelcomeSubtitle,
        IsVenueBrandingEnabled = IsVenueBrandingEnabled,
        VenueName = VenueName,
        VenueTagline = VenueTagline,
        VenueLogoDataUri = VenueLogoDataUri,
        VenueBrandAccentHex = VenueBrandAccentHex,
        PreGameEditionBadge = PreGameEditionBadge,
        PreGameVenueLine = ShowPreGameVenueLine ? PreGameVenueLine : string.Empty,
        PreGameHostLine = ShowPreGameHostLine ? PreGameHostLine : string.Empty,
        PreGameTopPrizeLabel = ShowPreGameTopPrizeBlock ? PreGameTopPrizeLabel : string.Empty,
        PreGameTopPrizeFormatted = ShowPreGameTopPrizeBlock ? PreGameTopPrizeFormatted : string.Empty,
        PreGamePromoMessage = ShowPreGamePromoLine ? PreGamePromoMessage : string.Empty,
        ContestantName = ContestantName,
        StatusBanner = StatusBanner,
        LastRevealBanner = LastRevealBanner,
        ContestantCaseNumber = ContestantCaseNumber,
        FormattedBankerOffer = FormattedBankerOffer,
        BankerMessage = BankerMessage,
        ProveoutDealTakenText = ProveoutDealTakenText,
        ProveoutComparisonText = ProveoutComparisonText,
        ProveoutComparisonColor = ProveoutComparisonColor,
        ResultHeadline = ResultHeadline,
        FormattedFinalPayout = FormattedFinalPayout,
        ResultSubtext = ResultSubtext,
        RevealSequenceId = RevealSequenceId,
        IsRevealAnimationVisible = IsRevealAnimationVisible,
        RevealCaseNumber = RevealCaseNumber,
        RevealFormattedAmount = RevealFormattedAmount,
        RevealCustomLabel = RevealCustomLabel,
        RevealMoodText = RevealMoodText,
        RevealIsHighTier = RevealIsHighTier,
        RevealIsContestantCase = RevealIsContestantCase,
        RevealBackdropOpacity = RevealBackdropOpacity,
        OpeningIntroSequenceId = OpeningIntroSequenceId,
        IsOpeningIntroVisible = IsOpeningIntroVisible,
        IsOpeningIntroFadingOut = IsOpeningIntroFadingOut,
        OpeningIntroSubtitle = OpeningIntroSubtitle,
        OpeningIntroHostLine = OpeningIntroHostLine,
        PhotoWinnerName = PhotoWinnerName,
        PhotoAmountWon = PhotoAmountWon,
        PhotoHostLine = PhotoHostLine,
        IsBarrelStyle = IsBarrelStyle,
        IsDrawSpinning = IsDrawSpinning,
        IsDrawWinnerSelected = IsDrawWinnerSelected,
        DrawPrevName = DrawPrevName,
        DrawCurrentName = DrawCurrentName,
        DrawNextName = DrawNextName,
        DrawSubtitle = DrawSubtitle,
        DrawThinkingPhaseText = DrawThinkingPhaseText,
        DrawTelemetryText = DrawTelemetryText,
        DrawProgressPercent = DrawProgressPercent,
        DrawAccentHex = DrawAccentHex,
        DrawApplicantCount = DrawApplicantCount,
        JoinApplyUrl = JoinApplyUrl,
        JoinQrDataUri = JoinQrDataUri,
        LowSlots = LowSlots.Select(s => new BroadcastSlotDto
        {
            DisplayText = s.DisplayText,
            IsEliminated = s.IsEliminated,
            IsPendingElimination = s.IsPendingElimination
        }).ToList(),
        HighSlots = HighSlots.Select(s => new BroadcastSlotDto
        {
            DisplayText = s.DisplayText,
            IsEliminated = s.IsEliminated,
            IsPendingElimination = s.IsPendingElimination
        }).ToList(),
        Cases = Cases.Select(c => new BroadcastCaseDto
        {
            CaseNumber = c.CaseNumber,
            IsOpened = c.IsOpened,
            IsContestantCase = c.IsContestantCase,
            IsStaged = c.IsStagedForReveal,
            OpenedDisplay = c.IsOpened ? c.FormattedValue : string.Empty
        }).ToList(),
        PreviousOffers = PreviousOffers.Select(o => new BroadcastOfferDto
        {
            RoundLabel = o.RoundLabel,
            FormattedAmount = o.FormattedAmount,
            IsDealAccepted = o.IsDealAccepted,
            IsWhatIf = o.IsWhatIf,
            IsHighestOffer = o.IsHighestOffer
        }).ToList()
    };
}
