/*
 * Plays game audio through WPF MediaPlayer instances: a looping background bed, a single exclusive
 * cue slot, tracked one-shot effects, and players that are fading out. Each sound is turned into a
 * file path on a worker thread. The path is either a custom folder file, a bundled resource copied
 * to a per-process temp folder, or a WAV synthesized in memory. Playback is then dispatched to the
 * UI thread, where all player state is touched. Stale async requests are dropped by checking a cue
 * ticket or silence epoch captured at request time against the current values, which the cancel
 * paths increment. The background bed follows the last phase, scene and intro flag given to
 * SyncGameAudioState, plus the enable, BGM and volume settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DealOrNoDeal.Models;

namespace DealOrNoDeal.Services;

/// <summary>
/// Deal sound stingers (custom or bundled assets, procedural fallback): default BGM loop during play,
/// with still-needed effects layered over it and BGM suspended during the dramatic sting.
/// </summary>
public sealed class DealSoundService : IDealSoundService, IDisposable
{
    /// <summary>
    /// Multiplier applied to every synthesized sample before it is converted to 16-bit PCM.
    /// </summary>
    private const double GenGain = 1.0;
    /// <summary>
    /// Scales the slider volume for the background bed only; at the default volume 0.85 the bed
    /// plays at 0.85 × 0.34 = 0.289.
    /// </summary>
    private const double BgmGainFactor = 0.34;

    private bool _isEnabled = true;
    private bool _isBgmEnabled = true;
    private double _volume = 0.85;
    /// <summary>
    /// Includes the process id so two running instances never write into the same cache folder;
    /// Dispose deletes it.
    /// </summary>
    private readonly string _cacheDir = Path.Combine(Path.GetTempPath(), $"DealOrNoDeal_sfx_{Environment.ProcessId}");
    /// <summary>
    /// Maps a cache key (with an _mp3, _wav or _synth suffix, or a bare caller name from PlayAsync)
    /// to the temp file already written for it, so each asset is written at most once per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _cachedFiles = new();
    private readonly string? _customSoundsDir;
    /// <summary>
    /// The one exclusive cue slot; starting any exclusive cue closes whatever player is here first.
    /// </summary>
    private MediaPlayer? _cuePlayer;
    /// <summary>
    /// Cache key of the cue currently in _cuePlayer, used by StopExclusiveCue and
    /// FadeOutOpeningIntro to act only on their own cue.
    /// </summary>
    private string? _activeCueKey;
    private readonly List<MediaPlayer> _activeOneShots = [];
    /// <summary>
    /// Players detached from the cue slot while their volume ramps down; membership is what lets a
    /// ramp keep adjusting and finally close a player.
    /// </summary>
    private readonly List<MediaPlayer> _fadingPlayers = [];
    private MediaPlayer? _bgmPlayer;
    /// <summary>
    /// Tracks whether Play was last called on the bed, so pause and resume are not repeated.
    /// </summary>
    private bool _bgmIsPlaying;
    /// <summary>
    /// Last values passed to SyncGameAudioState; ApplyBgmStateOnUi reads these rather than taking
    /// parameters, so property setters can re-apply the BGM state too.
    /// </summary>
    private GamePhase _lastPhase;
    private bool _lastOpeningIntroVisible;
    private AudienceSceneMode _lastScene = AudienceSceneMode.TitleScreen;
    private bool _disposed;

    /// <summary>
    /// Cache key of an exclusive cue whose file is still being resolved, letting a stop request for
    /// that key cancel it before it starts.
    /// </summary>
    private string? _pendingCueKey;
    /// <summary>
    /// Bumped on every new exclusive request and on cancels; a resolved cue plays only if its
    /// captured ticket still equals this.
    /// </summary>
    private int _cueTicket;
    /// <summary>
    /// Bumped on silence edges (disable, blackout, StopAll); one-shots resolved under an older
    /// epoch are discarded.
    /// </summary>
    private int _silenceEpoch;

    public DealSoundService(string? customSoundsDir = null)
    {
        _customSoundsDir = customSoundsDir;
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // The field is written on the calling thread at once, so the synchronous gates in the
            // Play methods see the new value before the dispatched work runs.
            if (_isEnabled == value) return;
            _isEnabled = value;
            // Hop the UI thread before touching MediaPlayer state. Disabling silences everything
            // and invalidates in-flight async audio; enabling re-applies the BGM state.
            DispatchUi(() =>
            {
                if (!value)
                {
                    CancelPendingAudioOnUi();
                    CloseCuePlayerOnUi();
                    CloseFadingPlayersOnUi();
                    PauseBgmOnUi();
                    CloseAllOneShotsOnUi();
                }
                else
                {
                    ApplyBgmStateOnUi();
                }
            });
        }
    }

    public bool IsBgmEnabled
    {
        get => _isBgmEnabled;
        set
        {
            if (_isBgmEnabled == value) return;
            _isBgmEnabled = value;
            // ApplyBgmStateOnUi pauses the bed when disabled and resumes or creates it when
            // enabled and the game board is showing.
            DispatchUi(ApplyBgmStateOnUi);
        }
    }

    public double Volume
    {
        get => _volume;
        set
        {
            // Clamped to 0..1, e.g. 1.4 becomes 1 and -0.2 becomes 0.
            var clamped = Math.Clamp(value, 0, 1);
            _volume = clamped;
            DispatchUi(() =>
            {
                if (_cuePlayer is not null) _cuePlayer.Volume = clamped;
                if (_bgmPlayer is not null) _bgmPlayer.Volume = clamped * BgmGainFactor;

                // One-shot effects should follow the slider too.
                foreach (var player in _activeOneShots)
                {
                    try { player.Volume = clamped; }
                    catch { /* ignore */ }
                }

                // Volume also gates the bed: at or below 0.001 it counts as silent, so dragging to
                // zero pauses the bed and raising it again resumes it.
                ApplyBgmStateOnUi();
            });
        }
    }

    public void PlayCaseSelect()
    {
        // Selecting a case ends the looping choose-case prompt before the click sound.
        StopChooseCase();
        // PlayAsync caches the generated WAV under the caller's name, so this sequence is
        // synthesized once and the file is reused afterwards.
        PlayAsync(() => GenerateToneSequence(
        [
            (660, 55, 0.30),
            (880, 80, 0.32)
        ]));
    }

    public void PlayCaseLatch()
    {
        // Uses a bundled or custom "open_case" asset when one exists, otherwise the synthesized
        // latch sound.
        PlayOptionalAudio("open_case", "OpenCaseCue", GenerateCaseLatch);
    }

    public void PlaySuspenseDrumroll()
    {
        PlayAsync(GenerateDrumroll);
    }

    public void PlayLowReveal()
    {
        PlayAsync(() => GenerateToneSequence(
        [
            (523.25, 75, 0.30),
            (659.25, 75, 0.32),
            (783.99, 150, 0.34)
        ]));
    }

    public void PlayHighReveal()
    {
        // The "groan" asset is shared with PlayTopPrizeEliminated; only the synthesized fallbacks
        // differ, and they are cached under separate keys.
        PlayOptionalAudio("groan", "GroanCue", () => GenerateToneSequence(
        [
            (220.00, 150, 0.38),
            (185.00, 170, 0.38),
            (146.83, 280, 0.40)
        ]));
    }

    public void PlayTopPrizeEliminated()
    {
        PlayOptionalAudio("groan", "TopPrizeGroanCue", () => GenerateToneSequence(
        [
            (293.66, 140, 0.40),
            (261.63, 140, 0.40),
            (220.00, 160, 0.40),
            (130.81, 380, 0.44)
        ]));
    }

    public void PlayBankerRing()
    {
        // Pauses rather than closes the bed, so it resumes from the same position when
        // ApplyBgmStateOnUi next runs.
        PlayExclusiveCue("banker_ring", "BankerRingCue", pauseBgm: true, stopBgm: false, fallbackWavFactory: GeneratePhoneRing);
    }

    public void StopBankerRing()
    {
        StopExclusiveCue("BankerRingCue");
    }

    public void PlayOfferReveal()
    {
        // The ring is stopped first so the offer jingle is not layered over it.
        StopBankerRing();
        PlayAsync(() => GenerateToneSequence(
        [
            (392.00, 110, 0.32),
            (493.88, 110, 0.34),
            (587.33, 120, 0.36),
            (783.99, 260, 0.40)
        ]));
    }

    public void PlayDealAccepted()
    {
        // The deal_yes sound is a one-shot, so it can overlap the exclusive accept cue started
        // below.
        PlayOptionalAudio("deal_yes", "DealYesCue", () => GenerateToneSequence(
        [
            (523.25, 95, 0.36),
            (659.25, 95, 0.36),
            (783.99, 95, 0.36),
            (1046.50, 140, 0.40),
            (783.99, 85, 0.34),
            (1046.50, 320, 0.42)
        ]));

        // The exclusive accept cue stops the BGM when an asset exists; otherwise the BGM is closed directly.
        if (HasCustomAudio("accept_offer"))
        {
            PlayExclusiveCue("accept_offer", "AcceptOfferCue", pauseBgm: false, stopBgm: true);
        }
        else
        {
            // The bed is closed rather than paused; it is only recreated by ApplyBgmStateOnUi in
            // an active phase.
            DispatchUi(CloseBgmPlayerOnUi);
        }
    }

    public void PlayNoDeal()
    {
        PlayOptionalAudio("no_deal", "NoDealCue", () => GenerateToneSequence(
        [
            (196.00, 90, 0.40),
            (261.63, 110, 0.40),
            (329.63, 200, 0.42)
        ]));
    }

    public void PlayGrandWinner()
    {
        // Same cue key as the accept cue in PlayDealAccepted, so either call replaces the other in
        // the exclusive slot.
        PlayExclusiveCue("accept_offer", "AcceptOfferCue", pauseBgm: false, stopBgm: true, fallbackWavFactory: () => GenerateToneSequence(
        [
            (523.25, 90, 0.38),
            (659.25, 90, 0.38),
            (783.99, 90, 0.38),
            (1046.50, 120, 0.42),
            (987.77, 80, 0.36),
            (1046.50, 120, 0.42),
            (1318.51, 360, 0.45)
        ]));
    }

    public void PlayOpeningIntro()
    {
        PlayExclusiveCue("opening_theme", "OpeningThemeCue", pauseBgm: false, stopBgm: true, fallbackWavFactory: () => GenerateToneSequence(
        [
            (392.00, 140, 0.36),
            (523.25, 140, 0.38),
            (659.25, 160, 0.40),
            (783.99, 340, 0.44)
        ]));
    }

    public void StopOpeningIntro()
    {
        StopExclusiveCue("OpeningThemeCue");
    }

    public void FadeOutOpeningIntro(int durationMs = 1150)
    {
        // A zero or negative duration means stop immediately instead of ramping.
        if (durationMs <= 0)
        {
            StopOpeningIntro();
            return;
        }

        DispatchUi(() =>
        {
            // Cancels an opening theme still being resolved, so it cannot start after the fade was
            // requested.
            CancelPendingCueOnUi("OpeningThemeCue");

            if (!string.Equals(_activeCueKey, "OpeningThemeCue", StringComparison.Ordinal) || _cuePlayer is null)
                return;

            // Detaching the player from the cue slot lets a new exclusive cue start without
            // cutting the fade short; listing it in _fadingPlayers still lets StopAll, blackout or
            // disabling close it.
            var player = _cuePlayer;
            _cuePlayer = null;
            _activeCueKey = null;
            _fadingPlayers.Add(player);

            var startVolume = Math.Max(0, player.Volume);
            // The ramp runs without being awaited; its own DispatchUi calls return to the UI
            // thread for every player access.
            _ = RampDownAndCloseAsync(player, startVolume, durationMs);
        });
    }

    // Ramps the volume down in fixed steps with an eased curve, then stops and closes the player.
    private async System.Threading.Tasks.Task RampDownAndCloseAsync(MediaPlayer player, double startVolume, int durationMs)
    {
        const int stepMs = 40;
        // Integer step count: the default 1150 ms gives 1150 / 40 = 28 steps; 30 ms still gives
        // one step.
        var steps = Math.Max(1, durationMs / stepMs);
        try
        {
            for (var i = 1; i <= steps; i++)
            {
                await System.Threading.Tasks.Task.Delay(stepMs);
                if (_disposed) break;
                // The curve (1 - t)^1.35 drops faster than linear early: halfway (t = 0.5) the
                // volume is about 0.39 of the start, and the last step reaches 0.
                var t = i / (double)steps;
                var eased = Math.Pow(Math.Max(0, 1 - t), 1.35);
                var nextVol = startVolume * eased;
                DispatchUi(() =>
                {
                    // If the player was already closed by StopAll or a blackout it is no longer
                    // listed, so the ramp leaves it alone.
                    if (!_fadingPlayers.Contains(player)) return;
                    try { player.Volume = nextVol; }
                    catch { /* ignore teardown */ }
                });
            }
        }
        catch
        {
            // ignore ramp faults
        }

        DispatchUi(() =>
        {
            // Remove succeeds only when nothing else closed the player, so Stop and Close run
            // once.
            if (_fadingPlayers.Remove(player))
            {
                try { player.Stop(); }
                catch { /* ignore */ }
                try { player.Close(); }
                catch { /* ignore */ }
            }
        });
    }

    public void PlayChooseCase()
    {
        PlayExclusiveCue("choose_case", "ChooseCaseCue", pauseBgm: true, stopBgm: false, fallbackWavFactory: () => GenerateToneSequence(
        [
            (440.00, 110, 0.34),
            (554.37, 110, 0.36),
            (659.25, 220, 0.38)
        ]));
    }

    public void StopChooseCase()
    {
        StopExclusiveCue("ChooseCaseCue");
    }

    /// <summary>
    /// The three values are stored on the calling thread before dispatch so ApplyBgmStateOnUi sees
    /// the newest state even if earlier dispatches are still queued.
    /// </summary>
    public void SyncGameAudioState(GamePhase phase, AudienceSceneMode effectiveScene, bool isOpeningIntroVisible)
    {
        _lastPhase = phase;
        _lastScene = effectiveScene;
        _lastOpeningIntroVisible = isOpeningIntroVisible;
        DispatchUi(() =>
        {
            // Blackout is silence.
            if (effectiveScene == AudienceSceneMode.Blackout)
            {
                // One-shots are not closed here; the epoch bump only stops ones still resolving
                // from starting. The bed is paused by ApplyBgmStateOnUi because the scene is no
                // longer the game board.
                CancelPendingAudioOnUi();
                CloseCuePlayerOnUi();
                CloseFadingPlayersOnUi();
            }

            ApplyBgmStateOnUi();
        });
    }

    public void StopAll()
    {
        DispatchUi(() =>
        {
            // Unlike the disable path, the bed is closed rather than paused, so the next
            // activation reopens it from the start.
            CancelPendingAudioOnUi();
            CloseCuePlayerOnUi();
            CloseFadingPlayersOnUi();
            CloseBgmPlayerOnUi();
            CloseAllOneShotsOnUi();
        });
    }

    /// <summary>
    /// Returns an existing custom audio file path when present. Priority:
    /// custom sounds folder -> app Sounds folder -> startup Sounds folder -> null.
    /// </summary>
    public string? ResolveExternalAudioPath(string cueBaseName)
    {
        if (string.IsNullOrWhiteSpace(cueBaseName))
            return null;

        // The custom folder is skipped when null or blank; roots are searched in order and the
        // first match wins.
        var roots = new[]
        {
            _customSoundsDir ?? string.Empty,
            Path.Combine(AppContext.BaseDirectory, "Sounds"),
            Path.Combine(Selvavel.Shared.Globals.StartupPath, "Sounds")
        };

        var extensions = new[] { ".mp3", ".wav" };
        // Roots form the outer loop, so a custom groan.wav wins over an app-folder groan.mp3;
        // within one root .mp3 is tried before .wav.
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                continue;

            foreach (var ext in extensions)
            {
                var candidate = Path.Combine(root, $"{cueBaseName}{ext}");
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// True when any bundled or folder-based custom asset exists for this cue base name.
    /// </summary>
    public bool HasCustomAudio(string cueBaseName)
    {
        // Each call re-checks the disk and the resources; nothing here is cached except successful
        // resource reads.
        if (ResolveExternalAudioPath(cueBaseName) is not null)
            return true;

        // Assets compiled into the assembly (assets/*.mp3|*.wav).
        return ReadBundledAsset($"assets/{cueBaseName}.mp3") is not null
            || ReadBundledAsset($"assets/{cueBaseName}.wav") is not null;
    }

    private string? ResolveOrCachePlayableFile(string cueBaseName, string cacheKey, Func<byte[]?>? fallbackWavFactory)
    {
        // External files are returned by their own path and are not copied or cached, so replacing
        // a file on disk takes effect on the next play.
        var external = ResolveExternalAudioPath(cueBaseName);
        if (!string.IsNullOrWhiteSpace(external))
            return external;

        // Preference: bundled MP3 -> bundled WAV -> generated WAV fallback.
        var mp3Bytes = ReadBundledAsset($"assets/{cueBaseName}.mp3");
        if (mp3Bytes is not null && mp3Bytes.Length > 0)
        {
            // GetOrAdd keys include the format, so the bundled MP3 is extracted once per cache
            // key; keys sharing a cue base name write the same temp file name.
            return _cachedFiles.GetOrAdd($"{cacheKey}_mp3", _ =>
            {
                Directory.CreateDirectory(_cacheDir);
                var path = Path.Combine(_cacheDir, $"{cueBaseName}.mp3");
                File.WriteAllBytes(path, mp3Bytes);
                return path;
            });
        }

        var wavBytes = ReadBundledAsset($"assets/{cueBaseName}.wav");
        if (wavBytes is not null && wavBytes.Length > 0)
        {
            return _cachedFiles.GetOrAdd($"{cacheKey}_wav", _ =>
            {
                Directory.CreateDirectory(_cacheDir);
                var path = Path.Combine(_cacheDir, $"{cueBaseName}.wav");
                File.WriteAllBytes(path, wavBytes);
                return path;
            });
        }

        // Only exclusive cues and optional sounds that pass a factory reach this; the BGM passes
        // null, so without an asset there is no bed.
        if (fallbackWavFactory is not null)
        {
            return _cachedFiles.GetOrAdd($"{cacheKey}_synth", _ =>
            {
                Directory.CreateDirectory(_cacheDir);
                // Synthesized files are named by cache key, not cue base name, so two cues sharing
                // an asset name still get distinct generated sounds.
                var path = Path.Combine(_cacheDir, $"{cacheKey}_synth.wav");
                File.WriteAllBytes(path, fallbackWavFactory());
                return path;
            });
        }

        return null;
    }

    private void ApplyBgmStateOnUi()
    {
        if (_disposed)
            return;

        // Outside a running game the bed is released entirely, while other inactive states below
        // only pause it and keep its position.
        if (_lastPhase is GamePhase.NotStarted or GamePhase.GameOver)
        {
            CloseBgmPlayerOnUi();
            return;
        }

        // Only play the bed on the real game board.
        var gameScreenActive = _isEnabled
            && _isBgmEnabled
            && _volume > 0.001
            && !_lastOpeningIntroVisible
            && _lastScene == AudienceSceneMode.GameBoard
            && _lastPhase is GamePhase.PlacingCase or GamePhase.EliminatingCases
                or GamePhase.BankerOfferReady or GamePhase.Finished;

        if (!gameScreenActive)
        {
            PauseBgmOnUi();
            return;
        }

        if (_bgmPlayer is not null)
        {
            // Reapplies the current volume before resuming, since the slider may have moved while
            // paused.
            _bgmPlayer.Volume = _volume * BgmGainFactor;
            if (!_bgmIsPlaying)
            {
                try
                {
                    _bgmPlayer.Play();
                    _bgmIsPlaying = true;
                }
                catch
                {
                    // ignore playback startup faults
                }
            }

            return;
        }

        // No player yet: resolve the file off the UI thread, then create the player back on it.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var path = ResolveOrCachePlayableFile("game_bgm", "GameBgmCue", null);
                if (string.IsNullOrWhiteSpace(path))
                    return;

                DispatchUi(() =>
                {
                    // A second concurrent request may have already created the player while this
                    // one resolved its file.
                    if (_disposed || _bgmPlayer is not null)
                        return;

                    // State may have changed while the file was resolving, so the same condition
                    // is checked again before creating the player.
                    var stillNeeded = _isEnabled
                        && _isBgmEnabled
                        && _volume > 0.001
                        && !_lastOpeningIntroVisible
                        && _lastScene == AudienceSceneMode.GameBoard
                        && _lastPhase is GamePhase.PlacingCase or GamePhase.EliminatingCases
                            or GamePhase.BankerOfferReady or GamePhase.Finished;

                    if (!stillNeeded)
                        return;

                    var player = new MediaPlayer { Volume = _volume * BgmGainFactor };
                    // Loops the bed by rewinding on end; the identity check ignores events from a
                    // player that has since been replaced or closed.
                    player.MediaEnded += (_, _) =>
                    {
                        if (_disposed || _bgmPlayer != player)
                            return;

                        try
                        {
                            player.Position = TimeSpan.Zero;
                            player.Play();
                        }
                        catch
                        {
                            // ignore loop restart faults while shutting down
                        }
                    };
                    player.MediaFailed += (_, _) =>
                    {
                        // A failed bed is closed only if it is still the current one, so the next
                        // ApplyBgmStateOnUi can try again.
                        if (_bgmPlayer == player)
                            CloseBgmPlayerOnUi();
                    };

                    _bgmPlayer = player;
                    player.Open(new Uri(path));
                    player.Play();
                    _bgmIsPlaying = true;
                });
            }
            catch
            {
                // ignore bgm start faults
            }
        });
    }

    private void PlayExclusiveCue(
        string cueBaseName,
        string cacheKey,
        bool pauseBgm,
        bool stopBgm,
        Func<byte[]?>? fallbackWavFactory = null)
    {
        // These checks run on the calling thread; the volume is captured now, so a later slider
        // change reaches the cue only through the Volume setter.
        if (!_isEnabled || _disposed || _volume <= 0.001)
            return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        var volume = _volume;
        var ticket = 0;
        // Lets the worker wait until the UI thread has issued this request's ticket; if called on
        // the UI thread, DispatchUi runs inline and it completes immediately.
        var registered = new System.Threading.Tasks.TaskCompletionSource<bool>();

        DispatchUi(() =>
        {
            _pendingCueKey = cacheKey;
            // Any later exclusive request or cancel increments the counter and makes this ticket
            // stale.
            ticket = ++_cueTicket;
            registered.SetResult(true);
        });

        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await registered.Task;

                var path = ResolveOrCachePlayableFile(cueBaseName, cacheKey, fallbackWavFactory);
                if (string.IsNullOrWhiteSpace(path))
                    return;

                dispatcher.BeginInvoke(() =>
                {
                    // Drops the cue if disposal, disabling or a newer request happened while the
                    // file was resolving.
                    if (_disposed || !_isEnabled || ticket != _cueTicket)
                        return;

                    _pendingCueKey = null;

                    // stopBgm takes precedence over pauseBgm. Neither end handler below resumes
                    // the bed; it restarts only when ApplyBgmStateOnUi next runs.
                    if (stopBgm)
                        CloseBgmPlayerOnUi();
                    else if (pauseBgm)
                        PauseBgmOnUi();

                    // Exclusive means one at a time: any cue still playing is closed before the
                    // new one takes the slot.
                    CloseCuePlayerOnUi();
                    var player = new MediaPlayer { Volume = volume };
                    player.MediaEnded += (_, _) =>
                    {
                        // The slot is cleared only if this player still owns it, so a late event
                        // does not clear a newer cue.
                        player.Close();

                        if (_cuePlayer == player)
                        {
                            _cuePlayer = null;
                            _activeCueKey = null;
                        }
                    };
                    player.MediaFailed += (_, _) =>
                    {
                        player.Close();

                        if (_cuePlayer == player)
                        {
                            _cuePlayer = null;
                            _activeCueKey = null;
                        }
                    };

                    _cuePlayer = player;
                    _activeCueKey = cacheKey;
                    player.Open(new Uri(path));
                    player.Play();
                });
            }
            catch
            {
                // ignore cue start faults
            }
        });
    }

    private void StopExclusiveCue(string cueKey)
    {
        DispatchUi(() =>
        {
            // Only touches the named cue: a different pending or playing exclusive cue is left
            // running.
            CancelPendingCueOnUi(cueKey);
            if (string.Equals(_activeCueKey, cueKey, StringComparison.Ordinal))
                CloseCuePlayerOnUi();
        });
    }

    // Must run on UI dispatcher only.
    private void CancelPendingCueOnUi(string cueKey)
    {
        // Only the latest pending key is tracked; a mismatch means the named cue is not pending,
        // so the ticket is left alone.
        if (string.Equals(_pendingCueKey, cueKey, StringComparison.Ordinal))
        {
            _pendingCueKey = null;
            _cueTicket++;
        }
    }

    // Any async audio (cue or SFX WAV) started before a silence edge must not dispatch onto a new scene.
    // Must run on UI dispatcher only.
    private void CancelPendingAudioOnUi()
    {
        _pendingCueKey = null;
        _cueTicket++;
        _silenceEpoch++;
    }

    private static void DispatchUi(Action action)
    {
        // Without a WPF application the action is silently dropped. On the UI thread it runs
        // inline; otherwise it is queued with BeginInvoke and the caller does not wait.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    private void CloseCuePlayerOnUi()
    {
        if (_cuePlayer is null)
            return;

        try { _cuePlayer.Stop(); }
        catch { /* ignore */ }

        try { _cuePlayer.Close(); }
        catch { /* ignore */ }

        _cuePlayer = null;
        _activeCueKey = null;
    }

    private void PauseBgmOnUi()
    {
        // Nothing to do when there is no bed or it is already paused, so repeated calls are
        // harmless.
        if (_bgmPlayer is null || !_bgmIsPlaying)
            return;

        try { _bgmPlayer.Pause(); }
        catch { /* ignore */ }

        _bgmIsPlaying = false;
    }

    private void CloseBgmPlayerOnUi()
    {
        if (_bgmPlayer is null)
            return;

        try { _bgmPlayer.Stop(); }
        catch { /* ignore */ }

        try { _bgmPlayer.Close(); }
        catch { /* ignore */ }

        // Clearing the field means the next activation builds a new player and resolves the file
        // again through the cache.
        _bgmPlayer = null;
        _bgmIsPlaying = false;
    }

    private void CloseAllOneShotsOnUi()
    {
        // Iterates a snapshot, then clears the list once all players are stopped and closed.
        foreach (var player in _activeOneShots.ToArray())
        {
            try { player.Stop(); }
            catch { /* ignore */ }

            try { player.Close(); }
            catch { /* ignore */ }
        }

        _activeOneShots.Clear();
    }

    private void CloseFadingPlayersOnUi()
    {
        foreach (var player in _fadingPlayers.ToArray())
        {
            try { player.Stop(); }
            catch { /* ignore */ }

            try { player.Close(); }
            catch { /* ignore */ }
        }

        _fadingPlayers.Clear();
    }

    // Lowercased resource key -> bytes; avoids re-reading compiled resources every play.
    private static readonly ConcurrentDictionary<string, byte[]> BundledAssetCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads compiled WPF pack content (for example <c>assets/open_case.mp3</c>) directly from the
    /// main assembly's .g.resources. Results are cached by normalized key (<see cref="BundledAssetCache" />).
    /// </summary>
    public static byte[]? ReadBundledAsset(string resourceKey)
    {
        // Normalizes the key the way it is compared, e.g. "\Assets\Open_Case.MP3" becomes
        // "assets/open_case.mp3".
        var key = resourceKey.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        if (BundledAssetCache.TryGetValue(key, out var cached))
            return cached;

        try
        {
            var assembly = typeof(DealSoundService).Assembly;
            // Compiled WPF content lives in the resource named "<assembly name>.g.resources"; the
            // fallback name is used only if the assembly name is null.
            var gResources = (assembly.GetName().Name ?? "DealOrNoDeal") + ".g.resources";
            using var stream = assembly.GetManifestResourceStream(gResources);
            if (stream is null)
                return null;

            using var reader = new ResourceReader(stream);
            // Scans every entry linearly until the matching key is found.
            foreach (System.Collections.DictionaryEntry item in reader)
            {
                if (item.Key is not string name || !string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Resource values are read through the general Stream type.
                if (item.Value is Stream s)
                {
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    var bytes = ms.ToArray();
                    BundledAssetCache[key] = bytes;
                    return bytes;
                }
            }
        }
        catch
        {
            // fall through
        }

        // Reached when the resource stream is missing, no entry matches, the value is not a
        // stream, or reading throws.
        return null;
    }

    /// <summary>
    /// With a null factory and no asset nothing plays; every caller here passes one.
    /// </summary>
    private void PlayOptionalAudio(string cueBaseName, string cacheKey, Func<byte[]>? fallbackWavFactory)
    {
        if (!_isEnabled || _disposed || _volume <= 0.001)
            return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        var volume = _volume;
        // Captured before the async work so a silence edge that happens meanwhile invalidates this
        // request.
        var epoch = _silenceEpoch;

        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var path = ResolveOrCachePlayableFile(cueBaseName, cacheKey, fallbackWavFactory);
                if (string.IsNullOrWhiteSpace(path))
                    return;

                dispatcher.BeginInvoke(() =>
                {
                    if (_disposed || !_isEnabled || epoch != _silenceEpoch)
                        return;

                    StartTrackedOneShotOnUi(path, volume);
                });
            }
            catch
            {
                // ignore optional audio start faults
            }
        });
    }

    /// <summary>
    /// The cache key defaults to the calling method's name, e.g. PlayCaseSelect writes
    /// PlayCaseSelect.wav, so each caller must always generate the same sound.
    /// </summary>
    private void PlayAsync(Func<byte[]> wavFactory, [CallerMemberName] string cacheKey = "")
    {
        if (!_isEnabled || _disposed || _volume <= 0.001)
            return;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        var volume = _volume;
        var epoch = _silenceEpoch;

        // Fire-and-forget synth/write on a worker thread; playback is dispatched to the UI thread.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // The factory runs at most once per key; afterwards the existing file is reused
                // even if the factory would produce something different.
                var path = _cachedFiles.GetOrAdd(cacheKey, key =>
                {
                    Directory.CreateDirectory(_cacheDir);
                    var name = Path.Combine(_cacheDir, $"{key}.wav");
                    File.WriteAllBytes(name, wavFactory());
                    return name;
                });

                dispatcher.BeginInvoke(() =>
                {
                    // Same guard as PlayOptionalAudio: a blackout, StopAll or disable since the
                    // call discards this sound.
                    if (_disposed || !_isEnabled || epoch != _silenceEpoch)
                        return;

                    StartTrackedOneShotOnUi(path, volume);
                });
            }
            catch
            {
                // ignore SFX failures
            }
        });
    }

    private void StartTrackedOneShotOnUi(string path, double volume)
    {
        var player = new MediaPlayer { Volume = volume };
        // Tracking lets the Volume setter and StopAll reach the player; the end and failure
        // handlers remove it again.
        _activeOneShots.Add(player);

        player.MediaEnded += (_, _) =>
        {
            _activeOneShots.Remove(player);
            player.Close();
        };
        player.MediaFailed += (_, _) =>
        {
            _activeOneShots.Remove(player);
            player.Close();
        };

        player.Open(new Uri(path));
        player.Play();
    }

    private byte[] GenerateToneSequence(params (double Frequency, int DurationMs, double Gain)[] notes)
    {
        // Mono, 22,050 samples per second; a note's length is sample rate × milliseconds / 1000
        // with integer division, e.g. 55 ms gives 1212 samples and 80 ms gives 1764.
        const int sampleRate = 22_050;
        var totalSamples = 0;
        foreach (var note in notes)
            totalSamples += sampleRate * note.DurationMs / 1000;

        var pcm = new short[totalSamples];
        var offset = 0;

        foreach (var note in notes)
        {
            var noteSamples = sampleRate * note.DurationMs / 1000;
            for (var i = 0; i < noteSamples; i++)
            {
                var t = i / (double)sampleRate;

                // Smooth attack + power-curve decay for a TV-show feel.
                var attack = Math.Min(1, i / 70.0);
                // Falls from 1 at the note start to 0 at its end; the exponent 0.72 keeps the note
                // fuller for longer than a linear fade.
                var decay = Math.Pow(1 - (i / (double)Math.Max(1, noteSamples)), 0.72);

                // Brighter harmonic stack than a plain sine (still soft, no harshness).
                var tone = 0.72 * Math.Sin(2 * Math.PI * note.Frequency * t)
                         + 0.20 * Math.Sin(2 * Math.PI * note.Frequency * 2 * t)
                         + 0.08 * Math.Sin(2 * Math.PI * note.Frequency * 3 * t);

                var sample = tone * note.Gain * attack * decay * GenGain * 32767;
                // Clamping guards the short conversion if gain or GenGain push a sample past the
                // 16-bit range.
                pcm[offset++] = (short)Math.Clamp(sample, short.MinValue, short.MaxValue);
            }
        }

        return BuildWav(pcm, sampleRate);
    }

    /// <summary>
    /// Telephone ring (dual partials with amplitude tremolo) for Banker calls.
    /// </summary>
    private byte[] GeneratePhoneRing()
    {
        const int sampleRate = 22_050;
        const double totalSeconds = 1.25;
        // 1.25 s at 22,050 Hz is 27,562 samples after truncation.
        var totalSamples = (int)(sampleRate * totalSeconds);
        var pcm = new short[totalSamples];

        for (var i = 0; i < totalSamples; i++)
        {
            var t = i / (double)sampleRate;

            // Two on/off bursts inside the clip (ring–ring cadence); silence in between.
            var burstActive = (t >= 0.00 && t <= 0.45) || (t >= 0.65 && t <= 1.15);
            if (!burstActive)
            {
                pcm[i] = 0;
                continue;
            }

            var partialA = Math.Sin(2 * Math.PI * 440.0 * t);
            var partialB = Math.Sin(2 * Math.PI * 480.0 * t);
            var tone = 0.5 * partialA + 0.5 * partialB;
            // A 20 Hz amplitude wobble between 0 and 1 gives the buzzing ring over the 440 Hz and
            // 480 Hz partials.
            var tremolo = 0.5 + 0.5 * Math.Sin(2 * Math.PI * 20 * t);
            var wave = tone * tremolo * 0.42 * GenGain * 32767d;
            pcm[i] = (short)Math.Clamp(wave, short.MinValue, short.MaxValue);
        }

        return BuildWav(pcm, sampleRate);
    }

    private byte[] GenerateDrumroll()
    {
        const int sampleRate = 22_050;
        const double totalSeconds = 0.95;
        var totalSamples = (int)(sampleRate * totalSeconds);
        var pcm = new short[totalSamples];

        // Fixed seed, so the noise is identical every time this is generated.
        var rng = new Random(42);

        for (var i = 0; i < totalSamples; i++)
        {
            var t = i / (double)sampleRate;
            // Progress runs from 0 to just under 1, driving the roll speed from 12 to 30, the body
            // pitch from 95 to 130 Hz and the level from 0.25 to 1.
            var progress = t / totalSeconds;

            // Accelerating roll: small-drum style tremolo and brighter body over time.
            var tremoloRate = 12 + 18 * progress;
            var tremolo = 0.45 + 0.55 * Math.Abs(Math.Sin(Math.PI * tremoloRate * t));
            var bodyTone = Math.Sin(2 * Math.PI * (95 + 35 * progress) * t);
            var shimmer = 0.25 + 0.75 * progress;

            // Noise strike mixed with a low body tone.
            var strike = rng.NextDouble() * 2 - 1;
            var wave = (strike * 0.55 + bodyTone * 0.45) * tremolo * shimmer * 0.36 * GenGain * 32767d;
            pcm[i] = (short)Math.Clamp(wave, short.MinValue, short.MaxValue);
        }

        return BuildWav(pcm, sampleRate);
    }

    private byte[] GenerateCaseLatch()
    {
        const int sampleRate = 22_050;
        const double totalSeconds = 0.72;
        var totalSamples = (int)(sampleRate * totalSeconds);
        var pcm = new short[totalSamples];
        // Fixed seed, so the hum's noise repeats exactly across generations.
        var rng = new Random(19);

        for (var i = 0; i < totalSamples; i++)
        {
            var t = i / (double)sampleRate;
            var sample = 0.0;

            // Two short metallic clicks, then a rising swept hum with noise.
            if (t >= 0.24 && t <= 0.29)
            {
                var local = t - 0.24;
                var envelope = Math.Exp(-local * 90);
                sample += (Math.Sin(2 * Math.PI * 1680 * local) + 0.6 * Math.Sin(2 * Math.PI * 2420 * local)) * envelope * 0.42;
            }

            if (t >= 0.36 && t <= 0.41)
            {
                var local = t - 0.36;
                var envelope = Math.Exp(-local * 85);
                sample += (Math.Sin(2 * Math.PI * 1920 * local) + 0.6 * Math.Sin(2 * Math.PI * 2760 * local)) * envelope * 0.45;
            }

            // The sweep overlaps the last 10 ms of the second click. Over 0.40–0.72 s local runs
            // 0→1, the pitch rises quadratically from 220 to 760 Hz, and the sine envelope peaks
            // at 0.56 s.
            if (t >= 0.40)
            {
                var local = (t - 0.40) / 0.32;
                var freq = 220 + 540 * local * local;
                var envelope = Math.Sin(Math.PI * local);
                var noise = (rng.NextDouble() * 2 - 1) * 0.22;
                sample += (0.35 * Math.Sin(2 * Math.PI * freq * t) + noise) * envelope * 0.42;
            }

            var wave = sample * GenGain * 32767;
            pcm[i] = (short)Math.Clamp(wave, short.MinValue, short.MaxValue);
        }

        return BuildWav(pcm, sampleRate);
    }

    private static byte[] BuildWav(short[] samples, int sampleRate)
    {
        const int bitsPerSample = 16;
        const short channels = 1;
        // For the synthesized clips: 22,050 × 1 × 16 / 8 = 44,100 bytes per second, with 2-byte
        // sample frames.
        var byteRate = sampleRate * channels * bitsPerSample / 8;
        var blockAlign = (short)(channels * bitsPerSample / 8);
        var dataSize = samples.Length * sizeof(short);

        // Capacity is the 44-byte canonical header plus the PCM data.
        using var ms = new MemoryStream(44 + dataSize);
        using var bw = new BinaryWriter(ms);

        bw.Write("RIFF"u8);
        // The RIFF size excludes the first 8 bytes: 4 for "WAVE", 24 for the fmt chunk and 8 for
        // the data chunk header make 36, plus the data.
        bw.Write(36 + dataSize);
        bw.Write("WAVE"u8);
        bw.Write("fmt "u8);
        bw.Write(16);
        // Format tag 1 means uncompressed PCM; the preceding 16 is the fmt chunk size.
        bw.Write((short)1);
        bw.Write(channels);
        bw.Write(sampleRate);
        bw.Write(byteRate);
        bw.Write(blockAlign);
        bw.Write((short)bitsPerSample);
        bw.Write("data"u8);
        bw.Write(dataSize);

        // BinaryWriter writes little-endian, as WAV requires.
        foreach (var sample in samples)
            bw.Write(sample);

        return ms.ToArray();
    }

    public void Dispose()
    {
        // Set first so queued dispatches, ramps and loop handlers see it and stop. StopAll itself
        // may run later if Dispose is called off the UI thread.
        _disposed = true;
        StopAll();
        try
        {
            // Removes every extracted and synthesized file for this process; failures such as
            // files still held open are ignored.
            if (Directory.Exists(_cacheDir))
                Directory.Delete(_cacheDir, recursive: true);
        }
        catch
        {
            // ignore
        }
    }
}
