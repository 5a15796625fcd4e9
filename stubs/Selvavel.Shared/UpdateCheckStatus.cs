// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had: the outcome
// of an update check.
namespace Selvavel.Shared;

public enum UpdateCheckStatus
{
    NoUpdateAvailable,
    UpdateAvailable,
    Error
}
