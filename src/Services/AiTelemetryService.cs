/*
 * Turns engine snapshots into per-session JSON documents and keeps them on disk for an AI tuning
 * consumer. WriteProgress builds a document from the engine's snapshot and parks it in a
 * session-keyed queue. One background WriterLoop drains that queue and writes each document
 * through a temp file that is then renamed over game_<id>.json. ReadAndConsumeForAi first waits
 * for the writer count to reach zero, then reads, filters and deletes files, and PurgeExpiredFiles
 * removes old ones. A file lock stops writing, reading and purging from overlapping, and a
 * separate queue lock guards the pending map and the running flag.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DealOrNoDeal.Models;
using Selvavel.Shared;

namespace DealOrNoDeal.Services;

/// <summary>
/// One banker offer as projected by BuildDocument from a snapshot's offer history entry, with the
/// host's change and both offers as ratios of expected value worked out up front.
/// </summary>
public sealed class AiOfferRoundTelemetry
{
    public int RoundNumber { get; set; }
    public int CasesRemaining { get; set; }
    public decimal ExpectedValue { get; set; }
    public decimal SuggestedAmount { get; set; }
    public decimal ActualAmount { get; set; }
    /// <summary>
    /// Actual minus suggested, so a host who raises a 40,000 suggestion to 45,000 records 5,000,
    /// and a cut gives a negative value.
    /// </summary>
    public decimal HostOverrideDelta { get; set; }
    /// <summary>
    /// Suggested offer divided by expected value, rounded to 4 places, and 0 when expected value is
    /// not positive; 45,000 on an EV of 60,000 gives 0.75.
    /// </summary>
    public decimal SuggestedPctOfEv { get; set; }
    public decimal ActualPctOfEv { get; set; }
    /// <summary>
    /// True when the decision text equals "WHAT IF", ignoring case.
    /// </summary>
    public bool IsProveoutWhatIf { get; set; }
    public string Decision { get; set; } = string.Empty;
    public DateTime TimestampUtc { get; set; }
}

/// <summary>
/// Per-game AI tuning snapshot. Written to <c>Globals.AiDataDir</c> once per
/// progress mutation (overwriting <c>game_&lt;SessionId&gt;.json</c>) and re-read
/// by the AI tuning engine on demand. Stays on disk until either the engine
/// consumes it (deletes the file) or <see cref="AiTelemetryService.PurgeExpiredFiles"/>
/// prunes files older than the retention window.
/// </summary>
public sealed class AiGameTelemetryDocument
{
    // -------------------------------------------------------------------
    // Session bookkeeping.
    // -------------------------------------------------------------------
    public string SessionId { get; set; } = string.Empty;
    /// <summary>
    /// Null when the game was never saved; BuildDocument then uses 0 in a generated legacy session
    /// id.
    /// </summary>
    public long? SavedGameId { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    /// <summary>
    /// Stamped with the build time on every write once the game counts as complete, so it moves
    /// forward with each later write.
    /// </summary>
    public DateTime? CompletedUtc { get; set; }
    /// <summary>
    /// True once the phase is GameOver or any outcome other than None is set.
    /// </summary>
    public bool IsCompleted { get; set; }

    // -------------------------------------------------------------------
    // Game context and outcome, always emitted so the AI pipeline can
    // reason directly from the recorder output.
    // -------------------------------------------------------------------
    public int SchemaVersion { get; set; } = 1;
    public string VenueName { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string ContestantName { get; set; } = string.Empty;
    public string PresetName { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = "$";
    public int CaseCount { get; set; }
    public decimal BoardTopPrize { get; set; }
    /// <summary>
    /// Name of the personality actually applied, which is forced to Mulligan for mulligan presets
    /// whatever the snapshot says.
    /// </summary>
    public string EffectiveBankerPersonality { get; set; } = string.Empty;
    public bool IsMulliganLocked { get; set; }
    public bool IsProveoutBoostEnabled { get; set; }
    public List<int> RoundSchedule { get; set; } = new();
    /// <summary>
    /// Phase and outcome are stored as names rather than numbers; the service's serializer options
    /// also add a string enum converter.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GamePhase CurrentPhase { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GameOutcome Outcome { get; set; }
    public int CurrentRound { get; set; }
    public int CasesOpenedCount { get; set; }
    public int UnopenedCasesCount { get; set; }
    public int? ContestantCaseNumber { get; set; }
    public decimal? ContestantCaseValue { get; set; }
    public decimal? AcceptedDealAmount { get; set; }
    public bool SwappedFinalCase { get; set; }
    public decimal? FinalPayout { get; set; }
    /// <summary>
    /// Highest offer excluding "WHAT IF" entries, with fallbacks described in BuildDocument.
    /// </summary>
    public decimal? HighestBankerOffer { get; set; }
    /// <summary>
    /// Set only when a deal was accepted: payout minus the value of the held case, so positive
    /// means the contestant beat the banker.
    /// </summary>
    public decimal? BeatTheBankerDelta { get; set; }
    public string Notes { get; set; } = string.Empty;
    public List<AiOfferRoundTelemetry> OfferRounds { get; set; } = new();

    // -------------------------------------------------------------------
    // Full case manifest + event log so the AI engine can replay the game
    // (which payouts had been opened, when, and what the player DID NOT see
    // about unopened cases before each offer).
    // -------------------------------------------------------------------
    public List<CaseSnapshot> Cases { get; set; } = new();
    /// <summary>
    /// Copied from the snapshot's event log.
    /// </summary>
    public List<GameEventEntry> Events { get; set; } = new();
}

/// <summary>
/// Default implementation that coalesces progress writes per session, flushes them on a background
/// task, and serves read-and-delete consumption and age-based purging.
/// </summary>
public sealed class AiTelemetryService : IAiTelemetryService
{
    /// <summary>
    /// Default age, in days, after which PurgeExpiredFiles deletes a file.
    /// </summary>
    public const int DefaultRetentionDays = 30;

    /// <summary>
    /// Used for writing and reading, where case-insensitive names matter; enums are written as
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // -------------------------------------------------------------------
    // Locations + locks.
    // -------------------------------------------------------------------
    public string AiDataDirectory { get; }
    /// <summary>
    /// Held by WriteDocumentToDisk, PurgeExpiredFiles and ReadAndConsumeForAi, so a consumer never
    /// reads a file mid-write and a purge never races a rename.
    /// </summary>
    private readonly object _fileLock = new();
    /// <summary>
    /// Guards _pendingBySession and _writerRunning together, so deciding whether to start a writer
    /// and the writer deciding to stop are never interleaved.
    /// </summary>
    private readonly object _queueLock = new();
    /// <summary>
    /// Latest unsaved document per session id, compared ignoring case; a newer update replaces an
    /// older one that has not been flushed yet.
    /// </summary>
    private readonly Dictionary<string, AiGameTelemetryDocument> _pendingBySession =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True while a WriterLoop task owns the queue, which keeps at most one loop running.
    /// </summary>
    private bool _writerRunning;
    /// <summary>
    /// Counts running writer loops; changed with Interlocked and read with Volatile so
    /// WaitForPendingWrites can poll it without taking a lock.
    /// </summary>
    private int _activeWriters;

    /// <summary>
    /// A null or whitespace argument falls back to Globals.AiDataDir.
    /// </summary>
    public AiTelemetryService(string? customAiDataDirectory = null)
    {
        AiDataDirectory = string.IsNullOrWhiteSpace(customAiDataDirectory)
            ? Globals.AiDataDir
            : customAiDataDirectory;
        Directory.CreateDirectory(AiDataDirectory);
    }

    // -------------------------------------------------------------------
    // Capture entrypoint. Called from DealGameEngine on every mutation that
    // changes externally-visible engine state, so the file always reflects
    // the current game (in-progress or completed). One file per session,
    // overwritten in place.
    // -------------------------------------------------------------------
    public void WriteProgress(DealGameEngine engine)
    {
        // Null engine throws; a game with no cases or still Idle is skipped without writing.
        ArgumentNullException.ThrowIfNull(engine);
        if (engine.Cases.Count == 0 || engine.Phase == GamePhase.Idle)
        {
            return;
        }

        var snapshot = engine.CreateSnapshot();
        var document = BuildDocument(snapshot);
        // Sessions that end up with an empty id are dropped.
        if (string.IsNullOrWhiteSpace(document.SessionId))
        {
            return;
        }

        var startWriter = false;
        lock (_queueLock)
        {
            // Overwriting by session means a burst of updates yields one write containing only the
            // latest state.
            _pendingBySession[document.SessionId] = document;
            if (!_writerRunning)
            {
                _writerRunning = true;
                // The counter is raised under the queue lock before the task starts, so a waiter
                // can never see zero between queuing and the loop starting.
                Interlocked.Increment(ref _activeWriters);
                startWriter = true;
            }
        }

        if (startWriter)
        {
            // Fire-and-forget; the task is started outside the lock, and write errors are logged
            // in WriteDocumentToDisk rather than surfaced here.
            _ = Task.Run(WriterLoop);
        }
    }

    // -------------------------------------------------------------------
    // Boot-time housekeeping: drop AI-data files older than the retention
    // window. Intended to run on every app boot before the user has a chance
    // to assemble a stale dataset.
    // -------------------------------------------------------------------
    public int PurgeExpiredFiles(int retentionDays = DefaultRetentionDays, DateTime? referenceUtc = null)
    {
        // Retention is clamped to at least one day, so 0 or negative keeps files written within
        // the last day; with the default of 30, anything last written more than 30 days before the
        // reference time is removed.
        var keepDays = Math.Max(1, retentionDays);
        var cutoffUtc = (referenceUtc ?? DateTime.UtcNow).AddDays(-keepDays);
        var deleted = 0;
        lock (_fileLock)
        {
            try
            {
                if (!Directory.Exists(AiDataDirectory))
                {
                    return 0;
                }
                foreach (var filePath in Directory.EnumerateFiles(AiDataDirectory))
                {
                    var ext = Path.GetExtension(filePath);
                    // Only .json and leftover .tmp files from interrupted writes are considered;
                    // other files are left alone.
                    if (!ext.Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        if (File.GetLastWriteTimeUtc(filePath) < cutoffUtc)
                        {
                            File.Delete(filePath);
                            deleted++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged and the scan continues with the next
                        // file.
                        Globals.LogError("DealOrNoDeal", $"AiTelemetryService.PurgeExpiredFiles({filePath})", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // An enumeration failure is logged, and the count of files deleted so far is still
                // returned.
                Globals.LogError("DealOrNoDeal", "AiTelemetryService.PurgeExpiredFiles", ex);
            }
        }
        return deleted;
    }

    // -------------------------------------------------------------------
    // Engine consumer: enumerate + read + delete every completed game
    // document. Paired with <see cref="WaitForPendingWrites"/> so a record
    // that finished seconds before the consumer fires was fully flushed.
    // -------------------------------------------------------------------
    public List<AiGameTelemetryDocument> ReadAndConsumeForAi(bool includeInProgress = false)
    {
        // Lets an in-flight writer finish first so a game that just completed is on disk; after
        // the timeout, reading goes ahead anyway.
        WaitForPendingWrites();
        var results = new List<AiGameTelemetryDocument>();
        lock (_fileLock)
        {
            try
            {
                if (!Directory.Exists(AiDataDirectory))
                {
                    return results;
                }
                // Sorted by file name, ignoring case, so results come back in a stable order.
                var candidates = Directory.EnumerateFiles(AiDataDirectory, "game_*.json")
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var filePath in candidates)
                {
                    try
                    {
                        var raw = File.ReadAllText(filePath);
                        var doc = JsonSerializer.Deserialize<AiGameTelemetryDocument>(raw, JsonOptions);
                        if (doc is null)
                        {
                            continue;
                        }
                        // Unfinished games are left on disk for later unless includeInProgress is
                        // set.
                        if (!includeInProgress && !doc.IsCompleted && doc.Outcome == GameOutcome.None)
                        {
                            continue;
                        }
                        results.Add(doc);
                        // Deleting only after the document parsed and passed the filter means
                        // unreadable or skipped files stay on disk; read or delete errors are
                        // logged per file.
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        Globals.LogError("DealOrNoDeal", $"AiTelemetryService.ReadAndConsumeForAi({filePath})", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError("DealOrNoDeal", "AiTelemetryService.ReadAndConsumeForAi", ex);
            }
        }
        return results;
    }

    /// <summary>
    /// Polls every 5 ms until no writer loop is running or timeoutMs has passed, returning silently
    /// either way.
    /// </summary>
    public void WaitForPendingWrites(int timeoutMs = 3000)
    {
        var start = Stopwatch.StartNew();
        while (Volatile.Read(ref _activeWriters) > 0 && start.ElapsedMilliseconds < timeoutMs)
        {
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Applies the same sanitizing as BuildDocument; running it again on an id that is already
    /// sanitized leaves it unchanged.
    /// </summary>
    public string GetFilePathForSession(string sessionId)
    {
        var safe = SanitizeSessionId(sessionId);
        return Path.Combine(AiDataDirectory, $"game_{safe}.json");
    }

    /// <summary>
    /// Repeatedly swaps the pending map for a local batch and writes it, so documents queued during
    /// a write are picked up on the next pass.
    /// </summary>
    private void WriterLoop()
    {
        try
        {
            while (true)
            {
                List<AiGameTelemetryDocument> batch;
                lock (_queueLock)
                {
                    if (_pendingBySession.Count == 0)
                    {
                        // The flag is cleared under the queue lock while the map is empty, so any
                        // later WriteProgress call starts a fresh loop.
                        _writerRunning = false;
                        return;
                    }
                    batch = _pendingBySession.Values.ToList();
                    _pendingBySession.Clear();
                }
                foreach (var doc in batch)
                {
                    WriteDocumentToDisk(doc);
                }
            }
        }
        finally
        {
            // Runs on every exit, including exceptions, so WaitForPendingWrites cannot wait on a
            // loop that has died.
            Interlocked.Decrement(ref _activeWriters);
        }
    }

    private void WriteDocumentToDisk(AiGameTelemetryDocument doc)
    {
        lock (_fileLock)
        {
            try
            {
                // Recreated in case the directory was removed after construction.
                Directory.CreateDirectory(AiDataDirectory);
                var path = GetFilePathForSession(doc.SessionId);
                var tmpPath = path + ".tmp";
                var bytes = JsonSerializer.SerializeToUtf8Bytes(doc, JsonOptions);
                using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, useAsync: false))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flushed to the device before the rename, so the final file is replaced only
                    // by complete content.
                    fs.Flush(flushToDisk: true);
                }
                // Renaming over the target means readers see either the previous full document or
                // the new one, never a partial write.
                File.Move(tmpPath, path, overwrite: true);
            }
            catch (Exception ex)
            {
                Globals.LogError("DealOrNoDeal", $"AiTelemetryService.WriteDocumentToDisk({doc.SessionId})", ex);
            }
        }
    }

    // -------------------------------------------------------------------
    // Snapshot -> document projection (computed aggregates, contestant
    // payout, beat-the-banker delta, prize-board ceiling, mulligan-lock
    // state for the current preset).
    // -------------------------------------------------------------------
    public static AiGameTelemetryDocument BuildDocument(GameSnapshot snap)
    {
        ArgumentNullException.ThrowIfNull(snap);
        var nowUtc = DateTime.UtcNow;
        // A game is treated as complete when it reached GameOver or already has any outcome.
        var completed = snap.Phase == GamePhase.GameOver || snap.Outcome != GameOutcome.None;

        // Effective personality the engine actually applied for this session.
        var mulliganLocked = BankerEngine.IsMulliganPreset(snap.PresetName);
        var effectivePersonality = mulliganLocked
            ? BankerPersonality.Mulligan
            : snap.BankerPersonality;

        // Highest payout reachable on this board (prize slots preferred, case
        // map as fallback when no prize slots are recorded).
        var boardTopPrize = snap.PrizeSlots.Count > 0
            ? snap.PrizeSlots.Max(s => s.Amount)
            : snap.Cases.Count > 0 ? snap.Cases.Max(c => c.Amount) : 0m;

        // Value of the case the contestant holds.
        decimal? contestantCaseValue = snap.ContestantCaseNumber.HasValue
            ? snap.Cases.FirstOrDefault(c => c.CaseNumber == snap.ContestantCaseNumber.Value)?.Amount
            : null;

        // Takes the maximum over offers whose decision is not exactly "WHAT IF"; if every entry is
        // a what-if, that maximum is null and the maximum over all offers is used. With no history
        // at all, the current banker offer is used, which may be null.
        decimal? highestOffer = snap.OfferHistory.Count > 0
            ? snap.OfferHistory.Where(o => o.Decision != "WHAT IF").Select(o => (decimal?)o.ActualAmount).Max() ?? snap.OfferHistory.Max(o => o.ActualAmount)
            : snap.CurrentBankerOffer;

        // Example: a 50,000 deal against a held case worth 10,000 gives 40,000, while a held case
        // worth 100,000 gives -50,000.
        decimal? beatDelta = (snap.FinalPayout.HasValue && contestantCaseValue.HasValue &&
                              snap.Outcome == GameOutcome.DealAccepted)
            ? snap.FinalPayout.Value - contestantCaseValue.Value
            : null;

        var offerRounds = snap.OfferHistory.Select(o => new AiOfferRoundTelemetry
        {
            RoundNumber = o.RoundNumber,
            CasesRemaining = o.CasesRemaining,
            ExpectedValue = o.ExpectedValue,
            SuggestedAmount = o.SuggestedAmount,
            ActualAmount = o.ActualAmount,
            HostOverrideDelta = o.ActualAmount - o.SuggestedAmount,
            SuggestedPctOfEv = o.ExpectedValue > 0 ? Math.Round(o.SuggestedAmount / o.ExpectedValue, 4) : 0m,
            ActualPctOfEv = o.ExpectedValue > 0 ? Math.Round(o.ActualAmount / o.ExpectedValue, 4) : 0m,
            IsProveoutWhatIf = string.Equals(o.Decision, "WHAT IF", StringComparison.OrdinalIgnoreCase),
            Decision = o.Decision,
            TimestampUtc = o.TimestampUtc
        }).ToList();

        // A missing telemetry id becomes "legacy_" plus the start time as yyyyMMdd_HHmmss plus the
        // saved game id or 0; otherwise the id is sanitized for use in a file name.
        return new AiGameTelemetryDocument
        {
            SchemaVersion = 1,
            SessionId = string.IsNullOrWhiteSpace(snap.TelemetrySessionId)
                ? $"legacy_{snap.StartedUtc:yyyyMMdd_HHmmss}_{snap.SavedGameId ?? 0}"
                : SanitizeSessionId(snap.TelemetrySessionId),
            SavedGameId = snap.SavedGameId,
            StartedUtc = snap.StartedUtc,
            UpdatedUtc = nowUtc,
            CompletedUtc = completed ? nowUtc : null,
            IsCompleted = completed,
            VenueName = snap.VenueName,
            HostName = snap.HostName,
            ContestantName = snap.ContestantName,
            PresetName = snap.PresetName,
            CurrencySymbol = snap.CurrencySymbol,
            CaseCount = snap.Cases.Count,
            BoardTopPrize = boardTopPrize,
            EffectiveBankerPersonality = effectivePersonality.ToString(),
            IsMulliganLocked = mulliganLocked,
            IsProveoutBoostEnabled = snap.DramaticProveoutOffers,
            RoundSchedule = snap.RoundSchedule.ToList(),
            CurrentPhase = snap.Phase,
            Outcome = snap.Outcome,
            CurrentRound = snap.CurrentRound,
            CasesOpenedCount = snap.Cases.Count(c => c.IsOpened),
            UnopenedCasesCount = snap.Cases.Count(c => !c.IsOpened),
            ContestantCaseNumber = snap.ContestantCaseNumber,
            ContestantCaseValue = contestantCaseValue,
            AcceptedDealAmount = snap.AcceptedDealAmount,
            SwappedFinalCase = snap.SwappedFinalCase,
            FinalPayout = snap.FinalPayout,
            HighestBankerOffer = highestOffer,
            BeatTheBankerDelta = beatDelta,
            Notes = snap.Notes,
            OfferRounds = offerRounds,
            Cases = snap.Cases.ToList(),
            Events = snap.EventLog.ToList()
        };
    }

    /// <summary>
    /// Whitespace-only or null input becomes "unknown"; otherwise the id is trimmed and each
    /// character not allowed in a file name is replaced with '_'.
    /// </summary>
    private static string SanitizeSessionId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "unknown";
        }
        var safe = raw.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        return new string(safe.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
