// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had.
using System.Windows.Media.Imaging;

namespace Selvavel.Shared;

/// <summary>Renders the current frame of a display for streaming; null when there is nothing to show.</summary>
public interface IRotationRenderer
{
    Task<BitmapSource?> RenderRotationAsync();
}
