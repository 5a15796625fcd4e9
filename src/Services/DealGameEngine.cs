/*
 * Runs a single Deal or No Deal game as a phase-driven state machine. StartNewGame sorts the prize
 * slots, tags them Low or High and assigns them to numbered cases, either from a manual mapping or
 * by a shuffle. The selected case moves the game from SelectContestantCase to OpenCases.
 * InteractWithCase and OpenCaseImmediate open cases until a round ends or two cases remain, which
 * moves the game to BankerCalling. PresentBankerOffer, AcceptDeal, RejectDeal and ResolveFinalTwo
 * settle the game, and Proveout replays offers after a deal. Most actions push a JSON snapshot
 * onto a bounded undo stack before they change anything, and they raise StateChanged, plus
 * CaseOpened on reveals, when they finish.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DealOrNoDeal.Models;
using Selvavel.Shared;

namespace DealOrNoDeal.Services;

/// <summary>
/// Core game state machine for a full or reduced Deal or No Deal playthrough.
/// </summary>
public sealed class DealGameEngine
{
    /// <summary>
    /// Cap on stored undo snapshots. PushUndo discards the oldest entry once a push takes the stack
    /// past 50.
    /// </summary>
    private const int MaxUndoDepth = 50;

    /// <summary>
    /// One serializer configuration shared by undo, saved-game JSON and DeserializeSnapshot. Enums
    /// are written as names, and property matching ignores case, so snapshots round-trip with the
    /// same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Optional sound cues. Every call goes through ?., so a null service just makes the engine
    /// silent.
    /// </summary>
    private readonly IDealSoundService? _sound;
    /// <summary>
    /// Undo history as serialized JSON strings with the newest on top. Later edits to the live
    /// CaseSnapshot objects cannot alter a stored state because each entry is text.
    /// </summary>
    private readonly Stack<string> _undoStack = new();

    public DealGameEngine(IDealSoundService? sound = null)
    {
        _sound = sound;
    }

    /// <summary>
    /// Raised at the end of successful game actions and after Undo or RestoreFromSnapshot. Failed
    /// calls return false without raising it, and a direct call to PrepareBankerOfferCalculation
    /// does not raise it either.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>Raised when a case is opened. Used by the unified host display to show the case card animation.</summary>
    public event EventHandler<CaseRevealEventArgs>? CaseOpened;

    #region Persistence / telemetry identifiers

    /// <summary>Stamped into every saved snapshot.</summary>
    public string TelemetrySessionId { get; private set; } = string.Empty;
    /// <summary>
    /// Set by the caller after persisting. StartNewGame resets it to null, and BuildSavedGameRecord
    /// writes 0 while it is still null.
    /// </summary>
    public long? SavedGameId { get; set; }
    /// <summary>
    /// Null when the preset's Id is zero or negative.
    /// </summary>
    public long? PresetId { get; private set; }
    public string PresetName { get; private set; } = string.Empty;
    #endregion

    #region Contestant / session identity

    /// <summary>
    /// Falls back to "$" whenever a preset or snapshot supplies a blank symbol.
    /// </summary>
    public string CurrencySymbol { get; private set; } = "$";
    public string ContestantName { get; set; } = string.Empty;
    /// <summary>
    /// Default used when StartNewGame receives a blank host name.
    /// </summary>
    public string HostName { get; set; } = "Guest DJ";
    public string VenueName { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Only matters after a deal, during Proveout or ProveoutOffer, where it enables the dramatic
    /// boost passed to BankerEngine.CalculateOffer.
    /// </summary>
    public bool DramaticProveoutOffers { get; set; } = true;

    /// <summary>
    /// The Banker uses the Mulligan algorithm on the official TV show board presets.
    /// When the active preset is a TV show, every read of <see cref="BankerPersonality"/> returns
    /// <see cref="BankerPersonality.Mulligan"/> regardless of what was stored — the
    /// host's chosen persona still powers non-TV-show games.
    /// </summary>
    public bool IsMulliganAlgorithmLocked => BankerEngine.IsMulliganPreset(PresetName);

    /// <summary>
    /// Stored persona. The public property may override it on locked boards and never lets it hold
    /// Mulligan otherwise.
    /// </summary>
    private BankerPersonality _bankerPersonality = BankerPersonality.Classic;

    /// <summary>
    /// Effective Banker persona. On Mulligan-locked TV show boards this always
    /// returns <see cref="BankerPersonality.Mulligan"/>; otherwise it returns the
    /// stored personality.
    /// </summary>
    public BankerPersonality BankerPersonality
    {
        // The lock is re-evaluated against PresetName on each read, so changing the preset changes
        // the effective persona without touching the field.
        get => IsMulliganAlgorithmLocked
            ? BankerPersonality.Mulligan
            : _bankerPersonality;
        // On a locked board Mulligan is stored whatever is assigned. Elsewhere a request for
        // Mulligan is stored as Normal, so Mulligan can come only from the preset. For example,
        // restoring a non-TV snapshot that says Mulligan yields Normal.
        set => _bankerPersonality = IsMulliganAlgorithmLocked
            ? BankerPersonality.Mulligan
            : value == BankerPersonality.Mulligan
                ? BankerPersonality.Normal
                : value;
    }

    #endregion

    #region Board / round configuration

    /// <summary>
    /// Entry i is the number of picks for round i + 1. GetPicksForRound uses 1 for rounds beyond
    /// the list and clamps every value to the cases actually left.
    /// </summary>
    public List<int> RoundSchedule { get; private set; } = new();
    /// <summary>
    /// Kept in ascending amount order, with SortOrder equal to the position. StartNewGame relies on
    /// this order for tiering and for the manual-mapping fallback.
    /// </summary>
    public List<PrizeSlotDefinition> PrizeSlotDefinitions { get; private set; } = new();

    /// <summary>
    /// Rerolled in OpenCaseImmediate for each opened case and fed to the Banker calculation.
    /// </summary>
    public double WildcardMultiplier { get; private set; } = BankerEngine.RollWildcardMultiplier();

    #endregion

    /// <summary>
    /// Overwritten by each Banker calculation, and by a custom message when an offer is presented.
    /// </summary>
    public string CurrentBankerMessage { get; private set; } = string.Empty;

    #region Current game snapshot

    /// <summary>
    /// Reset on each new game and restored from snapshots. It is also used for the legacy telemetry
    /// id.
    /// </summary>
    public DateTime StartedUtc { get; private set; } = DateTime.UtcNow;
    /// <summary>
    /// Drives which actions are accepted: each public method checks Phase first and returns false
    /// when it does not match.
    /// </summary>
    public GamePhase Phase { get; private set; } = GamePhase.Idle;
    public GameOutcome Outcome { get; private set; } = GameOutcome.InProgress;

    /// <summary>
    /// 1-based. Incremented by RejectDeal, StartProveout and ContinueProveout, and stamped onto
    /// opened cases and log events.
    /// </summary>
    public int CurrentRound { get; private set; } = 1;
    /// <summary>
    /// Decremented by OpenCaseImmediate and floored at zero. Reaching zero while more than two
    /// cases remain ends the round with a Banker call.
    /// </summary>
    public int CasesRemainingToOpenThisRound { get; private set; }

    /// <summary>
    /// Numbered 1 to N, each carrying one prize slot's amount, label and tier.
    /// </summary>
    public List<CaseSnapshot> Cases { get; private set; } = new();
    /// <summary>
    /// The Decision field takes the string values "Pending", "DEAL", "NO DEAL" and "WHAT IF". Offer
    /// methods look records up by these exact strings.
    /// </summary>
    public List<BankerOfferRecord> OfferHistory { get; private set; } = new();
    /// <summary>
    /// Newest entry first, because AddEvent inserts at index 0.
    /// </summary>
    public List<GameEventEntry> EventLog { get; private set; } = new();
    /// <summary>
    /// Null until SelectContestantCase succeeds.
    /// </summary>
    public int? ContestantCaseNumber { get; private set; }
    /// <summary>
    /// Set only while a case is staged for a suspense reveal, and cleared when a case opens or the
    /// stage is cancelled.
    /// </summary>
    public int? StagedCaseNumber { get; private set; }

    /// <summary>
    /// Also set by PrepareBankerOfferCalculation, so it can hold a suggestion before any offer has
    /// been presented.
    /// </summary>
    public decimal? CurrentBankerOffer { get; private set; }
    /// <summary>
    /// Null until the Banker has been calculated for this game. PresentBankerOffer uses null to
    /// decide whether to calculate first.
    /// </summary>
    public decimal? SuggestedBankerOffer { get; private set; }
    /// <summary>
    /// Average of the unopened amounts. RecalculateExpectedValue rounds it to cents, while a Banker
    /// calculation replaces it with BankerEngine's own value.
    /// </summary>
    public decimal CurrentExpectedValue { get; private set; }
    /// <summary>
    /// Set only by AcceptDeal, and it equals FinalPayout in that case.
    /// </summary>
    public decimal? AcceptedDealAmount { get; private set; }
    /// <summary>
    /// Set by AcceptDeal or by the final-two resolution, and null while the game is still open.
    /// </summary>
    public decimal? FinalPayout { get; private set; }
    /// <summary>
    /// Set from the contestant's choice in the final two.
    /// </summary>
    public bool SwappedFinalCase { get; private set; }

    /// <summary>The last dollar amount revealed (used by Banker pacing). Null at game start.</summary>
    public decimal? LastRevealedAmount { get; private set; }

    /// <summary>The slot number of the most recently-opened case. Null when no case has been opened yet.</summary>
    public int? LastRevealedCaseNumber { get; private set; }

    /// <summary>Highest prize for "Banked vs Max" display when a deal beats the sheet top.</summary>
    public decimal BoardTopPrize =>
        PrizeSlotDefinitions.Count > 0 ? PrizeSlotDefinitions.Max(s => s.Amount) : 0m;
    /// <summary>
    /// True while at least one snapshot is stacked. StartNewGame and RestoreFromSnapshot empty the
    /// stack.
    /// </summary>
    public bool CanUndo => _undoStack.Count > 0;

    /// <summary>
    /// Both counts include the contestant's own case.
    /// </summary>
    public int UnopenedCasesCount => Cases.Count(c => !c.IsOpened);
    public int OpenedCasesCount => Cases.Count(c => c.IsOpened);

    /// <summary>
    /// Looked up by number on each access, so it follows whatever Cases list is current after an
    /// undo or restore.
    /// </summary>
    public CaseSnapshot? ContestantCase =>
        ContestantCaseNumber.HasValue ? Cases.FirstOrDefault(c => c.CaseNumber == ContestantCaseNumber.Value) : null;

    public CaseSnapshot? StagedCase =>
        StagedCaseNumber.HasValue ? Cases.FirstOrDefault(c => c.CaseNumber == StagedCaseNumber.Value) : null;

    /// <summary>
    /// First unopened case that is not the contestant's. It identifies the swap partner when
    /// exactly one such case remains.
    /// </summary>
    public CaseSnapshot? FinalOtherCase =>
        Cases.FirstOrDefault(c => !c.IsOpened && !c.IsContestantCase);

    /// <summary>Lowest amount still in an unopened case — the Banker will not offer less.</summary>
    public decimal MinRemainingAmount => Cases.Where(c => !c.IsOpened)
        .Select(c => c.Amount)
        .DefaultIfEmpty(0m)
        .Min();

    /// <summary>
    /// Expected value of the round the player is currently standing in —
    /// average of remaining cases plus every case opened in or after the
    /// current round. Falls back to <see cref="CurrentExpectedValue"/> when
    /// no such case exists.
    /// </summary>
    public decimal RoundStartExpectedValue
    {
        // Cases opened in the current round or later still count, so the value reflects the board
        // as it stood when this round began.
        get
        {
            // Guards against a zero or negative round from a restored snapshot.
            int round = Math.Max(1, CurrentRound);
            // Unopened cases have no OpenedInRound, and the ?? makes them pass the test. Example:
            // in round 2 with {1, 100, 1000} unopened and 10 opened in round 2, the result is
            // (1+100+1000+10)/4 = 277.75, unrounded.
            var amounts = Cases
                .Where(c => !c.IsOpened || (c.OpenedInRound ?? round) >= round)
                .Select(c => c.Amount)
                .ToList();
            // An empty result is only possible with no cases at all.
            return amounts.Count > 0 ? amounts.Average() : CurrentExpectedValue;
        }
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Resets every game field for a fresh board. It throws on a null preset or on fewer than four
    /// slots, and it clears undo so the new game cannot be undone back into the previous one.
    /// </summary>
    public void StartNewGame(
        PrizeBoardPreset preset,
        string contestantName,
        string hostName,
        string venueName,
        BankerPersonality personality = BankerPersonality.Classic,
        Dictionary<int, decimal>? manualCaseAmounts = null)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // Boards smaller than four slots are rejected before any state is touched, so a failed
        // call leaves the previous game intact.
        if (preset.Slots.Count < 4)
        {
            throw new ArgumentException("A Deal or No Deal board requires at least 4 prize slots.", nameof(preset));
        }

        // The undo history of the previous game must not survive into this one.
        _undoStack.Clear();
        SavedGameId = null;

        // The 15-character UTC timestamp, an underscore and the GUID's hex digits are cut to 24
        // characters, which leaves the timestamp plus the first 8 GUID characters.
        TelemetrySessionId = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}".Substring(0, 24);

        // A non-positive preset Id is treated as unsaved and stored as null.
        PresetId = preset.Id > 0 ? preset.Id : null;
        PresetName = preset.Name;
        CurrencySymbol = string.IsNullOrWhiteSpace(preset.CurrencySymbol) ? "$" : preset.CurrencySymbol.Trim();
        // The contestant name is trimmed and proper-cased, and null becomes an empty string.
        ContestantName = NameFormatting.ProperCase(contestantName?.Trim() ?? string.Empty);
        HostName = string.IsNullOrWhiteSpace(hostName) ? "Guest DJ" : hostName.Trim();
        VenueName = venueName?.Trim() ?? string.Empty;
        Notes = string.Empty;
        // Must come after PresetName is set so that the Mulligan lock in the setter sees the new
        // preset.
        BankerPersonality = personality;

        // Ascending sort, so index 0 is the smallest prize. OrderBy is stable, so equal amounts
        // keep the preset's order.
        PrizeSlotDefinitions = preset.Slots
            .OrderBy(s => s.Amount)
            .Select((s, idx) => new PrizeSlotDefinition
            {
                SortOrder = idx,
                Amount = s.Amount,
                CustomLabel = s.CustomLabel
            })
            .ToList();

        // Copies the preset's schedule when it has entries, and otherwise builds the default
        // schedule for this slot count.
        RoundSchedule = preset.RoundSchedule is { Count: > 0 }
            ? preset.RoundSchedule.ToList()
            : PrizeBoardPreset.BuildDefaultRoundSchedule(PrizeSlotDefinitions.Count);

        // Build case assignments. If the host supplied a manual mapping, use it verbatim.
        // Otherwise fall back to a Fisher-Yates shuffled assignment. The lower half of the
        // sorted prizes is tagged Low, the upper half High.
        int halfPoint = PrizeSlotDefinitions.Count / 2;
        // The lower half by index is Low and the rest is High. Example: 26 slots gives halfPoint
        // 13, so indexes 0–12 are Low and 13–25 are High. With 5 slots, halfPoint is 2, so the
        // middle slot is High.
        var tieredSlots = new List<(PrizeSlotDefinition Slot, PrizeTier Tier)>(PrizeSlotDefinitions.Count);
        for (int i = 0; i < PrizeSlotDefinitions.Count; i++)
        {
            var tier = i < halfPoint ? PrizeTier.Low : PrizeTier.High;
            tieredSlots.Add((PrizeSlotDefinitions[i], tier));
        }

        // A mapping whose entry count differs from the slot count is ignored entirely and the
        // shuffle is used instead.
        if (manualCaseAmounts is not null && manualCaseAmounts.Count == PrizeSlotDefinitions.Count)
        {
            // Working copy from which each assigned slot is removed, so no slot is handed out
            // twice.
            var remaining = new List<(PrizeSlotDefinition Slot, PrizeTier Tier)>(tieredSlots);
            Cases = new List<CaseSnapshot>();
            for (int i = 1; i <= PrizeSlotDefinitions.Count; i++)
            {
                // A case number absent from the mapping takes remaining[0], which is the smallest
                // unassigned prize because removals keep the ascending order.
                decimal desired = manualCaseAmounts.TryGetValue(i, out var mappedAmount) ? mappedAmount : remaining[0].Slot.Amount;
                // An amount that is not on the board, or that is already used by an earlier case,
                // falls back to the smallest unassigned prize. Example: with one 100 slot, mapping
                // cases 1 and 2 both to 100 gives case 2 the lowest remaining amount.
                int idx = remaining.FindIndex(x => x.Slot.Amount == desired);
                if (idx < 0) idx = 0;
                var entry = remaining[idx];
                remaining.RemoveAt(idx);
                Cases.Add(new CaseSnapshot
                {
                    CaseNumber = i,
                    Amount = entry.Slot.Amount,
                    CustomLabel = entry.Slot.CustomLabel,
                    Tier = entry.Tier
                });
            }
        }
        else
        {
            // Fisher-Yates with a CSPRNG.
            for (int i = tieredSlots.Count - 1; i > 0; i--)
            {
                // GetInt32(i + 1) returns a value from 0 to i inclusive, which the Fisher-Yates
                // step needs for a uniform permutation.
                int j = RandomNumberGenerator.GetInt32(i + 1);
                (tieredSlots[i], tieredSlots[j]) = (tieredSlots[j], tieredSlots[i]);
            }
            // Case numbers follow the shuffled order, starting at 1.
            Cases = tieredSlots.Select((entry, idx) => new CaseSnapshot
            {
                CaseNumber = idx + 1,
                Amount = entry.Slot.Amount,
                CustomLabel = entry.Slot.CustomLabel,
                Tier = entry.Tier
            }).ToList();
        }

        // The game waits for the contestant's pick, and no cases are opened yet.
        Phase = GamePhase.SelectContestantCase;
        Outcome = GameOutcome.InProgress;
        CurrentRound = 1;
        // Provisional value only. SelectContestantCase recomputes it through GetPicksForRound.
        CasesRemainingToOpenThisRound = RoundSchedule.Count > 0 ? RoundSchedule[0] : 1;
        ContestantCaseNumber = null;
        StagedCaseNumber = null;
        CurrentBankerOffer = null;
        SuggestedBankerOffer = null;
        CurrentBankerMessage = string.Empty;
        AcceptedDealAmount = null;
        FinalPayout = null;
        SwappedFinalCase = false;
        LastRevealedAmount = null;
        LastRevealedCaseNumber = null;
        StartedUtc = DateTime.UtcNow;
        OfferHistory = new();
        EventLog = new();

        // With nothing opened, this is the average of the whole board.
        RecalculateExpectedValue();
        AddEvent("GAME_START", $"New {Cases.Count}-case game started ({PresetName}) for {(string.IsNullOrWhiteSpace(ContestantName) ? "Contestant" : ContestantName)}.");
        OnStateChanged();
    }

    /// <summary>
    /// Swap the *revealed amounts* attached to two still-unopened cases before the contestant has selected their
    /// personal case. Once the contestant has chosen their case the layout is locked.
    /// </summary>
    public bool SwapCaseAssignmentsBeforeStart(int caseNumberA, int caseNumberB)
    {
        // Layout changes are allowed only before the contestant picks and before any case has been
        // opened.
        if (Phase != GamePhase.SelectContestantCase || OpenedCasesCount > 0)
        {
            return false;
        }

        var a = Cases.FirstOrDefault(c => c.CaseNumber == caseNumberA);
        var b = Cases.FirstOrDefault(c => c.CaseNumber == caseNumberB);
        // Unknown numbers, or the same case given twice, leave the board unchanged and return
        // false.
        if (a is null || b is null || a.CaseNumber == b.CaseNumber)
        {
            return false;
        }

        // Amount, label and tier are swapped together so each case keeps a consistent prize and
        // tier pairing.
        PushUndo();
        (a.Amount, b.Amount) = (b.Amount, a.Amount);
        (a.CustomLabel, b.CustomLabel) = (b.CustomLabel, a.CustomLabel);
        (a.Tier, b.Tier) = (b.Tier, a.Tier);
        AddEvent("MANUAL_SWAP", $"Host swapped values between Case #{caseNumberA} and Case #{caseNumberB}.");
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Valid only in SelectContestantCase. It marks the chosen case and starts round 1 of opening.
    /// </summary>
    public bool SelectContestantCase(int caseNumber)
    {
        if (Phase != GamePhase.SelectContestantCase)
        {
            return false;
        }

        var target = Cases.FirstOrDefault(c => c.CaseNumber == caseNumber && !c.IsOpened);
        if (target is null)
        {
            return false;
        }

        PushUndo();

        // Clears any earlier flag so that exactly one case is marked as the contestant's.
        foreach (var c in Cases)
        {
            c.IsContestantCase = false;
        }

        target.IsContestantCase = true;
        ContestantCaseNumber = caseNumber;
        Phase = GamePhase.OpenCases;
        CurrentRound = 1;
        // Clamped by the cases available. Example: with 26 cases and a first schedule entry of 6,
        // 25 other cases are closed, the cap is 24, and the result is 6.
        CasesRemainingToOpenThisRound = GetPicksForRound(1);

        _sound?.PlayCaseSelect();
        AddEvent("CONTESTANT_CASE", $"Contestant selected Case #{caseNumber} as their personal case.");
        OnStateChanged();
        return true;
    }

    #endregion

    #region Case interaction

    /// <summary>
    /// Single tap handler for a case. It routes by phase to contestant selection, staging, reveal
    /// or direct opening, and returns false when the tap does nothing.
    /// </summary>
    public bool InteractWithCase(int caseNumber, bool suspenseMode)
    {
        if (Phase == GamePhase.SelectContestantCase)
        {
            return SelectContestantCase(caseNumber);
        }

        if (Phase == GamePhase.CaseStaged)
        {
            // Tapping the already staged case reveals it.
            if (StagedCaseNumber == caseNumber)
            {
                return RevealStagedCase();
            }

            var stagedAlt = Cases.FirstOrDefault(c => c.CaseNumber == caseNumber);
            if (stagedAlt is null || stagedAlt.IsOpened || stagedAlt.IsContestantCase)
            {
                return false;
            }

            // In suspense mode, tapping a different case moves the stage to it without opening
            // anything.
            if (suspenseMode)
            {
                PushUndo();
                StagedCaseNumber = caseNumber;
                _sound?.PlaySuspenseDrumroll();
                OnStateChanged();
                return true;
            }

            // Explicit pick (not the standard "tap = stage then reveal"). Do not leave cases stuck in CaseStaged.
            return OpenCaseImmediate(stagedAlt);
        }

        // A tap during a Proveout offer first dismisses it, which advances the round. It then
        // falls through to open the tapped case, pushing two undo snapshots.
        if (Phase == GamePhase.ProveoutOffer)
        {
            ContinueProveout();
        }

        // Other phases, such as BankerOffer or GameOver, ignore taps.
        if (Phase is not (GamePhase.OpenCases or GamePhase.Proveout))
        {
            return false;
        }

        var target = Cases.FirstOrDefault(c => c.CaseNumber == caseNumber);
        if (target is null || target.IsOpened)
        {
            return false;
        }

        if (target.IsContestantCase)
        {
            // The contestant's own case can only be opened in Proveout once it is the last unopened case.
            bool collapsingAtEndgame = Phase == GamePhase.Proveout && UnopenedCasesCount == 1;
            return collapsingAtEndgame && OpenCaseImmediate(target);
        }

        // Staging applies only in OpenCases. In Proveout a suspense tap opens the case directly.
        if (suspenseMode && Phase == GamePhase.OpenCases)
        {
            PushUndo();
            StagedCaseNumber = caseNumber;
            Phase = GamePhase.CaseStaged;
            _sound?.PlaySuspenseDrumroll();
            OnStateChanged();
            return true;
        }

        return OpenCaseImmediate(target);
    }

    /// <summary>
    /// Opens the case chosen by staging. It fails if nothing is staged or if that case is already
    /// open.
    /// </summary>
    public bool RevealStagedCase()
    {
        if (Phase != GamePhase.CaseStaged || StagedCaseNumber is null)
        {
            return false;
        }

        var target = Cases.FirstOrDefault(c => c.CaseNumber == StagedCaseNumber && !c.IsOpened);
        if (target is null)
        {
            return false;
        }

        return OpenCaseImmediate(target);
    }

    /// <summary>
    /// Drops the stage and returns to OpenCases without pushing an undo snapshot.
    /// </summary>
    public bool CancelStagedCase()
    {
        if (Phase != GamePhase.CaseStaged)
        {
            return false;
        }

        StagedCaseNumber = null;
        Phase = GamePhase.OpenCases;
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Shared reveal path for taps and staged reveals. It opens the case, updates the reveal
    /// fields, expected value and log, then chooses the next phase for either normal play or
    /// Proveout.
    /// </summary>
    private bool OpenCaseImmediate(CaseSnapshot target)
    {
        PushUndo();

        target.IsOpened = true;
        target.OpenedInRound = CurrentRound;
        StagedCaseNumber = null;
        LastRevealedCaseNumber = target.CaseNumber;
        LastRevealedAmount = target.Amount;
        // A new wildcard multiplier is rolled for each opened case, before any Banker calculation
        // that this reveal triggers.
        WildcardMultiplier = BankerEngine.RollWildcardMultiplier();

        RecalculateExpectedValue();

        // The top-prize check needs a positive board top, so a board of zeros never flags a
        // top-prize elimination.
        bool isTopPrize = target.Amount >= BoardTopPrize && BoardTopPrize > 0;
        // True when anything is subscribed to CaseOpened. It suppresses this method's sound cues.
        bool unifiedDisplay = CaseOpened is not null;

        // When a reveal listener is attached, it plays the audio cues itself.
        if (!unifiedDisplay)
        {
            if (isTopPrize)
            {
                _sound?.PlayTopPrizeEliminated();
            }
            else if (target.Tier == PrizeTier.High)
            {
                _sound?.PlayHighReveal();
            }
            else
            {
                _sound?.PlayLowReveal();
            }
        }

        // The reveal text is logged as a PROVEOUT_OPEN event in Proveout and as CASE_OPEN
        // otherwise.
        string label = CurrencyFormatter.FormatWithLabel(target.Amount, target.CustomLabel, CurrencySymbol);
        string eventType = Phase == GamePhase.Proveout ? "PROVEOUT_OPEN" : "CASE_OPEN";
        AddEvent(eventType, $"Opened Case #{target.CaseNumber} → {label}", target.Amount);

        // Proveout branch. It may end the game, leave only the contestant's case, or produce a
        // what-if offer.
        if (Phase == GamePhase.Proveout)
        {
            // Proveout mode: keep opening cases to show what each offer would have been.
            CasesRemainingToOpenThisRound = Math.Max(0, CasesRemainingToOpenThisRound - 1);
            // Reported in CaseOpened so the display knows this reveal produced a what-if offer.
            bool triggeredProveoutOffer = false;

            // Nothing left closed, so Proveout finishes with the game over.
            if (UnopenedCasesCount == 0)
            {
                Phase = GamePhase.GameOver;
                AddEvent("PROVEOUT_COMPLETE", "All remaining cases revealed in Proveout mode.");
            }
            else if (UnopenedCasesCount == 1)
            {
                // Only the contestant's case is still closed — it collapses for the reveal sequence.
                CasesRemainingToOpenThisRound = 1;
            }
            else if (CasesRemainingToOpenThisRound == 0 || UnopenedCasesCount == 2)
            {
                // End the round here: either the round already closed or only 2 cases remain,
                // so surface a "what-if" offer.
                PrepareBankerOfferCalculation();
                // The suggestion from PrepareBankerOfferCalculation, or 0 if none was produced.
                decimal offeredAmount = CurrentBankerOffer ?? 0m;
                Phase = GamePhase.ProveoutOffer;
                triggeredProveoutOffer = true;

                // A new WHAT IF record is added on each such reveal. Its suggested amount defaults
                // to the offered amount when no suggestion exists.
                OfferHistory.Add(new BankerOfferRecord
                {
                    RoundNumber = CurrentRound,
                    CasesRemaining = UnopenedCasesCount,
                    SuggestedAmount = SuggestedBankerOffer ?? offeredAmount,
                    ActualAmount = offeredAmount,
                    ExpectedValue = CurrentExpectedValue,
                    BankerMessage = CurrentBankerMessage,
                    Decision = "WHAT IF",
                    TimestampUtc = DateTime.UtcNow
                });

                if (!unifiedDisplay)
                {
                    _sound?.PlayOfferReveal();
                }

                AddEvent("PROVEOUT_OFFER",
                    $"Proveout Round {CurrentRound}: If you had said 'No Deal', your offer would have been {CurrencyFormatter.FormatOffer(offeredAmount, CurrencySymbol)}.",
                    offeredAmount);
            }

            // Proveout reveals never report a Banker call. The last flag tells the listener
            // whether an offer was surfaced.
            CaseOpened?.Invoke(this, new CaseRevealEventArgs(
                target.CaseNumber, target.Amount, target.CustomLabel, CurrencySymbol, target.Tier,
                isTopPrize, target.IsContestantCase, false, triggeredProveoutOffer));
            OnStateChanged();
            return true;
        }

        // Normal play counts this pick against the round.
        CasesRemainingToOpenThisRound = Math.Max(0, CasesRemainingToOpenThisRound - 1);
        bool showBankerCalling = false;

        // Two or fewer cases left takes priority over the round counter and triggers the final
        // Banker call.
        if (UnopenedCasesCount <= 2)
        {
            // With two or fewer cases left the Banker calls with a final offer.
            PrepareBankerOfferCalculation();
            Phase = GamePhase.BankerCalling;
            showBankerCalling = true;
            if (!unifiedDisplay)
            {
                _sound?.PlayBankerRing();
            }
            AddEvent("BANKER_RING", "Final 2 cases remain — The Banker is calling with a final offer!");
        }
        else if (CasesRemainingToOpenThisRound == 0)
        {
            PrepareBankerOfferCalculation();
            Phase = GamePhase.BankerCalling;
            showBankerCalling = true;
            if (!unifiedDisplay)
            {
                _sound?.PlayBankerRing();
            }
            AddEvent("BANKER_RING", $"End of Round {CurrentRound} — The Banker is calling!");
        }
        else
        {
            // Picks remain in this round, so play continues, which also clears CaseStaged.
            Phase = GamePhase.OpenCases;
        }

        // The listener is told whether this reveal triggered a Banker call so it can play the
        // matching cue.
        CaseOpened?.Invoke(this, new CaseRevealEventArgs(
            target.CaseNumber, target.Amount, target.CustomLabel, CurrencySymbol, target.Tier,
            isTopPrize, target.IsContestantCase, showBankerCalling, false));
        OnStateChanged();
        return true;
    }

    #endregion

    #region Banker offers / deal resolution

    /// <summary>
    /// Invokes the Banker on demand when the host wants an immediate offer sequence.
    /// Keeps round/case counters intact.
    /// </summary>
    public bool TriggerBankerCallNow()
    {
        // Host override from normal play or the final two. The round and pick counters are left as
        // they are, and any staged case is dropped.
        if (Phase is not (GamePhase.OpenCases or GamePhase.CaseStaged or GamePhase.FinalTwoDecision))
        {
            return false;
        }

        PushUndo();
        StagedCaseNumber = null;
        PrepareBankerOfferCalculation();
        Phase = GamePhase.BankerCalling;
        // Unlike OpenCaseImmediate, this plays the ring whether or not a CaseOpened listener is
        // attached.
        _sound?.PlayBankerRing();
        AddEvent("BANKER_RING_MANUAL", $"Host triggered an immediate Banker Call ({UnopenedCasesCount} cases left).");
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Turns the calculated suggestion, or a host-supplied amount and message, into the live offer.
    /// Calling it again in BankerOffer updates the same pending record.
    /// </summary>
    public bool PresentBankerOffer(decimal? customOfferAmount = null, string? customMessage = null)
    {
        if (Phase is not (GamePhase.BankerCalling or GamePhase.BankerOffer))
        {
            return false;
        }

        PushUndo();

        // Calculates only when no suggestion exists yet, so repeat presentations keep the same
        // suggestion.
        if (SuggestedBankerOffer is null)
        {
            PrepareBankerOfferCalculation();
        }

        // The offer never falls below the smallest unopened amount or below zero. Example: with
        // {5, 500} left, a custom offer of 2 becomes 5.
        decimal floor = Math.Max(0m, MinRemainingAmount);
        decimal offeredAmount = customOfferAmount.HasValue
            ? Math.Max(floor, customOfferAmount.Value)
            : Math.Max(floor, SuggestedBankerOffer ?? 0m);

        string message = !string.IsNullOrWhiteSpace(customMessage)
            ? customMessage.Trim()
            : CurrentBankerMessage;

        CurrentBankerOffer = offeredAmount;
        CurrentBankerMessage = message;
        Phase = GamePhase.BankerOffer;

        // Reuses this round's Pending record so that re-presenting an offer does not add a
        // duplicate history row.
        var pendingRecord = OfferHistory.LastOrDefault(o => o.Decision == "Pending" && o.RoundNumber == CurrentRound);
        if (pendingRecord is not null)
        {
            pendingRecord.ActualAmount = offeredAmount;
            pendingRecord.BankerMessage = message;
            pendingRecord.TimestampUtc = DateTime.UtcNow;
        }
        else
        {
            OfferHistory.Add(new BankerOfferRecord
            {
                RoundNumber = CurrentRound,
                CasesRemaining = UnopenedCasesCount,
                SuggestedAmount = SuggestedBankerOffer ?? offeredAmount,
                ActualAmount = offeredAmount,
                ExpectedValue = CurrentExpectedValue,
                BankerMessage = message,
                Decision = "Pending",
                TimestampUtc = DateTime.UtcNow
            });
        }

        _sound?.PlayOfferReveal();
        AddEvent("BANKER_OFFER", $"Banker offered {CurrencyFormatter.FormatOffer(offeredAmount, CurrencySymbol)} (EV: {CurrencyFormatter.FormatOffer(CurrentExpectedValue, CurrencySymbol)}).", offeredAmount);
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Requires a presented offer. It pays that amount, ends the game and marks the latest Pending
    /// record as DEAL.
    /// </summary>
    public bool AcceptDeal()
    {
        if (Phase != GamePhase.BankerOffer || CurrentBankerOffer is null)
        {
            return false;
        }

        PushUndo();

        decimal payout = CurrentBankerOffer.Value;
        AcceptedDealAmount = payout;
        FinalPayout = payout;
        Outcome = GameOutcome.DealAccepted;
        Phase = GamePhase.GameOver;

        // Takes the most recent Pending record regardless of round.
        var pending = OfferHistory.LastOrDefault(o => o.Decision == "Pending");
        if (pending is not null)
        {
            pending.Decision = "DEAL";
        }

        _sound?.PlayDealAccepted();
        AddEvent("DEAL", $"DEAL ACCEPTED for {CurrencyFormatter.Format(payout, CurrencySymbol)}!", payout);
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Marks the pending offer as NO DEAL. With two or fewer cases left, it either goes to the
    /// final swap decision or resolves immediately. Otherwise it starts the next round.
    /// </summary>
    public bool RejectDeal(bool allowSwapAtFinalTwo = true)
    {
        if (Phase != GamePhase.BankerOffer)
        {
            return false;
        }

        PushUndo();

        var pending = OfferHistory.LastOrDefault(o => o.Decision == "Pending");
        if (pending is not null)
        {
            pending.Decision = "NO DEAL";
        }

        _sound?.PlayNoDeal();
        AddEvent("NO_DEAL", $"NO DEAL! Turned down {CurrencyFormatter.Format(CurrentBankerOffer ?? 0m, CurrencySymbol)}.");

        // The final two are reached here. When swapping is disabled, the contestant keeps their
        // own case.
        if (UnopenedCasesCount <= 2)
        {
            if (allowSwapAtFinalTwo)
            {
                Phase = GamePhase.FinalTwoDecision;
                AddEvent("FINAL_TWO", "Final Two Decision: Keep personal case or swap with the last remaining case?");
            }
            else
            {
                ResolveFinalTwoInternal(swapCase: false);
            }
        }
        else
        {
            // The round advances before its picks are looked up, so GetPicksForRound reads the new
            // round's schedule entry.
            CurrentRound++;
            CasesRemainingToOpenThisRound = GetPicksForRound(CurrentRound);
            Phase = GamePhase.OpenCases;
        }

        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Public wrapper that checks the phase, pushes undo and raises StateChanged around the
    /// internal resolution.
    /// </summary>
    public bool ResolveFinalTwo(bool swapCase)
    {
        if (Phase != GamePhase.FinalTwoDecision)
        {
            return false;
        }

        PushUndo();
        ResolveFinalTwoInternal(swapCase);
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Opens both remaining cases and pays the chosen one. A swap only changes the payout when a
    /// partner case exists.
    /// </summary>
    private void ResolveFinalTwoInternal(bool swapCase)
    {
        var personal = ContestantCase;
        var other = FinalOtherCase;

        // Without a contestant case nothing changes, although the public caller still raises
        // StateChanged.
        if (personal is null)
        {
            return;
        }

        SwappedFinalCase = swapCase;
        // Falls back to the personal case when no partner exists, even if a swap was requested.
        var chosen = swapCase && other is not null ? other : personal;

        personal.IsOpened = true;
        personal.OpenedInRound = CurrentRound;
        if (other is not null)
        {
            other.IsOpened = true;
            other.OpenedInRound = CurrentRound;
        }

        FinalPayout = chosen.Amount;
        Outcome = swapCase ? GameOutcome.NoDealSwappedCase : GameOutcome.NoDealKeptCase;
        Phase = GamePhase.GameOver;

        _sound?.PlayGrandWinner();
        string caseChoice = swapCase && other is not null
            ? $"SWAPPED Case #{personal.CaseNumber} for Case #{other.CaseNumber}"
            : $"KEPT Case #{personal.CaseNumber}";
        AddEvent("FINAL_REVEAL", $"{caseChoice} and WON {CurrencyFormatter.FormatWithLabel(chosen.Amount, chosen.CustomLabel, CurrencySymbol)}!", chosen.Amount);
    }

    #endregion

    #region Proveout

    /// <summary>
    /// Only allowed after a deal with closed cases left. It starts a new round of opening so the
    /// offers that would have come can be shown.
    /// </summary>
    public bool StartProveout()
    {
        if (Phase != GamePhase.GameOver || Outcome != GameOutcome.DealAccepted || UnopenedCasesCount == 0)
        {
            return false;
        }

        PushUndo();
        CurrentRound++;
        // With two or fewer left, Proveout opens one case at a time.
        CasesRemainingToOpenThisRound = UnopenedCasesCount <= 2
            ? 1
            : GetPicksForRound(CurrentRound);
        Phase = GamePhase.Proveout;
        // Phase is already Proveout and Outcome is DealAccepted, so the dramatic boost applies
        // here when DramaticProveoutOffers is on.
        PrepareBankerOfferCalculation();
        AddEvent("PROVEOUT_START", "Started Proveout mode — opening remaining cases to see what your offers would have been.");
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Proveout: banker "WOULD OFFER" snapshot recorded as a <see cref="BankerOfferRecord"/>.
    /// Callable from mid-case Proveout or <see cref="GamePhase.ProveoutOffer"/>.
    /// </summary>
    public bool ShowProveoutOfferNow(decimal? customOfferAmount = null, string? customMessage = null)
    {
        // Needs at least two closed cases so there is something for the offer to be about.
        if (Phase is not (GamePhase.Proveout or GamePhase.ProveoutOffer) || UnopenedCasesCount < 2)
        {
            return false;
        }

        PushUndo();
        PrepareBankerOfferCalculation();

        decimal floor = Math.Max(0m, MinRemainingAmount);
        decimal offeredAmount = customOfferAmount.HasValue
            ? Math.Max(floor, customOfferAmount.Value)
            : Math.Max(floor, SuggestedBankerOffer ?? 0m);

        string message = !string.IsNullOrWhiteSpace(customMessage)
            ? customMessage.Trim()
            : CurrentBankerMessage;

        CurrentBankerOffer = offeredAmount;
        CurrentBankerMessage = message;
        Phase = GamePhase.ProveoutOffer;

        // Updates a WHAT IF record for the same round and the same count of closed cases instead
        // of adding another.
        var pendingRecord = OfferHistory.LastOrDefault(o =>
            o.Decision == "WHAT IF" && o.RoundNumber == CurrentRound && o.CasesRemaining == UnopenedCasesCount);
        if (pendingRecord is not null)
        {
            pendingRecord.ActualAmount = offeredAmount;
            pendingRecord.BankerMessage = message;
            pendingRecord.TimestampUtc = DateTime.UtcNow;
        }
        else
        {
            OfferHistory.Add(new BankerOfferRecord
            {
                RoundNumber = CurrentRound,
                CasesRemaining = UnopenedCasesCount,
                SuggestedAmount = SuggestedBankerOffer ?? offeredAmount,
                ActualAmount = offeredAmount,
                ExpectedValue = CurrentExpectedValue,
                BankerMessage = message,
                Decision = "WHAT IF",
                TimestampUtc = DateTime.UtcNow
            });
        }

        _sound?.PlayOfferReveal();
        AddEvent("PROVEOUT_OFFER", $"Proveout: Banker WOULD HAVE offered {CurrencyFormatter.Format(offeredAmount, CurrencySymbol)}.", offeredAmount);
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Dismisses a what-if offer and resumes opening. With two or fewer cases left, it allows one
    /// more pick in the same round instead of advancing.
    /// </summary>
    public bool ContinueProveout()
    {
        if (Phase != GamePhase.ProveoutOffer)
        {
            return false;
        }

        PushUndo();

        if (UnopenedCasesCount <= 2)
        {
            CasesRemainingToOpenThisRound = 1;
        }
        else
        {
            CurrentRound++;
            CasesRemainingToOpenThisRound = GetPicksForRound(CurrentRound);
        }

        Phase = GamePhase.Proveout;
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Opens the contestant's case on demand during or after Proveout. It does not set
    /// OpenedInRound.
    /// </summary>
    public bool RevealContestantCaseNow()
    {
        var personalCase = ContestantCase;
        bool canReveal = personalCase is not null
            && !personalCase.IsOpened
            && (Phase == GamePhase.Proveout || Phase == GamePhase.GameOver || Phase == GamePhase.ProveoutOffer);

        if (!canReveal)
        {
            return false;
        }

        PushUndo();
        personalCase!.IsOpened = true;
        LastRevealedCaseNumber = personalCase.CaseNumber;
        LastRevealedAmount = personalCase.Amount;

        // Ends the game when nothing remains closed, or when called while a what-if offer is
        // showing.
        if (UnopenedCasesCount == 0 || Phase == GamePhase.ProveoutOffer)
        {
            Phase = GamePhase.GameOver;
        }

        // The winner cue plays here only when no reveal listener will handle the audio.
        if (CaseOpened is null)
        {
            _sound?.PlayGrandWinner();
        }
        AddEvent("CONTESTANT_CASE_REVEAL", $"Contestant's Case #{personalCase.CaseNumber} held {CurrencyFormatter.FormatWithLabel(personalCase.Amount, personalCase.CustomLabel, CurrencySymbol)}!", personalCase.Amount);
        CaseOpened?.Invoke(this, new CaseRevealEventArgs(
            personalCase.CaseNumber, personalCase.Amount, personalCase.CustomLabel, CurrencySymbol, personalCase.Tier,
            false, true, false, false));
        OnStateChanged();
        return true;
    }

    #endregion

    #region Undo / snapshots

    /// <summary>
    /// Restores the newest snapshot. If deserialization yields null, the popped entry is discarded
    /// and false is returned.
    /// </summary>
    public bool Undo()
    {
        if (_undoStack.Count == 0)
        {
            return false;
        }

        var raw = _undoStack.Pop();
        var snap = JsonSerializer.Deserialize<GameSnapshot>(raw, JsonOptions);
        if (snap is null)
        {
            return false;
        }

        ApplySnapshot(snap);
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Runs the Banker on the current board and overwrites the suggestion, the current offer, the
    /// expected value and the message. It does not raise StateChanged itself.
    /// </summary>
    public BankerCalculationResult PrepareBankerOfferCalculation()
    {
        var remainingAmounts = Cases.Where(c => !c.IsOpened).Select(c => c.Amount).ToList();

        // After a deal, Proveout can show the full offer the Banker would have made when the host enables it.
        bool showFullBankerOffer = DramaticProveoutOffers
            && Outcome == GameOutcome.DealAccepted
            && Phase is GamePhase.Proveout or GamePhase.ProveoutOffer;

        var result = BankerEngine.CalculateOffer(
            remainingAmounts,
            totalCases: Cases.Count,
            currentRound: CurrentRound,
            personality: BankerPersonality,
            lastOpenedAmount: LastRevealedAmount,
            boardTopPrize: BoardTopPrize,
            wildcardMultiplier: WildcardMultiplier,
            previousRoundExpectedValue: RoundStartExpectedValue,
            applyDramaticProveoutBoost: showFullBankerOffer);

        SuggestedBankerOffer = result.SuggestedOffer;
        CurrentBankerOffer = result.SuggestedOffer;
        CurrentExpectedValue = result.ExpectedValue;
        CurrentBankerMessage = result.SuggestedMessage;
        return result;
    }

    /// <summary>
    /// Deep-copies the lists into new element objects so the snapshot does not share CaseSnapshot
    /// or record instances with the live game.
    /// </summary>
    public GameSnapshot CreateSnapshot()
    {
        return new GameSnapshot
        {
            TelemetrySessionId = TelemetrySessionId,
            SavedGameId = SavedGameId,
            PresetId = PresetId,
            PresetName = PresetName,
            CurrencySymbol = CurrencySymbol,
            ContestantName = ContestantName,
            HostName = HostName,
            VenueName = VenueName,
            Notes = Notes,
            BankerPersonality = BankerPersonality,
            DramaticProveoutOffers = DramaticProveoutOffers,
            Phase = Phase,
            Outcome = Outcome,
            CurrentRound = CurrentRound,
            CasesRemainingToOpenThisRound = CasesRemainingToOpenThisRound,
            ContestantCaseNumber = ContestantCaseNumber,
            StagedCaseNumber = StagedCaseNumber,
            CurrentBankerOffer = CurrentBankerOffer,
            SuggestedBankerOffer = SuggestedBankerOffer,
            CurrentBankerMessage = CurrentBankerMessage,
            AcceptedDealAmount = AcceptedDealAmount,
            FinalPayout = FinalPayout,
            SwappedFinalCase = SwappedFinalCase,
            RoundSchedule = RoundSchedule.ToList(),
            PrizeSlots = PrizeSlotDefinitions.Select(s => new PrizeSlotDefinition
            {
                SortOrder = s.SortOrder,
                Amount = s.Amount,
                CustomLabel = s.CustomLabel
            }).ToList(),
            Cases = Cases.Select(c => new CaseSnapshot
            {
                CaseNumber = c.CaseNumber,
                Amount = c.Amount,
                CustomLabel = c.CustomLabel,
                Tier = c.Tier,
                IsOpened = c.IsOpened,
                IsContestantCase = c.IsContestantCase,
                OpenedInRound = c.OpenedInRound
            }).ToList(),
            OfferHistory = OfferHistory.Select(o => new BankerOfferRecord
            {
                RoundNumber = o.RoundNumber,
                CasesRemaining = o.CasesRemaining,
                SuggestedAmount = o.SuggestedAmount,
                ActualAmount = o.ActualAmount,
                ExpectedValue = o.ExpectedValue,
                BankerMessage = o.BankerMessage,
                Decision = o.Decision,
                TimestampUtc = o.TimestampUtc
            }).ToList(),
            EventLog = EventLog.Select(e => new GameEventEntry
            {
                RoundNumber = e.RoundNumber,
                TimestampUtc = e.TimestampUtc,
                EventType = e.EventType,
                Description = e.Description,
                Amount = e.Amount
            }).ToList(),
            StartedUtc = StartedUtc,
            LastRevealedAmount = LastRevealedAmount,
            LastRevealedCaseNumber = LastRevealedCaseNumber
        };
    }

    /// <summary>Restore the active game state from a prior snapshot. Clears the undo stack.</summary>
    public void RestoreFromSnapshot(GameSnapshot snapshot)
    {
        // Clearing the stack first means an undo cannot step back into a game from before the
        // restore.
        ArgumentNullException.ThrowIfNull(snapshot);
        _undoStack.Clear();
        // ApplySnapshot takes new lists but keeps the snapshot's element objects, so the passed
        // snapshot's cases become the live ones.
        ApplySnapshot(snapshot);
        OnStateChanged();
    }

    /// <summary>
    /// Build a SavedGameRecord envelope around the current snapshot. The caller is responsible for
    /// persisting it, so the engine holds no repository reference.
    /// </summary>
    public SavedGameRecord BuildSavedGameRecord(string? customTitle = null)
    {
        // Side effect: the live contestant name is normalized before it is captured.
        ContestantName = NameFormatting.ProperCase(ContestantName?.Trim() ?? string.Empty);

        var snapshot = CreateSnapshot();
        var json = JsonSerializer.Serialize(snapshot, JsonOptions);

        // Prefer the actual ContestantName over a stock "Contestant" placeholder when the title is auto-generated.
        string normalizedContestant = string.IsNullOrWhiteSpace(ContestantName) ? "Contestant" : ContestantName.Trim();
        // A blank custom title is replaced by the contestant name and the local time.
        var title = !string.IsNullOrWhiteSpace(customTitle)
            ? customTitle!.Trim()
            : $"{normalizedContestant} — {DateTime.Now:MMM d, h:mm tt}";

        // The maximum covers every history row, including WHAT IF rows from Proveout. With no
        // history it falls back to the current offer.
        decimal? highestOffer = OfferHistory.Count > 0
            ? OfferHistory.Max(o => o.ActualAmount)
            : CurrentBankerOffer;

        // Id 0 marks a record that has not been saved yet.
        return new SavedGameRecord
        {
            Id = SavedGameId ?? 0,
            SaveTitle = title,
            ContestantName = ContestantName,
            HostName = HostName,
            VenueName = VenueName,
            PresetId = PresetId,
            PresetName = PresetName,
            CurrencySymbol = CurrencySymbol,
            CaseCount = Cases.Count,
            Outcome = Outcome,
            CurrentPhase = Phase,
            ContestantCaseNumber = ContestantCaseNumber,
            ContestantCaseValue = ContestantCase?.Amount,
            FinalPayout = FinalPayout,
            HighestBankerOffer = highestOffer,
            RoundsPlayed = CurrentRound,
            CasesOpenedCount = OpenedCasesCount,
            Notes = Notes,
            SnapshotJson = json,
            StartedUtc = StartedUtc,
            UpdatedUtc = DateTime.UtcNow,
            CompletedUtc = Outcome is GameOutcome.DealAccepted
                or GameOutcome.NoDealKeptCase or GameOutcome.NoDealSwappedCase
                    ? DateTime.UtcNow
                    : null
        };
    }

    /// <summary>Deserialize a persisted snapshot envelope back into a GameSnapshot using the engine's serializer options.</summary>
    public static GameSnapshot? DeserializeSnapshot(string snapshotJson)
    {
        // Blank input returns null instead of letting the serializer throw.
        if (string.IsNullOrWhiteSpace(snapshotJson))
        {
            return null;
        }
        return JsonSerializer.Deserialize<GameSnapshot>(snapshotJson, JsonOptions);
    }

    /// <summary>Host cheat sheet: case # → value (for stage teams to pack cases in order).</summary>
    public string GenerateCaseCheatSheet()
    {
        // Lists the cases in number order with their values, tagging the contestant's case ahead
        // of the opened state.
        var sb = new StringBuilder();
        sb.AppendLine($"DEAL OR NO DEAL — HOST CASE PACKING SHEET ({PresetName})");
        sb.AppendLine($"Contestant: {(string.IsNullOrWhiteSpace(ContestantName) ? "TBD" : ContestantName)} | Generated: {DateTime.Now:g}");
        sb.AppendLine(new string('-', 56));

        foreach (var c in Cases.OrderBy(x => x.CaseNumber))
        {
            string label = CurrencyFormatter.FormatWithLabel(c.Amount, c.CustomLabel, CurrencySymbol);
            // The contestant tag wins over the opened tag when both apply.
            string contestantTag = c.IsContestantCase ? " [CONTESTANT CASE]" : c.IsOpened ? " [OPENED]" : "";
            sb.AppendLine($"Case #{c.CaseNumber,2}:  {label,-24}{contestantTag}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Picks for a round, bounded by the closed non-contestant cases so that one stays closed for
    /// the Banker. Example: with 14 such cases and a schedule value of 4, the result is 4. With 3
    /// left, the result is 1. With 1 or fewer, the result is 0.
    /// </summary>
    private int GetPicksForRound(int roundNumber)
    {
        int closedCases = Cases.Count(c => !c.IsOpened && !c.IsContestantCase);
        if (closedCases <= 1)
        {
            return 0;
        }

        // Rounds past the end of the schedule default to one pick.
        int rawPick = roundNumber - 1 < RoundSchedule.Count ? RoundSchedule[roundNumber - 1] : 1;

        // Always leave at least 1 closed case to carry into the next round to face the Banker.
        int maxAllowedPicks = Math.Max(1, closedCases - 1);

        // A schedule value of zero or less is raised to 1, and a large value is cut to the cap.
        return Math.Clamp(rawPick, 1, maxAllowedPicks);
    }

    /// <summary>
    /// Plain average of the unopened amounts, rounded to cents, or 0 when every case is open.
    /// </summary>
    private void RecalculateExpectedValue()
    {
        var remaining = Cases.Where(c => !c.IsOpened).Select(c => c.Amount).ToList();
        CurrentExpectedValue = remaining.Count > 0
            ? Math.Round(remaining.Average(), 2)
            : 0m;
    }

    /// <summary>
    /// Copies every field from the snapshot into the engine, then recomputes the expected value
    /// because snapshots do not store it.
    /// </summary>
    private void ApplySnapshot(GameSnapshot snap)
    {
        SavedGameId = snap.SavedGameId;
        // Snapshots without a telemetry id get one built from their start time and saved-game id.
        TelemetrySessionId = string.IsNullOrWhiteSpace(snap.TelemetrySessionId)
            ? $"legacy_{snap.StartedUtc:yyyyMMdd_HHmmss}_{snap.SavedGameId ?? 0}"
            : snap.TelemetrySessionId;
        PresetId = snap.PresetId;
        PresetName = snap.PresetName;
        // A blank currency symbol in the snapshot falls back to "$".
        CurrencySymbol = string.IsNullOrWhiteSpace(snap.CurrencySymbol) ? "$" : snap.CurrencySymbol;
        ContestantName = snap.ContestantName;
        HostName = snap.HostName;
        VenueName = snap.VenueName;
        Notes = snap.Notes;
        // Runs after PresetName is restored so that the Mulligan lock and its mapping to Normal
        // apply to the restored preset.
        BankerPersonality = snap.BankerPersonality;
        DramaticProveoutOffers = snap.DramaticProveoutOffers;
        Phase = snap.Phase;
        Outcome = snap.Outcome;
        CurrentRound = snap.CurrentRound;
        CasesRemainingToOpenThisRound = snap.CasesRemainingToOpenThisRound;
        ContestantCaseNumber = snap.ContestantCaseNumber;
        StagedCaseNumber = snap.StagedCaseNumber;
        CurrentBankerOffer = snap.CurrentBankerOffer;
        SuggestedBankerOffer = snap.SuggestedBankerOffer;
        CurrentBankerMessage = snap.CurrentBankerMessage;
        AcceptedDealAmount = snap.AcceptedDealAmount;
        FinalPayout = snap.FinalPayout;
        SwappedFinalCase = snap.SwappedFinalCase;
        StartedUtc = snap.StartedUtc;
        LastRevealedAmount = snap.LastRevealedAmount;
        LastRevealedCaseNumber = snap.LastRevealedCaseNumber;
        // New lists are taken, but their elements are the snapshot's own objects.
        RoundSchedule = snap.RoundSchedule.ToList();
        PrizeSlotDefinitions = snap.PrizeSlots.ToList();
        Cases = snap.Cases.ToList();
        OfferHistory = snap.OfferHistory.ToList();
        EventLog = snap.EventLog.ToList();
        // CurrentExpectedValue is not among the restored fields, so it is recomputed from the
        // restored cases.
        RecalculateExpectedValue();
    }

    /// <summary>
    /// Serializes the current state before a change. Past the cap, Take returns the newest 50
    /// top-first, and Reverse lets the re-push restore newest-on-top order, so only the oldest
    /// entry is dropped.
    /// </summary>
    private void PushUndo()
    {
        var snap = CreateSnapshot();
        var json = JsonSerializer.Serialize(snap, JsonOptions);
        _undoStack.Push(json);
        if (_undoStack.Count > MaxUndoDepth)
        {
            var trimmed = _undoStack.Take(MaxUndoDepth).Reverse().ToList();
            _undoStack.Clear();
            foreach (var s in trimmed)
            {
                _undoStack.Push(s);
            }
        }
    }

    /// <summary>
    /// Inserts at the front so the log reads newest first. Each entry is stamped with the round
    /// current at call time.
    /// </summary>
    private void AddEvent(string type, string description, decimal? amount = null)
    {
        EventLog.Insert(0, new GameEventEntry
        {
            RoundNumber = CurrentRound,
            TimestampUtc = DateTime.UtcNow,
            EventType = type,
            Description = description,
            Amount = amount
        });
    }

    /// <summary>
    /// Central raise point. It does nothing when no handler is attached.
    /// </summary>
    private void OnStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    #endregion

}
