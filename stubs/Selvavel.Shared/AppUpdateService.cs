// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had: checks a JSON
// update manifest, downloads and verifies the installer, and launches it.
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selvavel.Shared;

public sealed class AppUpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<UpdateCheckResult> CheckForUpdateAsync(string manifestUrl, Assembly assembly)
    {
        var result = new UpdateCheckResult
        {
            CurrentVersion = GetCurrentPackageVersion(assembly),
            CurrentBuildVersion = GetCurrentBuildVersion(assembly)
        };
        try
        {
            var manifest = await Http.GetFromJsonAsync<AppUpdateManifest>(manifestUrl, JsonOptions);
            if (manifest == null || !TryParseVersion(manifest.Version, out var latest) || !TryParseVersion(result.CurrentVersion, out var current))
            {
                result.Status = UpdateCheckStatus.Error;
                result.ErrorMessage = "The update manifest has no valid version.";
            }
            else if (latest > current)
            {
                result.Status = UpdateCheckStatus.UpdateAvailable;
                result.Manifest = manifest;
            }
            else
            {
                result.Status = UpdateCheckStatus.NoUpdateAvailable;
            }
        }
        catch (Exception ex)
        {
            result.Status = UpdateCheckStatus.Error;
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Downloads the installer into a folder of that name under the temp folder, reporting 0–100,
    /// and returns its path once its SHA-256 matches the manifest.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(AppUpdateManifest manifest, string folderName, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var uri = new Uri(manifest.InstallerUrl);
        var dir = Path.Combine(Path.GetTempPath(), folderName);
        Directory.CreateDirectory(dir);
        var name = Path.GetFileName(uri.LocalPath);
        var path = Path.Combine(dir, string.IsNullOrWhiteSpace(name) ? "setup.exe" : name);

        using (var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                done += read;
                if (total > 0) progress.Report(Math.Min(99.0, done * 100.0 / total.Value));
            }
        }
        progress.Report(100);

        string hash;
        await using (var file = File.OpenRead(path))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
        if (!string.Equals(hash, manifest.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("The downloaded installer failed its SHA-256 check.");
        }
        return path;
    }

    /// <summary>Starts the Inno Setup installer silently.</summary>
    public static void LaunchInnoInstaller(string installerPath) =>
        Process.Start(new ProcessStartInfo(installerPath, "/SILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true });

    public static string GetCurrentBuildVersion(Assembly assembly) =>
        assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>The informational version without its "+commit" suffix, else the build version.</summary>
    public static string GetCurrentPackageVersion(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return string.IsNullOrWhiteSpace(info) ? GetCurrentBuildVersion(assembly) : info.Split('+')[0].Trim();
    }

    /// <summary>Missing parts count as 0, so "1.2" equals "1.2.0.0".</summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version();
        if (!Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var v)) return false;
        version = new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        return true;
    }
}
