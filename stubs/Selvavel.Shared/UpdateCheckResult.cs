// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had: what an
// update check found.
namespace Selvavel.Shared;

public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string CurrentBuildVersion { get; set; } = string.Empty;

    /// <summary>Set when an update is available.</summary>
    public AppUpdateManifest? Manifest { get; set; }

    public string? ErrorMessage { get; set; }
}
