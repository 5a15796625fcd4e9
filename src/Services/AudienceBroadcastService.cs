/*
 * Holds the data objects sent to the audience portal. One flat payload carries display-ready
 * strings, flags and numbers for every scene, plus lists of slot, case and offer entries. Amounts
 * arrive already formatted as text, so the receiver does no currency or culture work. On a freshly
 * built payload, each string and list property starts non-null, and strings default to empty or to
 * a fixed fallback.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using DealOrNoDeal.Models;
using Selvavel.Shared;

namespace DealOrNoDeal.Services
{
    /// <summary>Payload pushed to connected audience portal over WebSocket.</summary>
    public class AudienceBroadcastPayload
    {
        /// <summary>
        /// The scene is sent as a plain string name, with "TitleScreen" as the default.
        /// </summary>
        public string EffectiveScene { get; set; } = "TitleScreen";
        public string WelcomeTitle { get; set; } = "DEAL OR NO DEAL";
        public string WelcomeSubtitle { get; set; } = string.Empty;
        public bool IsVenueBrandingEnabled { get; set; } = true;
        public string VenueName { get; set; } = string.Empty;
        public string VenueTagline { get; set; } = string.Empty;
        public string VenueLogoDataUri { get; set; } = string.Empty;
        /// <summary>
        /// Hex colour text. It defaults to the same value as DrawAccentHex.
        /// </summary>
        public string VenueBrandAccentHex { get; set; } = "#F59E0B";
        public string PreGameEditionBadge { get; set; } = string.Empty;
        public string PreGameVenueLine { get; set; } = string.Empty;
        public string PreGameHostLine { get; set; } = string.Empty;
        public string PreGameTopPrizeLabel { get; set; } = string.Empty;
        /// <summary>
        /// Holds the top prize as ready-made text, separate from its label in PreGameTopPrizeLabel.
        /// </summary>
        public string PreGameTopPrizeFormatted { get; set; } = string.Empty;
        public string PreGamePromoMessage { get; set; } = string.Empty;
        public string ContestantName { get; set; } = string.Empty;
        public string StatusBanner { get; set; } = string.Empty;
        /// <summary>
        /// Holds banner text, already composed for direct display.
        /// </summary>
        public string LastRevealBanner { get; set; } = string.Empty;
        /// <summary>Offer only — formatted amount (e.g. "$1,795").</summary>
        public string FormattedBankerOffer { get; set; } = string.Empty;
        /// <summary>
        /// Accompanying text shown alongside FormattedBankerOffer.
        /// </summary>
        public string BankerMessage { get; set; } = string.Empty;
        public string ProveoutDealTakenText { get; set; } = string.Empty;
        public string ProveoutComparisonText { get; set; } = string.Empty;
        /// <summary>
        /// Hex colour for the comparison text, with "#FDE047" as the default.
        /// </summary>
        public string ProveoutComparisonColor { get; set; } = "#FDE047";
        public string ResultHeadline { get; set; } = string.Empty;
        /// <summary>
        /// Ready-formatted payout text, shown with the headline and subtext above and below.
        /// </summary>
        public string FormattedFinalPayout { get; set; } = string.Empty;
        public string ResultSubtext { get; set; } = string.Empty;
        /// <summary>Special Reveal Animation — synced sequence data.</summary>
        public int RevealSequenceId { get; set; }
        /// <summary>
        /// The reveal fields down to RevealBackdropOpacity describe one case reveal. Each is a
        /// snapshot value, not a command.
        /// </summary>
        public bool IsRevealAnimationVisible { get; set; }
        public int RevealCaseNumber { get; set; }
        public string RevealFormattedAmount { get; set; } = string.Empty;
        public string RevealCustomLabel { get; set; } = string.Empty;
        /// <summary>
        /// Separate flags let the portal style a high-tier reveal and a contestant's own case
        /// differently.
        /// </summary>
        public bool RevealIsHighTier { get; set; }
        public bool RevealIsContestantCase { get; set; }
        public string RevealMoodText { get; set; } = string.Empty;
        /// <summary>
        /// Starts at 0.55 unless the sender overrides it.
        /// </summary>
        public double RevealBackdropOpacity { get; set; } = 0.55;
        /// <summary>Cinematic opening intro sequence.</summary>
        public int OpeningIntroSequenceId { get; set; }
        /// <summary>
        /// Visibility and fading-out are two separate flags, so the intro can be shown while it
        /// fades.
        /// </summary>
        public bool IsOpeningIntroVisible { get; set; }
        public bool IsOpeningIntroFadingOut { get; set; }
        public string OpeningIntroSubtitle { get; set; } = string.Empty;
        public string OpeningIntroHostLine { get; set; } = string.Empty;
        /// <summary>Photo finish / Pull A Name.</summary>
        public string PhotoWinnerName { get; set; } = string.Empty;
        /// <summary>
        /// Holds the amount as preformatted text, like the other amount fields.
        /// </summary>
        public string PhotoAmountWon { get; set; } = string.Empty;
        public string PhotoHostLine { get; set; } = string.Empty;
        /// <summary>Cinematic Pull A Name choreography.</summary>
        public string DrawPrevName { get; set; } = string.Empty;
        /// <summary>
        /// Previous, current and next names let the receiver show neighbours around the highlighted
        /// name.
        /// </summary>
        public string DrawCurrentName { get; set; } = string.Empty;
        public string DrawNextName { get; set; } = string.Empty;
        public string DrawSubtitle { get; set; } = string.Empty;
        public string DrawThinkingPhaseText { get; set; } = string.Empty;
        public string DrawTelemetryText { get; set; } = string.Empty;
        public string DrawAccentHex { get; set; } = "#F59E0B";
        /// <summary>
        /// Spinning and winner-selected are independent booleans, and both default to false.
        /// </summary>
        public bool IsDrawSpinning { get; set; }
        public bool IsDrawWinnerSelected { get; set; }
        /// <summary>
        /// A double with no range enforced here. It defaults to 0.
        /// </summary>
        public double DrawProgressPercent { get; set; }
        public int DrawApplicantCount { get; set; }
        /// <summary>Self-serve portal URL.</summary>
        public string JoinApplyUrl { get; set; } = string.Empty;
        /// <summary>PNG data URI encoding the portal URL for audience QR scan.</summary>
        public string JoinQrDataUri { get; set; } = string.Empty;
        /// <summary>
        /// A plain flag that switches the portal's presentation style. It defaults to false.
        /// </summary>
        public bool IsBarrelStyle { get; set; }
        /// <summary>
        /// Nullable, so a payload can carry no contestant case. A new payload leaves it null.
        /// </summary>
        public int? ContestantCaseNumber { get; set; }
        /// <summary>
        /// The board is split into two lists. Each entry carries only display text and elimination
        /// flags.
        /// </summary>
        public System.Collections.Generic.List<BroadcastSlotDto> LowSlots { get; set; } = new();
        public System.Collections.Generic.List<BroadcastSlotDto> HighSlots { get; set; } = new();
        public System.Collections.Generic.List<BroadcastCaseDto> Cases { get; set; } = new();
        /// <summary>
        /// Earlier offers in list order, each with its own display flags.
        /// </summary>
        public System.Collections.Generic.List<BroadcastOfferDto> PreviousOffers { get; set; } = new();
    }

    /// <summary>
    /// One past offer. The three flags are independent, so an entry can carry any combination.
    /// </summary>
    public class BroadcastOfferDto
    {
        public string FormattedAmount { get; set; } = string.Empty;
        public string RoundLabel { get; set; } = string.Empty;
        public bool IsDealAccepted { get; set; }
        public bool IsWhatIf { get; set; }
        public bool IsHighestOffer { get; set; }
    }

    /// <summary>
    /// One board slot as text plus two state flags. Pending and eliminated are sent separately.
    /// </summary>
    public class BroadcastSlotDto
    {
        public string DisplayText { get; set; } = string.Empty;
        public bool IsEliminated { get; set; }
        public bool IsPendingElimination { get; set; }
    }

    /// <summary>
    /// One numbered case. OpenedDisplay holds the text shown for it, and the other flags mark its
    /// role.
    /// </summary>
    public class BroadcastCaseDto
    {
        public int CaseNumber { get; set; }
        public bool IsOpened { get; set; }
        public string OpenedDisplay { get; set; } = string.Empty;
        public bool IsContestantCase { get; set; }
        public bool IsStaged { get; set; }
    }
}
