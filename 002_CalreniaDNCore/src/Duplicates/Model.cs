namespace Calrenia.DN.Core.Duplicates;

/// <summary>Odnos dva snimka u paru.</summary>
public enum RecordingRelation
{
	/// <summary>
	/// Listed first, so it is the default (0) value.
	/// </summary>
	Insufficient,
	SameRecording,
	ProbablySame,
	OtherVersion,
	DifferentRecording,
	SameMasterDuplicateMontage,
	Unknown,
}

/// <summary>
/// The values are distinct bits, so one recording can carry several kinds at once, such as Live |
/// Remaster.
/// </summary>
[System.Flags]
public enum VersionKinds
{
	None = 0,
	Live = 1,
	Remix = 2,
	Instrumental = 4,
	Acoustic = 8,
	Demo = 16,
	Edit = 32,
	Extended = 64,
	Remaster = 128,
	Mono = 256,
	Tv = 512,
}

/// <summary>
/// Without explicit values, the members get 0, 1 and 2 in order, so reordering them changes any
/// stored or compared number.
/// </summary>
public enum Decision { Keep, Delete, Check }

/// <summary>Faza traženja duplikata.</summary>
public enum DuplicatePhase { Preparing, Searching, Comparing }
