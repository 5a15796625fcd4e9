/*
 * Edits the application settings on a form: the constructor copies each value from a shared
 * settings object into bindable fields, normalizing a few on the way in, and the save command
 * validates them and writes them back into that same object. On save, the object is persisted
 * through the database service, then handed to the applied-settings callback, and a status message
 * goes out through the notify callback. Other commands pick or clear a venue logo, run an optional
 * update check, and open the database folder or an AI data folder in the system shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using Microsoft.Win32;
using Selvavel.Shared;

namespace DealOrNoDeal.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Database service used both to persist settings and to locate the data folders.
    /// </summary>
    private readonly IDealDatabaseService _db;
    /// <summary>
    /// The same settings instance passed in by the caller; saving mutates it in place rather than
    /// creating a copy.
    /// </summary>
    private readonly DealSettings _settings;
    private readonly Action<DealSettings> _onSettingsApplied;
    private readonly Action<string> _notify;
    private readonly Func<Task>? _checkForUpdatesAsync;

    [ObservableProperty] private string _hostName;
    [ObservableProperty] private bool _enableVenueBranding;
    [ObservableProperty] private string _venueName;
    [ObservableProperty] private string _venueTagline;
    /// <summary>
    /// Changing the logo path raises change notifications for HasVenueLogo and VenueLogoPreview, so
    /// the preview image refreshes as soon as a file is picked or cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVenueLogo))]
    [NotifyPropertyChangedFor(nameof(VenueLogoPreview))]
    private string _venueLogoPath;
    [ObservableProperty] private int _venueBrandColorIndex;
    [ObservableProperty] private string _welcomeTitle;
    [ObservableProperty] private string _welcomeSubtitle;
    [ObservableProperty] private bool _showPreGameBanner;
    [ObservableProperty] private string _preGameEditionBadge;
    [ObservableProperty] private string _preGameTopPrizeLabel;
    [ObservableProperty] private string _preGamePromoMessage;
    [ObservableProperty] private bool _showPreGameTopPrize;
    [ObservableProperty] private bool _showPreGameHosts;
    [ObservableProperty] private bool _showPreGameVenue;
    [ObservableProperty] private bool _allowPhoneSignIn;
    [ObservableProperty] private int _caseVisualStyleIndex;
    [ObservableProperty] private int _bankerPersonalityIndex;
    [ObservableProperty] private bool _suspenseRevealMode;
    /// <summary>
    /// Index 0 is treated as automatic removal, which IsAutoBadgeRemovalSelected exposes to the
    /// view.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAutoBadgeRemovalSelected))] private int _badgeRemovalModeIndex;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(BadgeAutoRemoveSecondsLabel))] private double _badgeAutoRemoveSeconds;
    [ObservableProperty] private bool _allowSwapAtFinalTwo;
    [ObservableProperty] private bool _dramaticProveoutOffers;
    [ObservableProperty] private bool _autoSaveInProgress;
    [ObservableProperty] private bool _enableSoundEffects;
    [ObservableProperty] private bool _enableBackgroundMusic;
    [ObservableProperty] private double _soundVolume;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RevealBackdropOpacityLabel))] private double _revealBackdropOpacity;
    [ObservableProperty] private bool _showExpectedValueToHost;
    [ObservableProperty] private bool _autoOpenAudienceDisplay;
    [ObservableProperty] private int _webCastPort;
    [ObservableProperty] private bool _autoCheckForUpdates;
    [ObservableProperty] private string _updateManifestUrl;

    /// <summary>
    /// Shows the opacity as a whole percent: 0.456 becomes 45.6, which rounds to 46 and displays as
    /// "46%".
    /// </summary>
    public string RevealBackdropOpacityLabel => $"{Math.Round(RevealBackdropOpacity * 100)}%";

    public bool IsAutoBadgeRemovalSelected => BadgeRemovalModeIndex == 0;
    /// <summary>
    /// Formats with the invariant culture so the decimal separator is always a dot, e.g. 2.5
    /// becomes "2.5 sec".
    /// </summary>
    public string BadgeAutoRemoveSecondsLabel => BadgeAutoRemoveSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " sec";

    public static readonly string[] BrandColorPalette = { "#F59E0B", "#10B981", "#38BDF8", "#EF4444", "#A78BFA" };
    /// <summary>
    /// Maps a stored hex colour to its palette position, trimming it and ignoring case, so "
    /// #10b981 " gives 1. Null, blank or unknown colours fall back to index 0.
    /// </summary>
    public static int ResolveBrandColorIndex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return 0;
        for (int i = 0; i < BrandColorPalette.Length; i++)
        {
            if (string.Equals(BrandColorPalette[i], hex.Trim(), StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return 0;
    }

    /// <summary>
    /// Checks the file system on every read, so a logo file deleted after selection reads as
    /// absent.
    /// </summary>
    public bool HasVenueLogo => !string.IsNullOrWhiteSpace(VenueLogoPath) && File.Exists(VenueLogoPath);

    /// <summary>
    /// Recomputed on every read by delegating to the audience display's logo loader; this property
    /// itself does no caching.
    /// </summary>
    public BitmapImage? VenueLogoPreview => AudienceDisplayViewModel.LoadVenueLogoAssets(VenueLogoPath).Bitmap;

    /// <summary>
    /// Writes go straight to the backing fields, so loading values here raises no property-change
    /// notifications.
    /// </summary>
    public SettingsViewModel(IDealDatabaseService db, DealSettings settings, Action<DealSettings> onSettingsApplied, Action<string> notify, Func<Task>? checkForUpdatesAsync = null)
    {
        _db = db;
        _settings = settings;
        _onSettingsApplied = onSettingsApplied;
        _notify = notify;
        _checkForUpdatesAsync = checkForUpdatesAsync;
        _hostName = settings.HostName;
        _enableVenueBranding = settings.EnableVenueBranding;
        _venueName = settings.VenueName;
        _venueTagline = settings.VenueTagline;
        _venueLogoPath = settings.VenueLogoPath;
        _venueBrandColorIndex = ResolveBrandColorIndex(settings.VenueBrandColorHex);
        _welcomeTitle = settings.WelcomeTitle;
        _welcomeSubtitle = settings.WelcomeSubtitle;
        _showPreGameBanner = settings.ShowPreGameBanner;
        _preGameEditionBadge = settings.PreGameEditionBadge;
        _preGameTopPrizeLabel = settings.PreGameTopPrizeLabel;
        _preGamePromoMessage = settings.PreGamePromoMessage;
        _showPreGameTopPrize = settings.ShowPreGameTopPrize;
        _showPreGameHosts = settings.ShowPreGameHosts;
        _showPreGameVenue = settings.ShowPreGameVenue;
        _allowPhoneSignIn = settings.AllowPhoneSignIn;
        _caseVisualStyleIndex = (int)settings.CaseVisualStyle;
        _suspenseRevealMode = settings.SuspenseRevealMode;
        _badgeRemovalModeIndex = (int)settings.BadgeRemovalMode;
        // A zero or negative stored delay becomes 2.5 seconds, and any value is kept within 0.5 to
        // 15; a stored 20 loads as 15.
        _badgeAutoRemoveSeconds = Math.Clamp(settings.BadgeAutoRemoveSeconds <= 0 ? 2.5 : settings.BadgeAutoRemoveSeconds, 0.5, 15.0);
        _allowSwapAtFinalTwo = settings.AllowSwapAtFinalTwo;
        _dramaticProveoutOffers = settings.DramaticProveoutOffers;
        _autoSaveInProgress = settings.AutoSaveInProgress;
        _enableSoundEffects = settings.EnableSoundEffects;
        _enableBackgroundMusic = settings.EnableBackgroundMusic;
        _soundVolume = settings.SoundVolume;
        // Opacity is capped at 0.95, the same limit SaveSettings applies.
        _revealBackdropOpacity = Math.Clamp(settings.RevealBackdropOpacity, 0d, 0.95d);
        _showExpectedValueToHost = settings.ShowExpectedValueToHost;
        _autoOpenAudienceDisplay = settings.AutoOpenAudienceDisplay;
        _webCastPort = settings.WebCastPort;
        _autoCheckForUpdates = settings.AutoCheckForUpdates;
        // A blank manifest URL is replaced with the built-in default URL, which SaveSettings also
        // uses.
        _updateManifestUrl = string.IsNullOrWhiteSpace(settings.UpdateManifestUrl) ? "https://updates.example/downloads/dond-version.json" : settings.UpdateManifestUrl;
        // Only indices 0 to 3 are kept, matching the clamp in SaveSettings.
        _bankerPersonalityIndex = Math.Clamp((int)settings.BankerPersonality, 0, 3);
    }

    /// <summary>
    /// Opens an image picker that starts in the banners folder when it exists; cancelling leaves
    /// the current path unchanged.
    /// </summary>
    [RelayCommand]
    private void BrowseVenueLogo()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select Venue Logo Image",
            Filter = "Image Files (*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|All Files (*.*)|*.*",
            CheckFileExists = true
        };

        if (Directory.Exists(Globals.BannersDir))
            dlg.InitialDirectory = Globals.BannersDir;

        if (dlg.ShowDialog() == true)
            VenueLogoPath = dlg.FileName;
    }

    [RelayCommand]
    private void ClearVenueLogo()
    {
        // An empty path makes HasVenueLogo false.
        VenueLogoPath = string.Empty;
    }

    /// <summary>
    /// Strings are trimmed, blank required text gets a fixed default, indices are clamped to their
    /// enum ranges, and numbers are kept in range before anything is persisted.
    /// </summary>
    [RelayCommand]
    private void SaveSettings()
    {
        _settings.HostName = string.IsNullOrWhiteSpace(HostName) ? "Guest DJ" : HostName.Trim();
        _settings.EnableVenueBranding = EnableVenueBranding;
        _settings.VenueName = VenueName?.Trim() ?? string.Empty;
        _settings.VenueTagline = VenueTagline?.Trim() ?? string.Empty;
        _settings.VenueLogoPath = VenueLogoPath?.Trim() ?? string.Empty;
        // Clamping keeps the palette lookup in bounds; an index of 9 stores the last palette
        // colour.
        int ci = Math.Clamp(VenueBrandColorIndex, 0, BrandColorPalette.Length - 1);
        _settings.VenueBrandColorHex = BrandColorPalette[ci];
        _settings.WelcomeTitle = string.IsNullOrWhiteSpace(WelcomeTitle) ? "DEAL OR NO DEAL" : WelcomeTitle.Trim();
        _settings.WelcomeSubtitle = WelcomeSubtitle?.Trim() ?? string.Empty;
        _settings.ShowPreGameBanner = ShowPreGameBanner;
        _settings.PreGameEditionBadge = string.IsNullOrWhiteSpace(PreGameEditionBadge) ? "💼 LIVE GAME SHOW EDITION" : PreGameEditionBadge.Trim();
        _settings.PreGameTopPrizeLabel = string.IsNullOrWhiteSpace(PreGameTopPrizeLabel) ? "TOP PRIZE" : PreGameTopPrizeLabel.Trim();
        _settings.PreGamePromoMessage = PreGamePromoMessage?.Trim() ?? string.Empty;
        _settings.ShowPreGameTopPrize = ShowPreGameTopPrize;
        _settings.ShowPreGameHosts = ShowPreGameHosts;
        _settings.ShowPreGameVenue = ShowPreGameVenue;
        _settings.AllowPhoneSignIn = AllowPhoneSignIn;
        // Values outside 0 to 1 clamp to the nearest end before the cast, so the enum never gets
        // an undefined value.
        _settings.CaseVisualStyle = (CaseVisualStyle)Math.Clamp(CaseVisualStyleIndex, 0, 1);
        _settings.BankerPersonality = (BankerPersonality)Math.Clamp(BankerPersonalityIndex, 0, 3);
        _settings.SuspenseRevealMode = SuspenseRevealMode;
        _settings.BadgeRemovalMode = (BadgeRemovalMode)Math.Clamp(BadgeRemovalModeIndex, 0, 1);
        // Rounds to the nearest half second, then clamps. 2.3 doubles to 4.6, rounds to 5 and
        // saves 2.5; 2.2 saves 2.0; 0.1 rounds to 0 and is raised to 0.5.
        _settings.BadgeAutoRemoveSeconds = Math.Clamp(Math.Round(BadgeAutoRemoveSeconds * 2d) / 2d, 0.5, 15.0);
        _settings.AllowSwapAtFinalTwo = AllowSwapAtFinalTwo;
        _settings.DramaticProveoutOffers = DramaticProveoutOffers;
        _settings.AutoSaveInProgress = AutoSaveInProgress;
        _settings.EnableSoundEffects = EnableSoundEffects;
        _settings.EnableBackgroundMusic = EnableBackgroundMusic;
        _settings.SoundVolume = Math.Clamp(SoundVolume, 0d, 1d);
        _settings.RevealBackdropOpacity = Math.Clamp(RevealBackdropOpacity, 0d, 0.95d);
        _settings.ShowExpectedValueToHost = ShowExpectedValueToHost;
        _settings.AutoOpenAudienceDisplay = AutoOpenAudienceDisplay;
        // Only ports 1024 to 65535 are accepted; anything else, such as 80, is replaced with 8088.
        _settings.WebCastPort = WebCastPort >= 1024 && WebCastPort <= 65535 ? WebCastPort : 8088;
        _settings.AutoCheckForUpdates = AutoCheckForUpdates;
        _settings.UpdateManifestUrl = string.IsNullOrWhiteSpace(UpdateManifestUrl) ? "https://updates.example/downloads/dond-version.json" : UpdateManifestUrl.Trim();

        // Persist first, then apply live, then notify, so the callback and the message only follow
        // a save call that did not throw.
        _db.SaveSettings(_settings);
        _onSettingsApplied(_settings);
        _notify("Settings saved to database and applied live.");
    }

    [RelayCommand]
    private async Task CheckForUpdatesNowAsync()
    {
        // Does nothing when no update-check callback was supplied to the constructor.
        if (_checkForUpdatesAsync is not null)
            await _checkForUpdatesAsync();
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        try
        {
            // Opens the folder containing the database file in the shell; a missing folder is
            // skipped and any exception is swallowed.
            var dir = Path.GetDirectoryName(_db.DatabasePath);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void OpenAiDataFolder()
    {
        try
        {
            var dbDir = Path.GetDirectoryName(_db.DatabasePath);
            // Uses an AiData subfolder beside the database, or Globals.AiDataDir when the database
            // path yields no directory.
            var aiDir = !string.IsNullOrWhiteSpace(dbDir) ? Path.Combine(dbDir!, "AiData") : Globals.AiDataDir;
            // Creates the folder first so the shell always has an existing path to open.
            Directory.CreateDirectory(aiDir);
            Process.Start(new ProcessStartInfo { FileName = aiDir, UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Passes through the database service's path so the view can display where settings are
    /// stored.
    /// </summary>
    public string DatabasePath => _db.DatabasePath;
}
