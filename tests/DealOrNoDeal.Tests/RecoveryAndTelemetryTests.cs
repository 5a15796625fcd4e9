/*
 * Tests crash recovery and AI telemetry against files in the base class's temporary folder, Dir.
 * Recovery writes a checkpoint holding an engine snapshot and a scene override, but only in active
 * phases, and it deletes the file once the game is idle or over. Telemetry writes one file per
 * game session. Reading returns completed games and deletes their files, and it returns
 * in-progress games only when asked.
 */
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using Xunit;

namespace DealOrNoDeal.Tests;

public class RecoveryAndTelemetryTests : TempFolderTests
{
    [Fact]
    public void EveryActivePhaseIsRecoverableButNotIdleOrGameOver()
    {
        // Every phase except Idle and GameOver can be recovered.
        var recovery = new GameRecoveryService(Path.Combine(Dir, "recovery.json"));

        foreach (var phase in Enum.GetValues<GamePhase>())
        {
            Assert.Equal(phase is not (GamePhase.Idle or GamePhase.GameOver), recovery.IsRecoverablePhase(phase));
        }
    }

    [Fact]
    public void CheckpointIsSavedLoadedAndClearedWithTheGame()
    {
        string path = Path.Combine(Dir, "sub", "recovery.json");
        var recovery = new GameRecoveryService(path);
        // Saving an idle engine leaves nothing to load.
        recovery.SaveCheckpoint(new DealGameEngine(), AudienceSceneMode.Auto);
        Assert.Null(recovery.TryLoadCheckpoint());

        var engine = TestGame.Start();
        engine.SelectContestantCase(16);
        engine.InteractWithCase(1, false);
        recovery.SaveCheckpoint(engine, AudienceSceneMode.GameBoard);

        // The save had to create the missing sub folder for a checkpoint to exist here.
        Assert.True(recovery.HasPendingCheckpoint());
        var checkpoint = recovery.TryLoadCheckpoint()!;
        Assert.Equal(AudienceSceneMode.GameBoard, checkpoint.SceneOverride);
        var restored = new DealGameEngine();
        // Restoring the snapshot into a new engine brings back the phase, the opens left in round
        // one, the contestant pick and every case's state.
        restored.RestoreFromSnapshot(checkpoint.Snapshot);
        Assert.Equal((GamePhase.OpenCases, 3, (int?)16), (restored.Phase, restored.CasesRemainingToOpenThisRound, restored.ContestantCaseNumber));
        Assert.Equal(engine.Cases.Select(TestGame.Key), restored.Cases.Select(TestGame.Key));

        recovery.ClearCheckpoint();
        Assert.False(File.Exists(path));

        // A checkpoint left from play is removed once the game is over.
        recovery.SaveCheckpoint(engine, AudienceSceneMode.Auto);
        Assert.True(recovery.HasPendingCheckpoint());
        // Drives the saved game to GameOver, after which the next save deletes the existing
        // checkpoint instead of writing one.
        engine.TriggerBankerCallNow();
        engine.PresentBankerOffer();
        engine.AcceptDeal();
        recovery.SaveCheckpoint(engine, AudienceSceneMode.Auto);
        Assert.False(File.Exists(path));
        Assert.Null(recovery.TryLoadCheckpoint());
    }

    [Fact]
    public void TelemetryHoldsBackInProgressGamesUnlessAskedAndConsumesWhatItReturns()
    {
        var telemetry = new AiTelemetryService(Dir);
        // An idle engine produces no game file. The wait lets any queued write finish before the
        // folder is checked.
        telemetry.WriteProgress(new DealGameEngine());
        telemetry.WaitForPendingWrites();
        Assert.Empty(Directory.GetFiles(Dir, "game_*"));

        var playing = TestGame.Start();
        playing.SelectContestantCase(16);
        var done = TestGame.AtBankerCall();
        done.PresentBankerOffer(150m);
        done.AcceptDeal();
        telemetry.WriteProgress(playing);
        telemetry.WriteProgress(done);

        // By default only the finished game comes back, and its file is deleted while the
        // in-progress game's file remains.
        var finished = Assert.Single(telemetry.ReadAndConsumeForAi());
        Assert.Equal((done.TelemetrySessionId, true, GameOutcome.DealAccepted), (finished.SessionId, finished.IsCompleted, finished.Outcome));
        // The delta is the $150 payout minus the $500 in contestant case #16, which gives -350.
        Assert.Equal(((decimal?)150m, (decimal?)-350m, 16), (finished.FinalPayout, finished.BeatTheBankerDelta, finished.CaseCount));
        Assert.True(File.Exists(telemetry.GetFilePathForSession(playing.TelemetrySessionId)));

        var inProgress = Assert.Single(telemetry.ReadAndConsumeForAi(includeInProgress: true));
        Assert.Equal((playing.TelemetrySessionId, false, GamePhase.OpenCases), (inProgress.SessionId, inProgress.IsCompleted, inProgress.CurrentPhase));
        // Asking for in-progress games returns and deletes the last file, leaving the folder
        // empty.
        Assert.Empty(Directory.GetFiles(Dir));
    }
}
