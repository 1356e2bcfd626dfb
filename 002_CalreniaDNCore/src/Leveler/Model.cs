namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// Enum members are numbered by their position, so new members should be added at the end.
/// </summary>
public enum LevelAction { Change, Limited, AlreadyEven, NoHeadroom, NotMeasured, Unsupported }

internal enum MpegVersion { Mpeg1, Mpeg2, Mpeg25 }
