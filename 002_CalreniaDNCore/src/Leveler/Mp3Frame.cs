namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// MPEG audio okvir na svom mestu u fajlu.
/// </summary>
internal readonly record struct Mp3Frame(int Offset, FrameHeader Header)
{
    public int Length => Header.Length;
    /// <summary>
    /// The first byte after this frame, where the next header is expected.
    /// </summary>
    public int End => Offset + Header.Length;

    /// <summary>
    /// Bočni podaci počinju iza zaglavlja i, kod zaštićenog okvira, iza CRC zbira.
    /// </summary>
    public int SideInfoOffset => Offset + 4 + (Header.Protected ? 2 : 0);
}
