using DealOrNoDeal.Models;

namespace DealOrNoDeal.Services;

/// <summary>The crash checkpoint that lets an interrupted game be restored on the next start.</summary>
public interface IGameRecoveryService
{
    bool IsRecoverablePhase(GamePhase phase);
    bool HasPendingCheckpoint();
    void SaveCheckpoint(DealGameEngine engine, AudienceSceneMode sceneOverride, bool isCleanExit = false);
    void WaitForPendingWrites(int timeoutMs = 3000);
    RecoveryCheckpoint? TryLoadCheckpoint();
    void ClearCheckpoint();
}
