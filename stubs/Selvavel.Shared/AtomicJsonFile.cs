// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had.
using System.IO;
using System.Text.Json;

namespace Selvavel.Shared;

public static class AtomicJsonFile
{
    /// <summary>
    /// Writes the JSON to a temporary file beside the target, flushes it to disk, then moves it over
    /// the target, so a power cut leaves either the old file or the new one, never half of one.
    /// </summary>
    public static void Serialize<T>(string path, T value, JsonSerializerOptions? options = null)
    {
        var tempPath = path + ".tmp";
        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(fs, value, options);
            fs.Flush(flushToDisk: true);
        }
        File.Move(tempPath, path, overwrite: true);
    }
}
