namespace Calrenia.DN.Audio;

/// <summary>Greška pri otvaranju ili dekodiranju audio fajla.</summary>
public sealed class AudioDecodeException : Exception
{
    /// <summary>
    /// The message is shown to the user; the cause is kept as the inner exception.
    /// </summary>
    public AudioDecodeException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
