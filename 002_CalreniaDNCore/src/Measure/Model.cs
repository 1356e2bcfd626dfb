namespace Calrenia.DN.Core.Measure;

/// <summary>Kakav je frekvencijski opseg snimka.</summary>
public enum BandwidthKind { Unknown, Full, SharpCut, Gradual, LossySuspect }

/// <summary>
/// Based on byte, so one mark fits in one byte and several marks can be combined in it with bitwise
/// OR.
/// </summary>
[System.Flags]
public enum WaveMark : byte
{
	None = 0,
	/// <summary>Odsečeni uzorci.</summary>
	Clip = 1,
	/// <summary>Ispad zvuka.</summary>
	Dropout = 2,
	/// <summary>Kratak klik.</summary>
	Click = 4,
}
