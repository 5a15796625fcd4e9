using DealOrNoDeal.Models;

namespace DealOrNoDeal.Services;

/// <summary>
/// Captures live game progress for the AI tuning engine. Each mutation on
/// <see cref="DealGameEngine"/> buffers the latest game state in memory; a
/// single background writer flushes one JSON file per <c>SessionId</c>,
/// overwriting it in place so the file always reflects the current game
/// (in-progress or completed). Files older than the retention window are
/// pruned on startup by <see cref="PurgeExpiredFiles"/>.
/// </summary>
public interface IAiTelemetryService
{
    /// <summary>
    /// Queues the current game state for a background write; nothing is queued while the engine is
    /// idle or has no cases.
    /// </summary>
    void WriteProgress(DealGameEngine engine);
    int PurgeExpiredFiles(int retentionDays = AiTelemetryService.DefaultRetentionDays,
                          DateTime? referenceUtc = null);
    /// <summary>
    /// Returns and deletes finished games; in-progress ones are included only on request.
    /// </summary>
    List<AiGameTelemetryDocument> ReadAndConsumeForAi(bool includeInProgress = false);
    void WaitForPendingWrites(int timeoutMs = 3000);
}
