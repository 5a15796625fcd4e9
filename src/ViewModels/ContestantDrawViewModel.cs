/*
 * Runs the Contestants tab. It keeps an observable copy of the stored applicants, which are added
 * by the host (typed, pasted or generated) or submitted from phones through the display manager's
 * web server, to which GetPortalInfo and SubmitFromPhone are handed as callbacks. Every reload
 * recounts the eligible entries and pushes the QR code, URL and count to the audience view. A draw
 * fixes its winner with a cryptographic RNG first and only then animates names for 5 to 10
 * seconds. The winner is then either sent to the game and marked as won, or marked ineligible as a
 * no-show and replaced by a fresh draw.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;

namespace DealOrNoDeal.ViewModels;

/// <summary>The Contestants tab: the applicant list, the phone sign-up portal and the draw.</summary>
public partial class ContestantDrawViewModel : ObservableObject
{
    /// <summary>
    /// 20 first names by 20 last names give 400 combinations, so random picks can repeat and
    /// AddTestNames has to retry.
    /// </summary>
    private static readonly string[] TestFirstNames = { "Sarah", "Mike", "Jessica", "David", "Emily", "Chris", "Ashley", "Brandon", "Megan", "Tyler", "Lauren", "Jason", "Rachel", "Kevin", "Amanda", "Derek", "Nicole", "Marcus", "Hannah", "Luis" };
    private static readonly string[] TestLastNames = { "Johnson", "O'Neal", "Martinez", "Thompson", "Nguyen", "Walker", "Patel", "Robinson", "Clark", "Lewis", "Ramirez", "Young", "Allen", "King", "Wright", "Scott", "Green", "Baker", "Adams", "Nelson" };

    private readonly IDealDatabaseService _db;
    private readonly DealDisplayManager _displayManager;
    private readonly AudienceDisplayViewModel _audienceVm;
    private readonly IDealSoundService _sound;
    /// <summary>
    /// Called on every portal request, so the phone page shows the current top prize rather than
    /// the one at construction.
    /// </summary>
    private readonly Func<string> _topPrize;
    private readonly Action<string> _onStartGame;
    private readonly Action<AudienceSceneMode> _setAudienceScene;
    private readonly Func<bool> _isGameActive;
    private readonly Action<string> _notify;
    // The sign-up server calls the portal callbacks from worker threads; list updates go back
    // through this dispatcher.
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// The same object is read by the worker-thread callbacks and changed on the UI thread when the
    /// host toggles phone entries. ApplySettings swaps in a new instance.
    /// </summary>
    private DealSettings _settings;
    /// <summary>
    /// Set only once a spin has finished, so the send and no-show commands always act on the
    /// applicant who was actually drawn. HasWinner mirrors it to enable those commands.
    /// </summary>
    private ContestantApplicant? _winner;
    /// <summary>
    /// The URL the current QR image was made for. Comparing against it lets a refresh skip
    /// rebuilding the QR code when nothing changed.
    /// </summary>
    private string _qrUrl = string.Empty;
    /// <summary>
    /// PNG data URI of the same QR image, passed to the audience view next to the bitmap.
    /// </summary>
    private string _qrDataUri = string.Empty;

    public ObservableCollection<ContestantApplicant> Applicants { get; } = new();

    [ObservableProperty] private string _manualName = string.Empty;
    [ObservableProperty] private string _bulkNames = string.Empty;
    /// <summary>
    /// Counts applicants that are eligible and have not won. This is the same filter as the draw
    /// pool and the phone page's count.
    /// </summary>
    [ObservableProperty] private int _eligibleCount;
    [ObservableProperty] private bool _isServerRunning;
    [ObservableProperty] private string _applyUrl = string.Empty;
    [ObservableProperty] private BitmapImage? _applyQrImage;
    [ObservableProperty] private bool _acceptingPhoneEntries;
    [ObservableProperty] private bool _isDrawing;
    [ObservableProperty] private string _drawDisplayName = "—";
    [ObservableProperty] private string _drawStatusText = "Add applicants, then click Shuffle & Draw.";

    /// <summary>
    /// Raises CanExecuteChanged on both winner commands whenever this flips, so their buttons grey
    /// out during a spin and after a send.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendWinnerToGameCommand), nameof(NoShowDrawAgainCommand))]
    private bool _hasWinner;

    public ContestantDrawViewModel(IDealDatabaseService db, DealDisplayManager displayManager, AudienceDisplayViewModel audienceVm,
        IDealSoundService sound, DealSettings settings, Func<string> topPrize, Action<string> onStartGame,
        Action<AudienceSceneMode> setAudienceScene, Func<bool> isGameActive, Action<string> notify)
    {
        _db = db;
        _displayManager = displayManager;
        _audienceVm = audienceVm;
        _sound = sound;
        _settings = settings;
        _topPrize = topPrize;
        _onStartGame = onStartGame;
        _setAudienceScene = setAudienceScene;
        _isGameActive = isGameActive;
        _notify = notify;
        // Assigning the backing field rather than the property skips
        // OnAcceptingPhoneEntriesChanged, so construction neither saves settings nor posts a
        // notice.
        _acceptingPhoneEntries = settings.AllowPhoneSignIn;

        _displayManager.SetApplicantCallbacks(GetPortalInfo, SubmitFromPhone);
        _displayManager.DisplayStateChanged += (_, _) => RefreshServerState();
        RefreshServerState();
    }

    /// <summary>Re-reads the server state and the list, and pushes the join portal to the audience.</summary>
    public void RefreshServerState()
    {
        IsServerRunning = _displayManager.IsWebCastRunning;
        ApplyUrl = IsServerRunning ? _displayManager.WebCastApplyUrl : string.Empty;
        if (ApplyUrl != _qrUrl)
        {
            _qrUrl = ApplyUrl;
            // When the server stops, the URL becomes empty, which differs from the old one, so the
            // image goes to null and the data URI to an empty string.
            ApplyQrImage = ApplyUrl.Length > 0 ? DealDisplayManager.GenerateQrCodeImage(ApplyUrl) : null;
            _qrDataUri = ToPngDataUri(ApplyQrImage);
        }
        // The reload also pushes the portal state, so the audience gets the new URL and QR in the
        // same pass.
        ReloadApplicants();
    }

    public void ApplySettings(DealSettings settings)
    {
        // Replacing _settings first means the property setter below finds the value already equal
        // and returns early without saving or notifying, which is why the portal state is pushed
        // explicitly afterwards.
        _settings = settings;
        AcceptingPhoneEntries = settings.AllowPhoneSignIn;
        PushJoinPortalState();
    }

    /// <summary>Adds the name typed in the manual box (the view calls this on Enter).</summary>
    [RelayCommand]
    public void AddApplicant()
    {
        // The box is cleared only on a real add. After a blank or duplicate entry the text stays
        // so the host can correct it.
        var added = _db.AddApplicant(ManualName, "Host", out bool alreadyExists);
        if (added == null)
        {
            _notify("Type a name to add to the draw.");
            return;
        }
        if (alreadyExists)
        {
            _notify($"{added.Name} is already in the draw.");
            return;
        }
        ManualName = string.Empty;
        ReloadApplicants();
        _notify($"Added {added.Name} to the draw.");
    }

    [RelayCommand]
    private void AddBulk()
    {
        // TrimEntries also strips the carriage return left by CRLF text, so "Ann\r\n\r\nBo"
        // becomes exactly Ann and Bo; blank lines are dropped before counting.
        var lines = BulkNames.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Count runs the lambda once per line, so each name is stored once, and only names that
        // were new are counted.
        int added = lines.Count(line => _db.AddApplicant(line, "Host", out bool exists) != null && !exists);
        BulkNames = string.Empty;
        ReloadApplicants();
        _notify($"Added {added} of {lines.Length} pasted names (blanks and duplicates skipped).");
    }

    [RelayCommand]
    private void AddTestNames()
    {
        int added = 0;
        // Stops after 25 new names or 200 tries, whichever comes first, so the loop still ends
        // when few unused combinations remain.
        for (int attempt = 0; added < 25 && attempt < 200; attempt++)
        {
            string name = $"{TestFirstNames[Random.Shared.Next(TestFirstNames.Length)]} {TestLastNames[Random.Shared.Next(TestLastNames.Length)]}";
            if (_db.AddApplicant(name, "Host", out bool exists) != null && !exists) added++;
        }
        ReloadApplicants();
        _notify($"Added {added} test names.");
    }

    /// <summary>The row's eligibility check box has already changed the applicant when this runs.</summary>
    [RelayCommand]
    private void SaveEligibility(ContestantApplicant? applicant)
    {
        if (applicant == null) return;
        _db.UpdateApplicant(applicant);
        // The reload recounts EligibleCount, since a cleared box takes that applicant out of the
        // pool.
        ReloadApplicants();
    }

    [RelayCommand]
    private void RemoveApplicant(ContestantApplicant? applicant)
    {
        // When the delete fails, nothing is reloaded or announced.
        if (applicant == null || !_db.DeleteApplicant(applicant.Id)) return;
        ReloadApplicants();
        _notify($"Removed {applicant.Name} from the draw.");
    }

    [RelayCommand]
    private void ClearDrawnWinners()
    {
        _db.ClearApplicants(drawnWinnersOnly: true);
        ReloadApplicants();
        _notify("Removed applicants who have already been drawn.");
    }

    [RelayCommand]
    private void ClearAllApplicants()
    {
        // Only clearing everything asks for confirmation; clearing drawn winners does not.
        if (MessageBox.Show("Remove every applicant from the draw?", "Deal or No Deal", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _db.ClearApplicants();
        ReloadApplicants();
        _notify("Cleared all applicants.");
    }

    [RelayCommand]
    private void StartSignUpServer()
    {
        // An already running server is reused as is. StartWebCast is only tried when none is
        // running, and a false result means the port could not be bound.
        if (!_displayManager.IsWebCastRunning && !_displayManager.StartWebCast(_settings.WebCastPort))
        {
            _notify($"Could not bind port {_settings.WebCastPort}. Try another port in Settings (e.g., 8089).");
            return;
        }
        RefreshServerState();
        _notify("Phone sign-up live at " + ApplyUrl);
    }

    partial void OnAcceptingPhoneEntriesChanged(bool value)
    {
        // Skips the write when the value merely mirrors settings, so only a host toggle saves.
        // Updating the shared object first lets the next phone request see the change.
        if (_settings.AllowPhoneSignIn == value) return;
        _settings.AllowPhoneSignIn = value;
        _db.SaveSettings(_settings);
        PushJoinPortalState();
        _notify(value ? "Phone sign-ups are open." : "Phone sign-ups are closed.");
    }

    [RelayCommand]
    private async Task ShuffleAndDrawAsync()
    {
        // Uses the list as last loaded, so phone entries that arrive during the spin are not in
        // this draw.
        var pool = Applicants.Where(a => a.IsEligible && !a.HasWon).ToList();
        if (pool.Count == 0)
        {
            _notify("No eligible applicants to draw from.");
            return;
        }

        // The winner is fixed here, before any animation; the spinning names are display only.
        // GetInt32(n) returns 0 to n-1.
        var winner = pool[RandomNumberGenerator.GetInt32(pool.Count)];
        // The upper bound is exclusive, so the spin lasts from 5000 to 10000 ms.
        var duration = TimeSpan.FromMilliseconds(RandomNumberGenerator.GetInt32(5000, 10001));
        var drum = pool.Select(a => a.Name).ToArray();
        // A shuffled copy of the names, so the drum order differs from the list order without
        // touching Applicants.
        Random.Shared.Shuffle(drum);

        // Clearing the previous winner disables the winner commands for the whole spin.
        _winner = null;
        HasWinner = false;
        IsDrawing = true;
        DrawStatusText = $"Shuffling {pool.Count} entries...";
        _setAudienceScene(AudienceSceneMode.ContestantDraw);
        _sound.PlaySuspenseDrumroll();

        var clock = Stopwatch.StartNew();
        for (int tick = 0; clock.Elapsed < duration; tick++)
        {
            // Dividing two TimeSpans gives a double that climbs from 0 toward 1. At 0.5 the delay
            // below is 60 + 240 × 0.25 = 120 ms.
            double progress = clock.Elapsed / duration;
            int n = drum.Length;
            // Cycles through the drum by tick: with 3 names, ticks 0, 1, 2, 3 show drum[0],
            // drum[1], drum[2], drum[0]. The last name shown is usually not the winner.
            DrawDisplayName = drum[tick % n];
            string phase = progress < 0.35 ? "PHASE 1/3  •  SCANNING ENTRY POOL"
                         : progress < 0.75 ? "PHASE 2/3  •  SHUFFLING CONTESTANTS"
                         : "PHASE 3/3  •  LOCKING TARGET";
            // The neighbours are (tick + n - 1) % n and (tick + 1) % n. Adding n keeps the index
            // non-negative, so with n = 3, tick 0 gets drum[2] and drum[1]. With one entry, all
            // three slots show the same name.
            _audienceVm.UpdateContestantDrawFrame(true, false, DrawDisplayName, $"Shuffling {n} entries...", n,
                drum[(tick + n - 1) % n], drum[(tick + 1) % n], progress * 100, phase,
                $"RNG 0x{RandomNumberGenerator.GetInt32(int.MaxValue):X8}  •  TICK {tick}  •  POOL {n}", tick);
            // The drum slows from about 16 to 3 names a second as the spin nears its end.
            await Task.Delay(60 + (int)(240 * progress * progress));
        }

        // The winner is published only after the spin, then replaces whatever name the drum
        // stopped on.
        _winner = winner;
        IsDrawing = false;
        HasWinner = true;
        DrawDisplayName = winner.Name;
        DrawStatusText = $"{winner.Name} was drawn from {pool.Count} entries.";
        _audienceVm.UpdateContestantDrawFrame(false, true, winner.Name, "Come on down — you're our next contestant!", pool.Count,
            phaseText: "SELECTION COMPLETE", telemetryText: $"CRYPTOGRAPHIC RNG  •  1 OF {pool.Count} ENTRIES");
        _sound.PlayGrandWinner();
        _notify($"🎉 {winner.Name} is the next contestant!");
    }

    [RelayCommand(CanExecute = nameof(HasWinner))]
    private void SendWinnerToGame()
    {
        if (_winner == null) return;
        // Asks only while a game is active. Declining leaves the winner in place so it can still
        // be sent later.
        if (_isGameActive() && MessageBox.Show($"A game is on the Host Console. Send {_winner.Name} there as the next contestant?", "Deal or No Deal",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // The name is taken before EndDraw clears _winner.
        string name = _winner.Name;
        // Saving HasWon takes this applicant out of later pools and out of the phone page count.
        _winner.HasWon = true;
        _db.UpdateApplicant(_winner);
        EndDraw();
        _setAudienceScene(AudienceSceneMode.Auto);
        _onStartGame(name);
        _notify($"{name} sent to the Host Console.");
    }

    [RelayCommand(CanExecute = nameof(HasWinner))]
    private void NoShowDrawAgain()
    {
        if (_winner == null) return;
        // A no-show is made ineligible rather than deleted, so the host can tick the box again to
        // restore them.
        _winner.IsEligible = false;
        _db.UpdateApplicant(_winner);
        // The notice reads _winner before EndDraw clears it.
        _notify($"{_winner.Name} marked as a no-show. Drawing again...");
        EndDraw();
        // EndDraw has already reloaded the list, so the new draw's pool leaves out the no-show.
        // The async command is started without being awaited.
        ShuffleAndDrawCommand.Execute(null);
    }

    /// <summary>Clears the winner and resets the audience draw frame to its idle look.</summary>
    private void EndDraw()
    {
        _winner = null;
        HasWinner = false;
        DrawDisplayName = "—";
        DrawStatusText = "Add applicants, then click Shuffle & Draw.";
        ReloadApplicants();
        // Uses the EligibleCount that ReloadApplicants has just recomputed, so this call must stay
        // after the reload.
        _audienceVm.UpdateContestantDrawFrame(false, false, string.Empty, string.Empty, EligibleCount);
        PushJoinPortalState();
    }

    private void ReloadApplicants()
    {
        // Refills from storage with fresh objects, so the list always matches what is saved. The
        // collection is bound to the view, which is why phone submissions reach it only through
        // the dispatcher.
        Applicants.Clear();
        foreach (var applicant in _db.GetApplicants()) Applicants.Add(applicant);
        EligibleCount = Applicants.Count(a => a.IsEligible && !a.HasWon);
        PushJoinPortalState();
    }

    private void PushJoinPortalState()
    {
        // Closing sign-ups hides the QR from the audience even though the server keeps running.
        bool showQr = IsServerRunning && AcceptingPhoneEntries;
        _audienceVm.UpdateJoinPortalState(showQr, ApplyUrl, ApplyQrImage, EligibleCount, _qrDataUri);
    }

    // Worker thread (GET /api/apply-info).
    private ApplicantPortalInfo GetPortalInfo()
    {
        // Runs off the UI thread, so it counts with a fresh query instead of reading the
        // Applicants collection, using the same eligible-and-not-won filter.
        var s = _settings;
        bool branded = s.EnableVenueBranding;
        return new ApplicantPortalInfo
        {
            IsOpen = s.AllowPhoneSignIn,
            VenueName = branded ? s.VenueName : string.Empty,
            VenueTagline = branded ? s.VenueTagline : string.Empty,
            VenueLogoDataUri = branded ? _audienceVm.VenueLogoDataUri : string.Empty,
            VenueBrandColorHex = s.VenueBrandColorHex,
            HostName = s.HostName,
            EditionBadge = s.PreGameEditionBadge,
            TopPrize = _topPrize(),
            ApplicantCount = _db.GetApplicants().Count(a => a.IsEligible && !a.HasWon)
        };
    }

    // Worker thread (POST /api/apply).
    private ApplicantSubmitResult SubmitFromPhone(string rawName)
    {
        // Checked before any write, so a closed portal stores nothing.
        if (!_settings.AllowPhoneSignIn)
            return new ApplicantSubmitResult { Ok = false, Message = "Sign-ups are closed right now." };

        var added = _db.AddApplicant(rawName, "Phone", out bool alreadyExists);
        if (added == null)
            return new ApplicantSubmitResult { Ok = false, Message = "Please enter your name." };
        if (alreadyExists)
            return new ApplicantSubmitResult { Ok = false, Message = $"{added.Name} is already in the draw!", FormattedName = added.Name };

        // BeginInvoke queues the reload on the UI thread without waiting, so the HTTP reply is not
        // held up. The added applicant is captured for the notice.
        _dispatcher.BeginInvoke(() =>
        {
            ReloadApplicants();
            _notify($"📱 {added.Name} entered from a phone.");
        });
        return new ApplicantSubmitResult { Ok = true, Message = "You're in the draw!", FormattedName = added.Name };
    }

    private static string ToPngDataUri(BitmapSource? image)
    {
        // A null image, as when the server is stopped, yields an empty string rather than an empty
        // data URI.
        if (image == null) return string.Empty;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
    }
}
