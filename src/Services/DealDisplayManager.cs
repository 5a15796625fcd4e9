using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CastStandIn;
using DealOrNoDeal.Models;
using DealOrNoDeal.ViewModels;
using DealOrNoDeal.Views;
using Makaretu.Dns;
using Microsoft.Win32;
using QRCoder;
using Selvavel.Shared;
using Screen = System.Windows.Forms.Screen;

namespace DealOrNoDeal.Services;

/// <summary>
/// Every output the audience sees: an AudienceWindow per local monitor, the web cast server (which
/// also serves the phone sign-up) and a Chromecast. Create it, and call it, on the UI thread.
/// </summary>
public sealed class DealDisplayManager : IDisposable, IRotationRenderer
{
    private const string CastService = "_googlecast._tcp.local";

    private readonly AudienceDisplayViewModel _audienceVm;
    private readonly Dispatcher _dispatcher;
    private readonly Dictionary<string, AudienceWindow> _windows = new(StringComparer.OrdinalIgnoreCase);
    private readonly DealWebCastServer _server;
    private readonly CastSender _castSender = new();

    /// <summary>Raised when a monitor window, the web cast or the Chromecast opens or closes.</summary>
    public event EventHandler? DisplayStateChanged;

    /// <summary>Raised (on the UI thread) when Windows reports a change of its displays.</summary>
    public event EventHandler? MonitorsChanged;

    public DealDisplayManager(AudienceDisplayViewModel audienceVm)
    {
        _audienceVm = audienceVm;
        _dispatcher = Dispatcher.CurrentDispatcher;
        // The server asks from its own threads; the payload reads bound collections, so it is
        // built on the UI thread.
        _server = new DealWebCastServer(() => _dispatcher.Invoke(_audienceVm.ToBroadcastPayload), this);
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    }

    // ---- Local monitors ----

    public bool HasActiveLocalDisplays => _windows.Count > 0;
    public int ActiveLocalDisplayCount => _windows.Count;
    public bool IsProjectingToMonitor(string deviceName) => _windows.ContainsKey(deviceName);

    /// <summary>
    /// The machine's monitors, ticked when their device name is in <paramref name="selectedDeviceNames"/>.
    /// When none is ticked and <paramref name="selectDefaultWhenNone"/> is set, the first
    /// secondary monitor (or the only one) is ticked.
    /// </summary>
    public List<DisplayMonitorItem> GetMonitors(IEnumerable<string>? selectedDeviceNames, bool selectDefaultWhenNone)
    {
        var selected = new HashSet<string>(selectedDeviceNames ?? [], StringComparer.OrdinalIgnoreCase);
        var monitors = Screen.AllScreens.Select((s, i) => new DisplayMonitorItem
        {
            Index = i,
            IsPrimary = s.Primary,
            X = s.Bounds.X,
            Y = s.Bounds.Y,
            Width = s.Bounds.Width,
            Height = s.Bounds.Height,
            DeviceName = s.DeviceName,
            IsSelected = selected.Contains(s.DeviceName),
            IsProjecting = _windows.ContainsKey(s.DeviceName)
        }).ToList();
        if (selectDefaultWhenNone && monitors.Count > 0 && !monitors.Any(m => m.IsSelected))
            (monitors.FirstOrDefault(m => !m.IsPrimary) ?? monitors[0]).IsSelected = true;
        return monitors;
    }

    /// <summary>Opens a window on each selected monitor not yet showing one; returns how many selected monitors now show the board.</summary>
    public int OpenSelectedMonitors(IEnumerable<string>? deviceNames)
    {
        var selected = GetMonitors(deviceNames, true).Where(m => m.IsSelected).ToList();
        foreach (var monitor in selected.Where(m => !_windows.ContainsKey(m.DeviceName)))
            OpenWindow(monitor);
        return selected.Count(m => _windows.ContainsKey(m.DeviceName));
    }

    /// <summary>Closes the monitor's window if open, else opens one; returns whether it is now open.</summary>
    public bool ToggleMonitorDisplay(string deviceName)
    {
        if (_windows.TryGetValue(deviceName, out var window))
        {
            window.Close();
            return false;
        }
        var monitor = GetMonitors(null, false).FirstOrDefault(m => string.Equals(m.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
        if (monitor is null) return false;
        OpenWindow(monitor);
        return true;
    }

    public void CloseAllLocalDisplays()
    {
        foreach (var window in _windows.Values.ToList()) window.Close();
    }

    /// <summary>Shows "Monitor N" for three seconds on each monitor.</summary>
    public void IdentifyMonitors()
    {
        foreach (var monitor in GetMonitors(null, false))
        {
            var flash = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Width = 420,
                Height = 240,
                Background = Brushes.Black,
                Content = new TextBlock
                {
                    Text = $"Monitor {monitor.Index + 1}",
                    Foreground = Brushes.White,
                    FontSize = 64,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            PlaceOn(flash, monitor, 40);
            flash.Show();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) => { timer.Stop(); flash.Close(); };
            timer.Start();
        }
    }

    private void OpenWindow(DisplayMonitorItem monitor)
    {
        // Opened without taking focus, so the host console keeps its keys (F9).
        var window = new AudienceWindow { DataContext = _audienceVm, MonitorDeviceName = monitor.DeviceName, ShowActivated = false };
        var hostWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        PlaceOn(window, monitor, 0);
        // Covers every close: the host's close button, CloseAll, toggling and app shutdown.
        window.Closed += (_, _) =>
        {
            _windows.Remove(monitor.DeviceName);
            DisplayStateChanged?.Invoke(this, EventArgs.Empty);
        };
        _windows[monitor.DeviceName] = window;
        window.Show();
        // Maximizing fills the monitor the window was placed on. Windows activates a window it
        // maximizes, so the window that had focus gets it back.
        window.WindowState = WindowState.Maximized;
        hostWindow?.Activate();
        DisplayStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Puts the window's top-left corner at the monitor's, plus an offset.</summary>
    private static void PlaceOn(Window window, DisplayMonitorItem monitor, double offset)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Monitor bounds are device pixels; Left and Top are device-independent units, so they are
        // converted once the window has its handle (and so its DPI), before it is shown.
        window.SourceInitialized += (_, _) =>
        {
            var toDip = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topLeft = toDip.Transform(new Point(monitor.X, monitor.Y));
            window.Left = topLeft.X + offset;
            window.Top = topLeft.Y + offset;
        };
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) =>
        _dispatcher.BeginInvoke(() => MonitorsChanged?.Invoke(this, EventArgs.Empty));

    // ---- Web cast ----

    public bool IsWebCastRunning => _server.IsRunning;
    public string WebCastBoardUrl => _server.IsRunning ? _server.BoardUrl : string.Empty;
    public string WebCastMjpegUrl => _server.IsRunning ? _server.MjpegUrl : string.Empty;
    public string WebCastApplyUrl => _server.IsRunning ? _server.ApplyUrl : string.Empty;

    /// <summary>Hands the contestant draw's phone sign-up callbacks to the web cast server.</summary>
    public void SetApplicantCallbacks(Func<ApplicantPortalInfo> infoProvider, Func<string, ApplicantSubmitResult> submitHandler) =>
        _server.SetApplicantCallbacks(infoProvider, submitHandler);

    /// <summary>(Re)starts the server on the port; false when the port could not be bound.</summary>
    public bool StartWebCast(int port)
    {
        var ok = _server.Start(port);
        DisplayStateChanged?.Invoke(this, EventArgs.Empty);
        return ok;
    }

    public void StopWebCast()
    {
        _server.Stop();
        DisplayStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The /mjpeg frames: an open audience window captured on the UI thread, frozen for the server's thread.</summary>
    Task<BitmapSource?> IRotationRenderer.RenderRotationAsync() => _dispatcher.InvokeAsync(() =>
    {
        ICaptureSource? source = _windows.Values.FirstOrDefault();
        var bitmap = source?.CaptureBitmap();
        bitmap?.Freeze();
        return bitmap;
    }).Task;

    public static BitmapImage? GenerateQrCodeImage(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(new PngByteQRCode(data).GetGraphic(10));
        image.EndInit();
        image.Freeze();
        return image;
    }

    // ---- Chromecast and Miracast ----

    public string ActiveChromecastName { get; private set; } = string.Empty;
    public bool IsChromecastActive => ActiveChromecastName.Length > 0;

    /// <summary>Asks the LAN by mDNS for Google Cast devices and collects the answers for three seconds.</summary>
    public async Task<List<ChromecastDevice>> DiscoverChromecastsAsync()
    {
        var found = new Dictionary<string, ChromecastDevice>();
        using var mdns = new MulticastService();
        mdns.AnswerReceived += (_, e) =>
        {
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            foreach (var srv in records.OfType<SRVRecord>().Where(r => r.Name.ToString().EndsWith(CastService, StringComparison.OrdinalIgnoreCase)))
            {
                var address = records.OfType<ARecord>().FirstOrDefault(a => a.Name == srv.Target)?.Address ?? e.RemoteEndPoint.Address;
                // The TXT record's fn= entry is the name the owner gave the device.
                var friendlyName = records.OfType<TXTRecord>().FirstOrDefault(t => t.Name == srv.Name)?.Strings
                    .FirstOrDefault(s => s.StartsWith("fn=", StringComparison.Ordinal))?[3..];
                lock (found) found[srv.Name.ToString()] = new ChromecastDevice(friendlyName ?? srv.Name.Labels[0], address.ToString(), srv.Port);
            }
        };
        mdns.Start();
        mdns.SendQuery(CastService, DnsClass.IN, DnsType.PTR);
        await Task.Delay(TimeSpan.FromSeconds(3));
        mdns.Stop();
        lock (found) return found.Values.OrderBy(d => d.Name).ToList();
    }

    /// <summary>Starts the web cast if needed and sends its board page to the device.</summary>
    public async Task<(bool Ok, string Message)> CastToChromecastAsync(ChromecastDevice device, int port)
    {
        if (!IsWebCastRunning && !StartWebCast(port))
            return (false, $"Could not start the web cast server on port {port}.");
        if (!await _castSender.LoadUrlAsync(device.Address, device.Port, WebCastBoardUrl))
            return (false, $"Could not reach {device.Name} at {device.Address}:{device.Port}.");
        ActiveChromecastName = device.Name;
        DisplayStateChanged?.Invoke(this, EventArgs.Empty);
        return (true, $"Casting the Audience Board to {device.Name}.");
    }

    public async Task StopChromecastAsync()
    {
        await _castSender.StopAsync();
        ActiveChromecastName = string.Empty;
        DisplayStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Opens Windows' wireless display (Miracast) panel.</summary>
    public static void OpenWindowsMiracastPanel() =>
        Process.Start(new ProcessStartInfo("ms-settings-connectabledevices:devicediscovery") { UseShellExecute = true });

    /// <summary>Stops the server and closes the windows; safe to call more than once.</summary>
    public void Dispose()
    {
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _server.Dispose();
        CloseAllLocalDisplays();
    }
}
