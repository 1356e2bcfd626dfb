namespace Calrenia.DN.Audio;

/// <summary>Podrška za jedan audio format: ekstenzije, dekoder ili razlog nedostupnosti.</summary>
public sealed record AudioFormatSupport(
    string Format,
    IReadOnlyList<string> Extensions,
    bool IsSupported,
    string? Decoder,
    string? Reason);
