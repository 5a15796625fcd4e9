/*
 * Shows the current and offered versions, the build and publish date, and the release notes from a
 * manifest, then drives a cancellable installer download through the update service. The
 * _isDownloading flag gates every button handler, and while it is set the Later button reads
 * Cancel and only signals the token source. On success the downloaded path goes to the caller's
 * callback and the dialog closes with a true result. SkipVersionRequested and InstallLaunched
 * record which exit the user took.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using Selvavel.Shared;

namespace DealOrNoDeal.Views;

/// <summary>
/// Dialog offering optional in-app update download and silent install.
/// </summary>
public partial class UpdateAvailableWindow
{
    private readonly AppUpdateService _updateService;
    private readonly AppUpdateManifest _manifest;
    private readonly Action<string> _onInstallerReady;
    /// <summary>
    /// Exists only during a download, and is disposed and nulled in the click handler's finally
    /// block.
    /// </summary>
    private CancellationTokenSource _downloadCts;
    /// <summary>
    /// Guards against re-entry, since the async click handler yields to the dispatcher while
    /// awaiting.
    /// </summary>
    private bool _isDownloading;

    public bool SkipVersionRequested { get; private set; }

    public bool InstallLaunched { get; private set; }

    public UpdateAvailableWindow(
        AppUpdateService updateService,
        string currentVersion,
        AppUpdateManifest manifest,
        Action<string> onInstallerReady)
    {
        InitializeComponent();

        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        _manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        _onInstallerReady = onInstallerReady ?? throw new ArgumentNullException(nameof(onInstallerReady));

        CurrentVersionText.Text = $"v{currentVersion}";
        NewVersionText.Text = $"v{manifest.Version}";

        var metaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(manifest.BuildVersion))
        {
            metaParts.Add($"Build {manifest.BuildVersion.Trim()}");
        }

        // A timestamp with no zone is read as UTC and converted to local time for display. An
        // unparsable or missing value just omits the date.
        if (DateTime.TryParse(
                manifest.PublishedUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var published))
        {
            metaParts.Add(published.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture));
        }

        // With neither a build nor a date, the meta line keeps its existing visibility.
        if (metaParts.Count > 0)
        {
            BuildMetaText.Text = string.Join("  •  ", metaParts);
            BuildMetaText.Visibility = Visibility.Visible;
        }

        ReleaseNotesText.Text = string.IsNullOrWhiteSpace(manifest.ReleaseNotes)
            ? "Includes the latest improvements, features, and stability fixes for Deal or No Deal — Host Edition."
            : manifest.ReleaseNotes.Trim();
    }

    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        if (_isDownloading)
        {
            return;
        }

        _isDownloading = true;
        ErrorPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        DownloadProgressBar.Value = 0;
        ProgressPercentText.Text = "0%";
        ProgressStatusText.Text = "Downloading update from updates.example...";
        InstallButton.IsEnabled = false;
        SkipButton.IsEnabled = false;
        LaterButton.Content = "Cancel";

        _downloadCts = new CancellationTokenSource();

        // Progress<double> posts to the UI thread it was created on, so this handler can update
        // controls. Reaching 100 percent switches the status to the checksum step.
        var progress = new Progress<double>(pct =>
        {
            DownloadProgressBar.Value = pct;
            ProgressPercentText.Text = $"{Math.Round(pct)}%";
            if (pct >= 100)
            {
                ProgressStatusText.Text = "Verifying installer SHA-256 checksum...";
            }
        });

        try
        {
            var installerPath = await _updateService.DownloadInstallerAsync(
                _manifest,
                "DealOrNoDeal_Updates",
                progress,
                _downloadCts.Token);

            ProgressStatusText.Text = "Launching silent installer...";
            // Set before the callback is invoked, so it stays true even if the callback then
            // throws into the error path.
            InstallLaunched = true;
            _onInstallerReady(installerPath);
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the Cancel button or from closing returns the dialog to its idle
            // state without an error message.
            ProgressPanel.Visibility = Visibility.Collapsed;
            ResetButtons();
        }
        catch (Exception ex)
        {
            // Any other failure is logged and its message shown in the error panel, and Install
            // and Skip are re-enabled for a retry.
            Globals.LogError("DealOrNoDeal", $"{nameof(UpdateAvailableWindow)}.{nameof(OnInstallClick)}", ex);
            ProgressPanel.Visibility = Visibility.Collapsed;
            ErrorText.Text = $"Update download failed: {ex.Message}";
            ErrorPanel.Visibility = Visibility.Visible;
            ResetButtons();
        }
        finally
        {
            _downloadCts?.Dispose();
            _downloadCts = null;
            _isDownloading = false;
        }
    }

    private void ResetButtons()
    {
        InstallButton.IsEnabled = true;
        SkipButton.IsEnabled = true;
        LaterButton.Content = "Remind Me Later";
    }

    private void OnSkipClick(object sender, RoutedEventArgs e)
    {
        if (_isDownloading)
        {
            return;
        }

        SkipVersionRequested = true;
        DialogResult = false;
        Close();
    }

    private void OnLaterOrCancelClick(object sender, RoutedEventArgs e)
    {
        if (_isDownloading)
        {
            // Cancel may throw if the source has already been disposed, and such errors are
            // swallowed.
            try
            {
                _downloadCts?.Cancel();
            }
            catch
            {
            }

            return;
        }

        DialogResult = false;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing mid-download requests cancellation, but the close itself is not blocked.
        if (_isDownloading && _downloadCts != null)
        {
            try
            {
                _downloadCts.Cancel();
            }
            catch
            {
            }
        }

        base.OnClosing(e);
    }
}
