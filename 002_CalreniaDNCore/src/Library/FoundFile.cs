namespace Calrenia.DN.Core.Library;

// One song file the walk of a folder turned up - its path, and the size and time it carries
// right now: the evidence that its metadata is still what was last read, and is reread
// when it is not.
public sealed record FoundFile(string Path, long Size, long Modified);
