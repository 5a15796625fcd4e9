/*
 * Saved-session summaries, lifetime history totals, global preferences and monitor choices used by
 * the history, settings and display screens. SavedGameRecord keeps headline fields for listing a
 * session and stores the full GameSnapshot as JSON text in SnapshotJson for resuming. Its
 * read-only properties turn Outcome and the nullable amounts into display text through
 * CurrencyFormatter and show an em dash when a value is missing. DealSettings applies every
 * default when it is constructed, and DisplayMonitorItem raises change notifications only for its
 * two selection flags.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DealOrNoDeal.Models;

/// <summary>A saved game session — used for history and resume.</summary>
public class SavedGameRecord
{
    public long Id { get; set; }

    /// <summary>User-editable title.</summary>
    public string SaveTitle { get; set; } = string.Empty;

    public string ContestantName { get; set; } = string.Empty;

    /// <summary>Host/DJ running the show for this session.</summary>
    public string HostName { get; set; } = "Guest DJ";

    public bool EnableVenueBranding { get; set; } = true;
    public string VenueName { get; set; } = string.Empty;
    public string VenueTagline { get; set; } = string.Empty;
    public string VenueLogoPath { get; set; } = string.Empty;
    public string VenueBrandColorHex { get; set; } = "#F59E0B";

    public long? PresetId { get; set; }
    public string PresetName { get; set; } = string.Empty;

    /// <summary>Currency symbol stored with the preset at save time.</summary>
    public string CurrencySymbol { get; set; } = "$";

    public int CaseCount { get; set; }

    public GameOutcome Outcome { get; set; }

    public GamePhase CurrentPhase { get; set; }

    public int? ContestantCaseNumber { get; set; }
    public decimal? ContestantCaseValue { get; set; }

    public decimal? FinalPayout { get; set; }
    public decimal? HighestBankerOffer { get; set; }

    public int RoundsPlayed { get; set; }
    public int CasesOpenedCount { get; set; }

    public string Notes { get; set; } = string.Empty;

    /// <summary>Full <see cref="GameSnapshot"/> JSON used to resume in-progress sessions.</summary>
    public string SnapshotJson { get; set; } = string.Empty;

    public DateTime StartedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }

    /// <summary>
    /// IsInProgress and IsCompleted are not opposites: Abandoned, or any outcome not listed here,
    /// makes both false.
    /// </summary>
    public bool IsInProgress => Outcome == GameOutcome.InProgress;

    public bool IsCompleted =>
        Outcome is GameOutcome.DealAccepted or GameOutcome.NoDealKeptCase or GameOutcome.NoDealSwappedCase;

    /// <summary>
    /// Any outcome without its own label falls back to the enum name.
    /// </summary>
    public string OutcomeLabel => Outcome switch
    {
        GameOutcome.InProgress => "In Progress (Saved)",
        GameOutcome.DealAccepted => "DEAL Accepted",
        GameOutcome.NoDealKeptCase => "NO DEAL — Kept Case",
        GameOutcome.NoDealSwappedCase => "NO DEAL — Swapped Case",
        GameOutcome.Abandoned => "Abandoned",
        _ => Outcome.ToString()
    };

    /// <summary>
    /// A deal payout is formatted with FormatOffer, and a payout from any other outcome uses
    /// Format. This matches how the case value and the top offer are formatted below.
    /// </summary>
    public string FinalPayoutFormatted =>
        FinalPayout.HasValue
            ? Outcome == GameOutcome.DealAccepted
                ? CurrencyFormatter.FormatOffer(FinalPayout.Value, CurrencySymbol)
                : CurrencyFormatter.Format(FinalPayout.Value, CurrencySymbol)
            : "—";

    public string ContestantCaseValueFormatted =>
        ContestantCaseValue.HasValue
            ? CurrencyFormatter.Format(ContestantCaseValue.Value, CurrencySymbol)
            : "—";

    public string HighestOfferFormatted =>
        HighestBankerOffer.HasValue
            ? CurrencyFormatter.FormatOffer(HighestBankerOffer.Value, CurrencySymbol)
            : "—";

    /// <summary>Short line comparing the final payout to the contestant's case or the top offer.</summary>
    public string BeatTheBankerLabel
    {
        get
        {
            // Every comparison needs a completed game with both amounts, so a deal saved without a
            // contestant case value still shows an em dash.
            if (!IsCompleted || !FinalPayout.HasValue || !ContestantCaseValue.HasValue)
            {
                return "—";
            }

            if (Outcome == GameOutcome.DealAccepted)
            {
                // For example, a 40,000 deal against a 25,000 case gives delta 15,000 and "Beat
                // Banker". Against a 100,000 case, delta is -60,000, and Math.Abs makes the text
                // read "Left 60,000 on table" without a minus sign.
                var delta = FinalPayout.Value - ContestantCaseValue.Value;
                if (delta > 0)
                {
                    return $"Beat Banker (+{CurrencyFormatter.Format(delta, CurrencySymbol)})";
                }

                if (delta < 0)
                {
                    return $"Left {CurrencyFormatter.Format(Math.Abs(delta), CurrencySymbol)} on table";
                }

                return "Even Break";
            }

            // A no-deal game is judged against the best offer it turned down rather than against
            // the case value.
            if (HighestBankerOffer.HasValue)
            {
                var vsTop = FinalPayout.Value - HighestBankerOffer.Value;
                if (vsTop > 0)
                {
                    return $"Beat Top Offer (+{CurrencyFormatter.Format(vsTop, CurrencySymbol)})";
                }

                if (vsTop < 0)
                {
                    // Here vsTop is passed as a negative value, unlike the Math.Abs branch above,
                    // so how the sign appears depends on CurrencyFormatter.Format.
                    return $"Below Top Offer ({CurrencyFormatter.Format(vsTop, CurrencySymbol)})";
                }

                return "Matched Top Offer";
            }

            // This is reached only by a completed no-deal game with no recorded top offer.
            return "Played to End";
        }
    }

    /// <summary>
    /// The date comes from UpdatedUtc, not from the start or completion time, converted to local
    /// time. It shows an abbreviated month, the day and a four-digit year, then two spaces and a
    /// 12-hour time with an AM/PM designator.
    /// </summary>
    public string DateDisplay => UpdatedUtc.ToLocalTime().ToString("MMM d, yyyy  h:mm tt");
}

/// <summary>Lifetime stats shown on the History screen.</summary>
public class GameHistoryStats
{
    public int TotalCompletedGames { get; set; }
    public int InProgressSaves { get; set; }
    public int DealsTaken { get; set; }
    public int PlayedToEnd { get; set; }
    public decimal BiggestPayout { get; set; }
    public decimal TotalPayouts { get; set; }
    public decimal AveragePayout { get; set; }
    /// <summary>
    /// TopWinnerName defaults to an em dash so the history screen has text before any game has a
    /// winner.
    /// </summary>
    public string TopWinnerName { get; set; } = "—";
}

/// <summary>Global gameplay preferences surfaced on the Settings screen.</summary>
public class DealSettings
{
    public long ActivePresetId { get; set; }
    public CaseVisualStyle CaseVisualStyle { get; set; }
    public bool SuspenseRevealMode { get; set; }
    public BadgeRemovalMode BadgeRemovalMode { get; set; }
    public Lyracist.Shared.DisplayTarget PreferredCastTarget { get; set; }
    public bool AutoOpenAudienceDisplay { get; set; }
    /// <summary>
    /// The delay is measured in seconds as a double, so fractional values such as the 2.5 default
    /// are allowed.
    /// </summary>
    public double BadgeAutoRemoveSeconds { get; set; } = 2.5;
    public bool AllowSwapAtFinalTwo { get; set; } = true;
    public bool DramaticProveoutOffers { get; set; } = true;
    public bool AutoSaveInProgress { get; set; } = true;
    public string HostName { get; set; } = "Guest DJ";
    public bool EnableVenueBranding { get; set; } = true;
    public string VenueName { get; set; } = string.Empty;
    public string VenueTagline { get; set; } = string.Empty;
    public string VenueLogoPath { get; set; } = string.Empty;
    public string VenueBrandColorHex { get; set; } = "#F59E0B";
    public string WelcomeTitle { get; set; } = "DEAL OR NO DEAL";
    public string WelcomeSubtitle { get; set; } = "Pick Your Case • Beat The Banker";

    // ── Pre-Game “Place Bets” graphics (show this BEFORE cases are laid out) ──

    /// <summary>Master toggle for the whole pre-game graphic block.</summary>
    public bool ShowPreGameBanner { get; set; } = true;

    /// <summary>Edition badge text, e.g. “💼 LIVE GAME SHOW EDITION”.</summary>
    public string PreGameEditionBadge { get; set; } = "💼 LIVE GAME SHOW EDITION";

    /// <summary>Label above the prize amount, e.g. “TOP PRIZE”.</summary>
    public string PreGameTopPrizeLabel { get; set; } = "TOP PRIZE";

    /// <summary>Promo message shown on the pre-game graphic.</summary>
    public string PreGamePromoMessage { get; set; } =
        "Sign up with your host for a chance to open a Case & Beat The Banker!";

    public bool ShowPreGameTopPrize { get; set; } = true;
    public bool ShowPreGameHosts { get; set; } = true;
    public bool ShowPreGameVenue { get; set; } = true;
    public bool AllowPhoneSignIn { get; set; } = true;
    public BankerPersonality BankerPersonality { get; set; } = BankerPersonality.Classic;

    public bool EnableSoundEffects { get; set; } = true;
    public bool EnableBackgroundMusic { get; set; } = true;
    /// <summary>
    /// SoundVolume and RevealBackdropOpacity are fractions defaulting to 0.85 and 0.55, and this
    /// class enforces no range on either one.
    /// </summary>
    public double SoundVolume { get; set; } = 0.85;
    public double RevealBackdropOpacity { get; set; } = 0.55;
    public bool ShowExpectedValueToHost { get; set; } = true;
    public bool ShowCaseValuesOnProveout { get; set; } = true;

    /// <summary>
    /// Monitor choices are persisted as device name strings rather than as indexes.
    /// </summary>
    public List<string> SelectedMonitorDeviceNames { get; set; } = [];
    /// <summary>
    /// The port is a plain int, and this class does not check its range.
    /// </summary>
    public int WebCastPort { get; set; } = 8088;

    /// <summary>Check the update manifest on launch.</summary>
    public bool AutoCheckForUpdates { get; set; } = true;

    /// <summary>If non-empty, the startup check silently skips this exact version number.</summary>
    public string SkippedUpdateVersion { get; set; } = string.Empty;

    /// <summary>URL to the JSON update manifest.</summary>
    public string UpdateManifestUrl { get; set; } =
        "https://updates.example/downloads/dond-version.json";
}

/// <summary>One selectable display output for Audience / Dual Screen mode.</summary>
public partial class DisplayMonitorItem : ObservableObject
{
    /// <summary>
    /// Only IsSelected and IsProjecting get generated properties that raise change notifications.
    /// The plain properties below raise none, so a binding to DisplayLabel is not refreshed if they
    /// change after the item is displayed.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isProjecting;

    public int Index { get; set; }
    public bool IsPrimary { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Index is zero-based and shown one-based, so Index 0 on the primary 1920 by 1080 screen is
    /// labelled "Monitor 1 (Primary) — 1920×1080", followed by its device name in brackets.
    /// </summary>
    public string DisplayLabel =>
        $"Monitor {Index + 1}{(IsPrimary ? " (Primary)" : "")} — {Width}×{Height}  [{DeviceName}]";
}
