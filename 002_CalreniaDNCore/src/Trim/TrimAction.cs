/*
 * The four outcomes a trim can report, as an enumeration.
 */
namespace Calrenia.DN.Core.Trim;

public enum TrimAction { Cut, Even, NotMeasured, Unsupported }
