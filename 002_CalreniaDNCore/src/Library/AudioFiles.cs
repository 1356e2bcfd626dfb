namespace Calrenia.DN.Core.Library;

/// <summary>
/// Finds the audio files under a folder. The extensions are those of the decoder's table; Core
/// does not reference the decoder, so the list is kept here.
/// </summary>
public static class AudioFiles
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".m4a", ".aac", ".mp4", ".wma", ".flac", ".wav", ".aif", ".aiff", ".ogg", ".oga", ".opus", ".ape", ".wv",
    };

    /// <summary>Every audio file under <paramref name="folder"/> and its subfolders; folders that can't be read are skipped.</summary>
    public static IEnumerable<FoundFile> Under(string folder)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var info in new DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            if (Extensions.Contains(info.Extension))
                yield return new FoundFile(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks);
        }
    }
}
