namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// Derives from IOException so callers handling I/O failures also catch malformed files.
/// </summary>
internal sealed class Mp3FormatException : IOException
{
    public Mp3FormatException(string message) : base(message)
    {
    }
}

/// <summary>
/// Položaji CRC zbirova u LAME oznaci i opseg muzike koji pokriva njen zbir.
/// </summary>
internal sealed record LameTag(
    int FrameOffset,
    int MusicCrcOffset,
    int TagCrcOffset,
    int MusicStart,
    int MusicEnd,
    bool MusicCrcValid);
