/*
 * Stages a library scan reports: searching, reading, then done.
 */
namespace Calrenia.DN.Core.Library;

public enum ScanPhase { Searching, Reading, Done }
