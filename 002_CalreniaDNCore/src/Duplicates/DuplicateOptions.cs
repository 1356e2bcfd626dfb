namespace Calrenia.DN.Core.Duplicates;

/// <summary>
/// How groups are judged. Separating versions means a name that marks another version turns a
/// deletion into a check.
/// </summary>
public sealed record DuplicateOptions(bool SeparateVersions = true);
