/*
 * Runs the main window: it takes every tab's view model plus the display manager and settings, and
 * swaps CurrentView between those view models when a navigation command runs. Each navigation
 * command clears all eight tab flags, sets the flag and title for its own tab, and for some tabs
 * refreshes or syncs that view model before it is shown. IsAudienceDisplayOpen follows the display
 * manager and is recomputed on every DisplayStateChanged event. Notify writes a timestamped status
 * line that the commands share.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using System;
using System.Windows;

namespace DealOrNoDeal.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly DealDisplayManager _displayManager;
    /// <summary>
    /// Read when opening monitors and when copying stored values into the settings tab.
    /// </summary>
    private readonly DealSettings _settings;

    [ObservableProperty]
    private object _currentView;
    [ObservableProperty]
    private string _activeTabTitle = "Live Game Host Console";
    [ObservableProperty]
    private string _statusNotification = "Ready — Select a prize board and launch your show!";
    [ObservableProperty]
    private bool _isAudienceDisplayOpen;
    [ObservableProperty]
    private bool _isHostTabActive = true;
    [ObservableProperty]
    private bool _isContestantsTabActive;
    [ObservableProperty]
    private bool _isPrizeTabActive;
    [ObservableProperty]
    private bool _isDisplayTabActive;
    [ObservableProperty]
    private bool _isHistoryTabActive;
    [ObservableProperty]
    private bool _isSettingsTabActive;
    [ObservableProperty]
    private bool _isHelpTabActive;
    [ObservableProperty]
    private bool _isAboutTabActive;

    public GameHostViewModel GameHostVM { get; }
    public ContestantDrawViewModel ContestantDrawVM { get; }
    public PrizeBoardEditorViewModel PrizeBoardVM { get; }
    public DisplayCastViewModel DisplayCastVM { get; }
    public HistoryViewModel HistoryVM { get; }
    public SettingsViewModel SettingsVM { get; }
    public HelpViewModel HelpVM { get; }
    public AboutViewModel AboutVM { get; }

    public MainViewModel(
        DealDisplayManager displayManager,
        DealSettings settings,
        GameHostViewModel gameHostVM,
        ContestantDrawViewModel contestantDrawVM,
        PrizeBoardEditorViewModel prizeBoardVM,
        DisplayCastViewModel displayCastVM,
        HistoryViewModel historyVM,
        SettingsViewModel settingsVM,
        HelpViewModel helpVM,
        AboutViewModel aboutVM)
    {
        _displayManager = displayManager;
        _settings = settings;
        GameHostVM = gameHostVM;
        ContestantDrawVM = contestantDrawVM;
        PrizeBoardVM = prizeBoardVM;
        DisplayCastVM = displayCastVM;
        HistoryVM = historyVM;
        SettingsVM = settingsVM;
        HelpVM = helpVM;
        AboutVM = aboutVM;

        // Sets the backing field directly, so construction raises no change notification; the host
        // console is the starting view, matching IsHostTabActive defaulting to true.
        _currentView = GameHostVM;

        _displayManager.DisplayStateChanged += (_, _) =>
        {
            // True while any of the three outputs is active, so a running web cast or cast session
            // keeps the flag set even after every local window has closed.
            IsAudienceDisplayOpen = _displayManager.HasActiveLocalDisplays
                || _displayManager.IsWebCastRunning
                || _displayManager.IsChromecastActive;
        };
    }

    public void Notify(string message)
    {
        // Uses the local 24-hour clock, e.g. a message sent at 14:05:09 reads "14:05:09  •
        // message".
        StatusNotification = $"{DateTime.Now:HH:mm:ss}  •  {message}";
    }

    [RelayCommand]
    private void ToggleAudienceDisplay()
    {
        // Toggles only local windows: if any are open, all of them are closed; otherwise the
        // monitors named in settings are opened. Web cast and cast sessions are left alone either
        // way.
        if (_displayManager.HasActiveLocalDisplays)
        {
            _displayManager.CloseAllLocalDisplays();
            Notify("Closed local Audience Display screen(s).");
        }
        else
        {
            int monitorCount = _displayManager.OpenSelectedMonitors(_settings.SelectedMonitorDeviceNames);
            // A count of 1 reads "1 monitor", a count of 3 reads "3 monitors", and 0 reports that
            // no monitors were detected.
            Notify(monitorCount > 0 
                ? $"Audience Display opened on {monitorCount} {(monitorCount == 1 ? "monitor" : "monitors")}." 
                : "No monitors detected.");
        }
        // The top bar button flips itself when clicked; when the value did not change (a web cast
        // still running, or no monitor found) it is sent again so the button shows it.
        OnPropertyChanged(nameof(IsAudienceDisplayOpen));
    }

    [RelayCommand]
    public void NavigateToHost()
    {
        // Clearing before setting leaves exactly one tab flag true, which the tab bar uses for its
        // highlight.
        ClearActiveTabs();
        IsHostTabActive = true;
        ActiveTabTitle = "Live Game Host Console";
        CurrentView = GameHostVM;
    }

    [RelayCommand]
    public void NavigateToContestants()
    {
        ClearActiveTabs();
        IsContestantsTabActive = true;
        ActiveTabTitle = "Contestant Draw & Phone Sign-Up Portal";
        // Runs before CurrentView changes, so the tab already shows current server state when it
        // appears.
        ContestantDrawVM.RefreshServerState();
        CurrentView = ContestantDrawVM;
    }

    [RelayCommand]
    private void NavigateToPrizes()
    {
        ClearActiveTabs();
        IsPrizeTabActive = true;
        ActiveTabTitle = "Prize Board & Dollar Amount Editor";
        CurrentView = PrizeBoardVM;
    }

    [RelayCommand]
    private void NavigateToDisplay()
    {
        ClearActiveTabs();
        IsDisplayTabActive = true;
        ActiveTabTitle = "Multi-Monitor Projection & Wireless Casting";
        
        // Refreshes the monitor list every time the host navigates to this tab
        DisplayCastVM.RefreshMonitors();
        CurrentView = DisplayCastVM;
    }

    [RelayCommand]
    private void NavigateToHistory()
    {
        ClearActiveTabs();
        IsHistoryTabActive = true;
        ActiveTabTitle = "Saved Games & Played History";
        // Reloads the saved games on each visit rather than showing the list from the last visit.
        HistoryVM.Refresh();
        CurrentView = HistoryVM;
    }

    [RelayCommand]
    private void NavigateToSettings()
    {
        ClearActiveTabs();
        IsSettingsTabActive = true;
        ActiveTabTitle = "DJ, Venue & Game Settings";
        
        // Sync properties including Case Visual Style index
        SettingsVM.AllowPhoneSignIn = _settings.AllowPhoneSignIn;
        // The enum's numeric value is used as the selector index, so this relies on the enum
        // values lining up with the positions of the style choices.
        SettingsVM.CaseVisualStyleIndex = (int)_settings.CaseVisualStyle;
        SettingsVM.EnableVenueBranding = _settings.EnableVenueBranding;
        // Converts the stored hex colour back into a list position through the static helper on
        // SettingsViewModel.
        SettingsVM.VenueBrandColorIndex = SettingsViewModel.ResolveBrandColorIndex(_settings.VenueBrandColorHex);
        
        CurrentView = SettingsVM;
    }

    [RelayCommand]
    private void NavigateToHelp()
    {
        ClearActiveTabs();
        IsHelpTabActive = true;
        ActiveTabTitle = "DJ & Host Guide";
        CurrentView = HelpVM;
    }

    [RelayCommand]
    private void NavigateToAbout()
    {
        ClearActiveTabs();
        IsAboutTabActive = true;
        ActiveTabTitle = "About Deal or No Deal — Host Edition";
        CurrentView = AboutVM;
    }

    /// <summary>
    /// Resets all eight tab flags; a new tab needs its flag added here, or its highlight would stay
    /// on after the host leaves it.
    /// </summary>
    private void ClearActiveTabs()
    {
        IsHostTabActive = false;
        IsContestantsTabActive = false;
        IsPrizeTabActive = false;
        IsDisplayTabActive = false;
        IsHistoryTabActive = false;
        IsSettingsTabActive = false;
        IsHelpTabActive = false;
        IsAboutTabActive = false;
    }
}
