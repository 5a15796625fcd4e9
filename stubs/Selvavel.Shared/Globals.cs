// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had: the folders
// and the plain text log that this program uses.
using System.Globalization;
using System.IO;

namespace Selvavel.Shared;

public static class Globals
{
    private static readonly object LogLock = new();

    public static string StartupPath => AppContext.BaseDirectory;

    /// <summary>The suite's folder for this program's data: the database, recovery file and AI telemetry.</summary>
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lyracist", "DealOrNoDeal", "Data");

    public static string AiDataDir => Path.Combine(DataDir, "AiData");
    public static string BannersDir => Path.Combine(DataDir, "Banners");
    private static string LogsDir => Path.Combine(DataDir, "Logs");

    public static string Copyright => $"© {DateTime.Now.Year} Bluefield Studios. All rights reserved.";

    public static void LogAppStart(string appName) =>
        Write(appName, "START", $"{appName} started (version {System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version}).");

    public static void LogInfo(string appName, string message) => Write(appName, "INFO", message);

    public static void LogError(string appName, string context, Exception? ex) =>
        Write(appName, "ERROR", $"{context}: {ex}");

    /// <summary>Deletes log files older than the given number of days.</summary>
    public static void PurgeOldLogs(int olderThanDays = 30)
    {
        try
        {
            if (!Directory.Exists(LogsDir)) return;
            var cutoff = DateTime.UtcNow.AddDays(-olderThanDays);
            foreach (var file in Directory.GetFiles(LogsDir, "*.log"))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
            }
        }
        catch
        {
            // Logging never takes the program down.
        }
    }

    private static void Write(string appName, string level, string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(LogsDir);
                var file = Path.Combine(LogsDir, $"{appName}_{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(file, $"{DateTime.Now.ToString("O", CultureInfo.InvariantCulture)} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging never takes the program down.
        }
    }
}
