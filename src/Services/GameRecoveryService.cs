/*
 * Saves game snapshots to a JSON file so an interrupted game can be resumed after a restart.
 * SaveCheckpoint captures the snapshot on the caller's thread and hands it to a background writer
 * through a one-slot mailbox, _pending, so rapid saves collapse into the newest one. _queueLock
 * guards the mailbox and writer flag, and _fileLock serialises every write, read and delete of the
 * file. Loading and clearing first wait, up to three seconds, for writers counted in the static
 * s_activeWriters, which is shared by all instances.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DealOrNoDeal.Models;
using Selvavel.Shared;

namespace DealOrNoDeal.Services
{
    /// <summary>
    /// Full game state checkpoint for resuming an interrupted session after app restart.
    /// </summary>
    public sealed class RecoveryCheckpoint
    {
        public GameSnapshot Snapshot { get; set; } = new();
        public AudienceSceneMode SceneOverride { get; set; }
        public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
        public bool WasCleanExit { get; set; }
    }

    /// <summary>
    /// On-disk checkpoint (<c>dealornodeal_recovery.json</c>) for crash / power-loss recovery,
    /// written by an off-thread writer.
    /// </summary>
    public sealed class GameRecoveryService : IGameRecoveryService
    {
        /// <summary>
        /// Enums are stored as names, and reading ignores property-name case. Output is compact.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly object _fileLock = new();
        private readonly object _queueLock = new();
        private RecoveryCheckpoint? _pending;
        private bool _writerRunning;
        /// <summary>
        /// Static, so WaitForPendingWrites waits for the writers of every instance, not just this
        /// one.
        /// </summary>
        private static int s_activeWriters;

        /// <summary>
        /// A custom path is used as given, and otherwise the file sits in Globals.DataDir. The
        /// parent folder is created either way, so later writes don't fail on a missing directory.
        /// </summary>
        public GameRecoveryService(string? customCheckpointPath = null)
        {
            if (!string.IsNullOrWhiteSpace(customCheckpointPath))
            {
                CheckpointPath = customCheckpointPath;
            }
            else
            {
                Directory.CreateDirectory(Globals.DataDir);
                CheckpointPath = Path.Combine(Globals.DataDir, "dealornodeal_recovery.json");
            }

            // A bare file name yields no directory, so creation is skipped.
            string? dir = Path.GetDirectoryName(CheckpointPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
        }

        public string CheckpointPath { get; }

        /// <summary>Phases where a resume is meaningful (all active game phases).</summary>
        public bool IsRecoverablePhase(GamePhase phase) =>
            phase is GamePhase.CaseStaged or GamePhase.CaseSelection or GamePhase.BankerCalling
                or GamePhase.OpeningCases or GamePhase.BankerOffer or GamePhase.FinalTwoDecision or GamePhase.Proveout
                or GamePhase.ProveoutOffer;

        /// <summary>True when a valid, recoverable checkpoint exists on disk.</summary>
        public bool HasPendingCheckpoint()
        {
            // TryLoadCheckpoint already rejects snapshots without cases. The extra phase test
            // means a saved GameOver snapshot returns false. Loading can block for up to three
            // seconds while writers finish.
            RecoveryCheckpoint? cp = TryLoadCheckpoint();
            return cp != null && cp.Snapshot.Cases.Count > 0 && IsRecoverablePhase(cp.Snapshot.Phase);
        }

        public void SaveCheckpoint(DealGameEngine engine, AudienceSceneMode sceneOverride, bool isCleanExit = false)
        {
            ArgumentNullException.ThrowIfNull(engine);

            // Nothing is saved outside active phases. The file is deleted only on a clean exit or
            // at GameOver, and in other inactive phases it is left as it is.
            if (engine.Cases.Count == 0 || !IsRecoverablePhase(engine.Phase))
            {
                if (isCleanExit || engine.Phase == GamePhase.GameOver)
                    ClearCheckpoint();
                return;
            }

            var checkpoint = new RecoveryCheckpoint
            {
                Snapshot = engine.CreateSnapshot(),
                SceneOverride = sceneOverride,
                SavedUtc = DateTime.UtcNow,
                WasCleanExit = isCleanExit,
            };

            bool shouldStart;
            lock (_queueLock)
            {
                // Replaces any checkpoint that has not been written yet, because only the newest
                // state matters.
                _pending = checkpoint;
                shouldStart = !_writerRunning;
                if (shouldStart)
                {
                    _writerRunning = true;
                    // The counter is raised inside the lock before the task starts, so a waiter
                    // sees the write at once.
                    Interlocked.Increment(ref s_activeWriters);
                }
            }

            if (shouldStart)
                _ = Task.Run(WriterLoop);
        }

        private void WriterLoop()
        {
            try
            {
                while (true)
                {
                    RecoveryCheckpoint checkpoint;
                    lock (_queueLock)
                    {
                        // A null here means the mailbox is empty.
                        checkpoint = _pending!;
                        _pending = null;
                        if (checkpoint == null)
                        {
                            // The flag is cleared under the same lock that Save checks. A
                            // concurrent save therefore either has its checkpoint picked up by
                            // this loop or starts a new writer.
                            _writerRunning = false;
                            return;
                        }
                    }

                    lock (_fileLock)
                    {
                        try
                        {
                            AtomicJsonFile.Serialize(CheckpointPath, checkpoint, JsonOptions);
                        }
                        catch (Exception ex)
                        {
                            // A failed write is logged, and the loop moves on to any newer
                            // checkpoint.
                            Globals.LogError(nameof(DealOrNoDeal), "GameRecoveryService.SaveCheckpoint", ex);
                        }
                    }
                }
            }
            finally
            {
                // Runs even on unexpected exits, so waiters never spin until the timeout for a
                // dead writer.
                Interlocked.Decrement(ref s_activeWriters);
            }
        }

        /// <summary>Wait for async checkpoint writes to land on disk (e.g. after crash recovery).</summary>
        public void WaitForPendingWrites(int timeoutMs = 3000)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 5 ms and returns quietly when timeoutMs runs out, even if a write is
            // still in flight.
            while (Volatile.Read(ref s_activeWriters) > 0 && sw.ElapsedMilliseconds < timeoutMs)
                Thread.Sleep(5);
        }

        public RecoveryCheckpoint? TryLoadCheckpoint()
        {
            // Waits so that a checkpoint saved just before is read instead of an older file.
            WaitForPendingWrites();

            lock (_fileLock)
            {
                if (!File.Exists(CheckpointPath))
                    return null;

                try
                {
                    string json = File.ReadAllText(CheckpointPath);
                    if (string.IsNullOrWhiteSpace(json))
                        return null;

                    var cp = JsonSerializer.Deserialize<RecoveryCheckpoint>(json, JsonOptions);
                    // The phase is not checked here, so callers needing a resumable game use
                    // HasPendingCheckpoint.
                    if (cp?.Snapshot == null || cp.Snapshot.Cases.Count == 0)
                        return null;

                    return cp;
                }
                catch (Exception ex)
                {
                    // Corrupt JSON and I/O errors both count as having no checkpoint.
                    Globals.LogError(nameof(DealOrNoDeal), "GameRecoveryService.TryLoadCheckpoint", ex);
                    return null;
                }
            }
        }

        public void ClearCheckpoint()
        {
            // Drops the queued checkpoint first, then waits, so the running write can't recreate
            // the file after the delete.
            lock (_queueLock)
                _pending = null;

            WaitForPendingWrites();

            lock (_fileLock)
            {
                try
                {
                    if (File.Exists(CheckpointPath))
                        File.Delete(CheckpointPath);

                    // Also removes any leftover ".tmp" file beside the checkpoint.
                    string tmp = CheckpointPath + ".tmp";
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch (Exception ex)
                {
                    Globals.LogError(nameof(DealOrNoDeal), "GameRecoveryService.ClearCheckpoint", ex);
                }
            }
        }
    }
}
