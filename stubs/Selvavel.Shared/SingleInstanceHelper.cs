// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Selvavel.Shared;

public static class SingleInstanceHelper
{
    private static Mutex? _mutex;

    /// <summary>
    /// True for the first running copy of the app. A second launch brings the first copy's window
    /// to the front and gets false, so it can exit.
    /// </summary>
    public static bool EnsureSingleInstance(string appName)
    {
        _mutex = new Mutex(initiallyOwned: true, $"Local\\{appName}_SingleInstance", out bool createdNew);
        if (createdNew) return true;

        var current = Process.GetCurrentProcess();
        var first = Process.GetProcessesByName(current.ProcessName)
            .FirstOrDefault(p => p.Id != current.Id && p.MainWindowHandle != IntPtr.Zero);
        if (first != null)
        {
            ShowWindow(first.MainWindowHandle, SwRestore);
            SetForegroundWindow(first.MainWindowHandle);
        }
        return false;
    }

    private const int SwRestore = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
