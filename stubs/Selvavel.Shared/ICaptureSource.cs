// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had.
using System.Windows.Media.Imaging;

namespace Selvavel.Shared;

/// <summary>A window whose visible content can be captured as a bitmap, on its own thread.</summary>
public interface ICaptureSource
{
    BitmapSource? CaptureBitmap();
}
