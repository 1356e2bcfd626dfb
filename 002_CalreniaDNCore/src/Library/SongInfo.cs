namespace Calrenia.DN.Core.Library;

// What a song's metadata holds.  What one came to know about it - `ReadError` set when the file
// would not read, no Title when it simply has none, yet either kind of row goes in all the same:
// not knowing is an answer to be remembered, not one to be asked for again.
public sealed record SongInfo(
	string? Format,
	int? DurationMs,
	int? BitrateKbps,
	int? SampleRate,
	int? Channels,
	int? Bits,
	string? Artist,
	string? Title,
	string? Album,
	int? Year,
	string? Genre,
	string? ReadError);
