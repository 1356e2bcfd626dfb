namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// Enum members are numbered by their position, so new members should be added at the end.
/// </summary>
public enum LevelAction { Change, Limited, AlreadyEven, NoHeadroom, NotMeasured, Unsupported, Restore }

internal enum MpegVersion { Mpeg1, Mpeg2, Mpeg25 }

/// <summary>Target loudness and the highest true peak a change may leave.</summary>
public sealed record LevelPreset(double TargetLufs, double MaxPeakDbtp);

/// <summary>Where a WAV file's samples lie and how they are stored.</summary>
internal sealed record WavLayout(int DataOffset, int DataLength, int Channels, int Bits, bool Float);
