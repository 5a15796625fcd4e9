// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had: the JSON
// update manifest, e.g. {"version":"1.2.0","installerUrl":"http://.../setup.exe","sha256":"..."}.
namespace Selvavel.Shared;

public sealed class AppUpdateManifest
{
    /// <summary>The package version on offer, compared with this build's package version.</summary>
    public string Version { get; set; } = string.Empty;
    public string? BuildVersion { get; set; }
    public string? PublishedUtc { get; set; }
    public string? ReleaseNotes { get; set; }
    public string InstallerUrl { get; set; } = string.Empty;

    /// <summary>Hex SHA-256 of the installer file.</summary>
    public string Sha256 { get; set; } = string.Empty;
}
