/*
 * Supplies fixed display text for an about screen, plus one update-check command that runs an
 * optional asynchronous delegate passed in at construction. The command turns CanCheckForUpdates
 * off and sets a placeholder status before awaiting the delegate, then restores both afterwards,
 * so a second check cannot start while one is pending. VersionText is rebuilt from the executing
 * assembly on every read.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lyracist.Shared;
using Selvavel.Shared;

namespace DealOrNoDeal.ViewModels;

/// <summary>
/// About page with company & product branding.
/// </summary>
public partial class AboutViewModel : ObservableObject
{
    /// <summary>
    /// Null when the constructor got no delegate; the command then returns without doing anything.
    /// </summary>
    private readonly Func<Task>? _checkForUpdatesAsync;

    /// <summary>
    /// The toolkit generates a notifying CanCheckForUpdates property from this field; it starts
    /// true and serves as the in-progress guard for the command.
    /// </summary>
    [ObservableProperty]
    private bool _canCheckForUpdates = true;

    /// <summary>
    /// Stays empty until a check begins; the delegate may set its own outcome text, which the
    /// finally block then leaves alone.
    /// </summary>
    [ObservableProperty]
    private string _updateStatusText = string.Empty;

    public AboutViewModel(Func<Task>? checkForUpdatesAsync = null)
    {
        _checkForUpdatesAsync = checkForUpdatesAsync;
    }

    public string AppTitle => "Deal or No Deal — Host Edition";

    public string CompanyText => "Bluefield Studios  •  Created by Jordan Example";

    public string VersionText
    {
        get
        {
            // GetExecutingAssembly returns the assembly that contains this class, so the version
            // shown is this view model's assembly.
            var asm = Assembly.GetExecutingAssembly();
            var buildVersion = AppUpdateService.GetCurrentBuildVersion(asm);
            var packageVersion = AppUpdateService.GetCurrentPackageVersion(asm);
            // The package part is dropped when that version is null, empty or whitespace; for
            // example, build "1.2.3" with no package version yields "Version 1.2.3".
            return string.IsNullOrWhiteSpace(packageVersion)
                ? $"Version {buildVersion}"
                : $"Version {buildVersion}  •  Package Version {packageVersion}";
        }
    }

    public string CopyrightText => Globals.Copyright;

    public string DatabaseNotice => "All prize board presets, custom dollar amounts, saved in-progress games, completed history, and venue settings are stored locally in Data\\dealornodeal.db (SQLite) inside the unified Lyracist suite directory — keeping your boards and history ready from show to show.";

    public string DescriptionText => "A professional WPF + FluentUI live game-show hosting console built for DJs, KJs, pubs, and live event hosts as part of the Lyracist / Bluefield Studios entertainment suite. Engineered to replace brittle PowerPoint decks with full SQLite prize-board persistence, lossless game saving & resuming, intelligent Banker AI with instant DJ overrides, multi-monitor projection, Chromecast, Miracast, and Smart TV BrowserCast.";

    /// <summary>
    /// RelayCommand generates a CheckForUpdatesCommand property that wraps this method.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // The guard is checked before the first await, and the flag is cleared right after it, so
        // a second call made during a pending check returns at once.
        if (_checkForUpdatesAsync == null || !CanCheckForUpdates)
        {
            return;
        }

        CanCheckForUpdates = false;
        const string checkingText = "Checking updates.example for updates...";
        // The text is set before awaiting, so it is visible while the delegate runs; the finally
        // block compares against this same constant.
        UpdateStatusText = checkingText;
        try
        {
            await _checkForUpdatesAsync();
        }
        finally
        {
            // finally re-enables checking even if the delegate throws. The exception still
            // propagates. A status the delegate did not replace with an outcome is cleared.
            CanCheckForUpdates = true;
            if (UpdateStatusText == checkingText)
                UpdateStatusText = string.Empty;
        }
    }
}
