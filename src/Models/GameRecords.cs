/*
 * Plain serializable classes that carry a game session between the running game, saved records and
 * the history views. GameSnapshot holds the whole session state and nests three lists: one
 * CaseSnapshot per briefcase, one BankerOfferRecord per offer and one GameEventEntry per log row.
 * Cases and the staged or contestant case are linked by case number rather than by reference. Only
 * CaseSnapshot.Tier carries its own enum converter attribute, so any other enum handling depends
 * on the serializer options the caller supplies.
 */
using System.Text.Json.Serialization;

namespace DealOrNoDeal.Models;

/// <summary>Record of a single Banker offer after a board-clear round.</summary>
public class BankerOfferRecord
{
    public int RoundNumber { get; set; }
    public int CasesRemaining { get; set; }
    public decimal SuggestedAmount { get; set; }
    public decimal ActualAmount { get; set; }
    public decimal ExpectedValue { get; set; }
    public string BankerMessage { get; set; } = string.Empty;
    /// <summary>
    /// New records start with Decision set to "Pending" and a UTC timestamp taken when the object
    /// is constructed.
    /// </summary>
    public string Decision { get; set; } = "Pending";
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Each formatted string passes a fixed "$" symbol to FormatOffer, since this record has no
    /// currency field of its own.
    /// </summary>
    public string FormattedOffer => CurrencyFormatter.FormatOffer(ActualAmount, "$");
    public string FormattedSuggested => CurrencyFormatter.FormatOffer(SuggestedAmount, "$");
    public string FormattedEv => CurrencyFormatter.FormatOffer(ExpectedValue, "$");
}

/// <summary>One row in the event log attached to a session snapshot.</summary>
public class GameEventEntry
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public int RoundNumber { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Amount is nullable so an event without a money value can leave it null.
    /// </summary>
    public decimal? Amount { get; set; }

    /// <summary>
    /// The stored UTC time is converted to the machine's local zone and then shown as 24-hour
    /// hours, minutes and seconds.
    /// </summary>
    public string TimeDisplay => TimestampUtc.ToLocalTime().ToString("HH:mm:ss");
}

/// <summary>Serializable snapshot of one briefcase for save/resume.</summary>
public class CaseSnapshot
{
    public int CaseNumber { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// The converter writes the tier as its enum name text rather than its numeric value, and reads
    /// it back the same way.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PrizeTier Tier { get; set; }
    public bool IsOpened { get; set; }
    public bool IsContestantCase { get; set; }
    public int? OpenedInRound { get; set; }
    public string CustomLabel { get; set; } = string.Empty;
}

/// <summary>Full game session state for resume-after-close.</summary>
public class GameSnapshot
{
    public long? SavedGameId { get; set; }
    public long? PresetId { get; set; }
    public string PresetName { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = "$";
    public GamePhase Phase { get; set; }
    public GameOutcome Outcome { get; set; }
    public int CurrentRound { get; set; }
    public int CasesRemainingToOpenThisRound { get; set; }
    public string TelemetrySessionId { get; set; } = string.Empty;
    public string ContestantName { get; set; } = string.Empty;
    public string HostName { get; set; } = "Guest DJ";
    public bool EnableVenueBranding { get; set; } = true;
    public string VenueName { get; set; } = string.Empty;
    public string VenueTagline { get; set; } = string.Empty;
    public string VenueLogoPath { get; set; } = string.Empty;
    public string VenueBrandColorHex { get; set; } = "#F59E0B";
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// These two values are case numbers, so restoring them means matching each one against
    /// CaseNumber in Cases.
    /// </summary>
    public int? ContestantCaseNumber { get; set; }
    public int? StagedCaseNumber { get; set; }
    public decimal? CurrentBankerOffer { get; set; }
    public decimal? SuggestedBankerOffer { get; set; }
    public decimal? AcceptedDealAmount { get; set; }
    public decimal? FinalPayout { get; set; }
    public bool SwappedFinalCase { get; set; }
    public BankerPersonality BankerPersonality { get; set; } = BankerPersonality.Classic;
    public bool DramaticProveoutOffers { get; set; } = true;
    public string CurrentBankerMessage { get; set; } = string.Empty;
    public decimal? LastRevealedAmount { get; set; }
    public int? LastRevealedCaseNumber { get; set; }
    /// <summary>
    /// Each collection starts as an empty list rather than null, so a fresh snapshot can be filled
    /// in without a null check.
    /// </summary>
    public List<int> RoundSchedule { get; set; } = [];
    public List<PrizeSlotDefinition> PrizeSlots { get; set; } = [];
    public List<CaseSnapshot> Cases { get; set; } = [];
    public List<BankerOfferRecord> OfferHistory { get; set; } = [];
    public List<GameEventEntry> EventLog { get; set; } = [];
    /// <summary>
    /// The default is the construction time, and deserialization replaces it whenever the JSON
    /// contains the field.
    /// </summary>
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
}
