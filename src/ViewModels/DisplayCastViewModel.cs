/*
 * Lets an operator choose where the audience board appears: on local monitors, through a built-in
 * web server for smart TVs and browsers, on Google Cast devices, or through the Windows Miracast
 * panel. The commands hand the real work to DealDisplayManager, and most then call
 * RefreshDisplayStatus, which copies the manager's state (projecting flags, counts, URLs, QR
 * image, cast state) into bindable properties. Monitor choices and the web-cast port are saved by
 * writing to the shared DealSettings object and passing it to the database service. Messages for
 * the operator go through the notify callback the caller supplies.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using Selvavel.Shared;
namespace DealOrNoDeal.ViewModels;
public partial class DisplayCastViewModel : ObservableObject
{
    private readonly DealDisplayManager _displayManager;
    private readonly IDealDatabaseService _db;
    private readonly DealSettings _settings;
    private readonly Action<string> _notify;
    public ObservableCollection<DisplayMonitorItem> Monitors { get; } = new();
    public ObservableCollection<ChromecastDevice> ChromecastDevices { get; } = new();
    [ObservableProperty] private ChromecastDevice? _selectedChromecast;
    [ObservableProperty] private bool _isScanningChromecasts;
    [ObservableProperty] private bool _isChromecastActive;
    [ObservableProperty] private string _chromecastStatusText = "No Chromecast connected. Click Scan to discover Google Cast TVs on your LAN.";
    [ObservableProperty] private int _webCastPort = 8088;
    [ObservableProperty] private bool _isWebCastRunning;
    [ObservableProperty] private string _webCastBoardUrl = string.Empty;
    [ObservableProperty] private string _webCastMjpegUrl = string.Empty;
    [ObservableProperty] private System.Windows.Media.Imaging.BitmapImage? _webCastQrImage;
    [ObservableProperty] private string _localDisplaySummary = "No audience monitor open";
    public DisplayCastViewModel(DealDisplayManager displayManager, IDealDatabaseService db, DealSettings settings, Action<string> notify)
    {
        _displayManager = displayManager;
        _db = db;
        _settings = settings;
        _notify = notify;
        // Sets the backing field rather than the generated property, so no change notification
        // fires during construction. The port starts from the saved settings, not the 8088
        // initializer.
        _webCastPort = settings.WebCastPort;
        // These manager events keep the bound state current when displays open, close or get
        // plugged in outside this view model's commands.
        _displayManager.DisplayStateChanged += (_, _) => RefreshDisplayStatus();
        _displayManager.MonitorsChanged += (_, _) => RefreshMonitors();
        RefreshMonitors();
        RefreshDisplayStatus();
    }
    [RelayCommand]
    public void RefreshMonitors()
    {
        // The saved device names are passed in so the monitors come back with their earlier
        // selection.
        var monitors = _displayManager.GetMonitors(_settings.SelectedMonitorDeviceNames, true);
        Monitors.Clear();
        foreach (var monitor in monitors)
        {
            // Each fresh item gets this handler, so ticking or unticking a monitor saves the whole
            // selection at once.
            monitor.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(DisplayMonitorItem.IsSelected)) PersistSelectedMonitors(); };
            Monitors.Add(monitor);
        }
        // The new items need their IsProjecting flags filled in.
        RefreshDisplayStatus();
    }
    [RelayCommand]
    private void IdentifyMonitors()
    {
        _displayManager.IdentifyMonitors();
        _notify("Flashing Monitor ID overlays across all connected displays.");
    }
    [RelayCommand]
    private void ProjectToSelectedMonitors()
    {
        var selectedDevices = Monitors.Where(m => m.IsSelected).Select(m => m.DeviceName).ToList();
        // Saving before opening means the choice is kept even when no window opens.
        PersistSelectedMonitors();
        int opened = _displayManager.OpenSelectedMonitors(selectedDevices);
        RefreshDisplayStatus();
        // For example, opened = 2 gives "Projecting Audience Board to 2 monitors.", and 0 gives
        // the fallback text.
        _notify(opened > 0 ? $"Projecting Audience Board to {opened} {(opened == 1 ? "monitor" : "monitors")}." : "No monitors available to project.");
    }
    [RelayCommand]
    private void ToggleSingleMonitor(DisplayMonitorItem? monitor)
    {
        if (monitor is null) return;
        var isOpen = _displayManager.ToggleMonitorDisplay(monitor.DeviceName);
        // Opening a monitor that was not ticked also ticks and saves it. Closing one leaves its
        // selection as it was.
        if (isOpen && !monitor.IsSelected)
        {
            monitor.IsSelected = true;
            PersistSelectedMonitors();
        }
        RefreshDisplayStatus();
        // Index counts from zero, so the monitor at Index 0 is shown as "Monitor 1".
        _notify(isOpen ? $"Opened Audience Board on Monitor {monitor.Index + 1}." : $"Closed Audience Board on Monitor {monitor.Index + 1}.");
    }
    [RelayCommand]
    private void CloseAllLocalDisplays()
    {
        _displayManager.CloseAllLocalDisplays();
        RefreshDisplayStatus();
        _notify("Closed all local Audience Display windows.");
    }
    [RelayCommand]
    private void StartOrToggleWebCast()
    {
        // The same command stops the server when it is running and starts it when it is not.
        if (_displayManager.IsWebCastRunning)
        {
            _displayManager.StopWebCast();
            RefreshDisplayStatus();
            _notify("Stopped Smart TV / BrowserCast server.");
            return;
        }
        // A port outside 1024–65535, such as 80 or 70000, is replaced by 8088. The port is saved
        // before the start attempt, so it stays saved even if binding fails.
        _settings.WebCastPort = WebCastPort is >= 1024 and <= 65535 ? WebCastPort : 8088;
        _db.SaveSettings(_settings);
        if (_displayManager.StartWebCast(_settings.WebCastPort))
        {
            RefreshDisplayStatus();
            _notify("Smart TV / BrowserCast live at " + _displayManager.WebCastBoardUrl);
        }
        else
        {
            _notify($"Could not bind port {_settings.WebCastPort}. Try another port (e.g., 8089).");
        }
    }
    [RelayCommand]
    private void CopyBoardUrl()
    {
        if (string.IsNullOrWhiteSpace(WebCastBoardUrl)) return;
        // Any clipboard exception is swallowed, and the confirmation is only sent if SetText
        // returned normally.
        try { System.Windows.Clipboard.SetText(WebCastBoardUrl); _notify("Copied " + WebCastBoardUrl + " to clipboard."); } catch { }
    }
    [RelayCommand]
    private void CopyMjpegUrl()
    {
        if (string.IsNullOrWhiteSpace(WebCastMjpegUrl)) return;
        try { System.Windows.Clipboard.SetText(WebCastMjpegUrl); _notify("Copied " + WebCastMjpegUrl + " to clipboard."); } catch { }
    }
    [RelayCommand]
    private async Task ScanChromecastsAsync()
    {
        // Stops scans from overlapping. The finally block clears the flag again even when
        // discovery throws.
        if (IsScanningChromecasts) return;
        IsScanningChromecasts = true;
        ChromecastStatusText = "Scanning local network (mDNS) for Chromecast / Google TV devices...";
        try
        {
            var discovered = await _displayManager.DiscoverChromecastsAsync();
            // The list is only replaced after discovery returns, so a failed scan leaves the
            // previous devices in place.
            ChromecastDevices.Clear();
            foreach (var d in discovered) ChromecastDevices.Add(d);
            if (ChromecastDevices.Count > 0)
            {
                // Keeps the current selection when there is one, and otherwise picks the first
                // device found.
                SelectedChromecast ??= ChromecastDevices[0];
                ChromecastStatusText = $"Found {ChromecastDevices.Count} Google Cast {(ChromecastDevices.Count == 1 ? "device" : "devices")}.";
            }
            else
            {
                ChromecastStatusText = "No Chromecast devices found on LAN. Verify Wi-Fi / multicast or use Smart TV BrowserCast URL.";
            }
        }
        catch (Exception ex)
        {
            ChromecastStatusText = $"Discovery failed: {ex.Message}";
        }
        finally
        {
            IsScanningChromecasts = false;
        }
    }
    [RelayCommand]
    private async Task CastToSelectedChromecastAsync()
    {
        if (SelectedChromecast is null)
        {
            _notify("Select a discovered Chromecast device first.");
            return;
        }
        ChromecastStatusText = "Connecting to " + SelectedChromecast.Name + "...";
        // The manager returns a success flag and a message. The message goes to both the status
        // text and notify whether the cast worked or not.
        var (ok, message) = await _displayManager.CastToChromecastAsync(SelectedChromecast, WebCastPort);
        ChromecastStatusText = message;
        RefreshDisplayStatus();
        _notify(message);
    }
    [RelayCommand]
    private async Task StopChromecastAsync()
    {
        await _displayManager.StopChromecastAsync();
        ChromecastStatusText = "Chromecast disconnected.";
        RefreshDisplayStatus();
        _notify("Stopped Chromecast session.");
    }
    [RelayCommand]
    private void OpenMiracastPanel()
    {
        // No state refresh follows, because a Miracast display only appears in the list after the
        // operator refreshes the monitors.
        DealDisplayManager.OpenWindowsMiracastPanel();
        _notify("Opened Windows Wireless Display (Miracast) panel. Once connected, click Refresh Monitors.");
    }
    private void PersistSelectedMonitors()
    {
        // Rebuilds the full list of ticked device names from the current items and saves the whole
        // settings object.
        _settings.SelectedMonitorDeviceNames = Monitors.Where(m => m.IsSelected).Select(m => m.DeviceName).ToList();
        _db.SaveSettings(_settings);
    }
    private void RefreshDisplayStatus()
    {
        // Each monitor's IsProjecting flag is asked of the manager separately.
        foreach (var monitor in Monitors) monitor.IsProjecting = _displayManager.IsProjectingToMonitor(monitor.DeviceName);
        var count = _displayManager.ActiveLocalDisplayCount;
        // A count of 0 gives "No local monitor projection active", and a count of 3 gives
        // "Projecting live on 3 local monitors".
        LocalDisplaySummary = count <= 0 ? "No local monitor projection active" : $"Projecting live on {count} local {(count == 1 ? "monitor" : "monitors")}";
        IsWebCastRunning = _displayManager.IsWebCastRunning;
        WebCastBoardUrl = _displayManager.WebCastBoardUrl;
        WebCastMjpegUrl = _displayManager.WebCastMjpegUrl;
        // The QR image is rebuilt on every refresh while the server runs, and set to null to clear
        // it once the server stops.
        WebCastQrImage = IsWebCastRunning ? DealDisplayManager.GenerateQrCodeImage(WebCastBoardUrl) : null;
        IsChromecastActive = _displayManager.IsChromecastActive;
        // The status text is overwritten only while a named cast is active. Otherwise it keeps
        // whatever the last Chromecast command wrote.
        if (IsChromecastActive && !string.IsNullOrWhiteSpace(_displayManager.ActiveChromecastName))
        {
            ChromecastStatusText = $"LIVE CASTING → {_displayManager.ActiveChromecastName}";
        }
    }
}
