namespace Calrenia.DN.Core.Common;

/// <summary>
/// Poruke grešaka upisa na razumljivom srpskom umesto engleskog teksta iz Windows-a.
/// </summary>
public static class FileErrors
{
	/// <summary>
	/// Anything that is not an access error or a Win32-facility IOException falls through to the
	/// exception's own message.
	/// </summary>
	public static string Why(System.Exception ex) => ex switch
	{
		System.UnauthorizedAccessException => "Windows ne dozvoljava izmenu — fajl je otvoren u nekom programu (npr. plejeru), samo za čitanje ili zaštićen",
		System.IO.IOException when (((uint)ex.HResult & 0xFFFF0000u) == 0x80070000u) => (ex.HResult & 0xFFFF) switch
		{
			// Niža reč HResult-a je Win32 kod greške.
			32 or 33 => "fajl je otvoren u nekom programu (npr. plejeru)",
			39 or 112 => "na disku nema dovoljno mesta",
			2 or 3 => "fajla ili foldera više nema na disku",
			19 => "disk je zaštićen od upisa",
			21 => "disk nije spreman (isključen?)",
			_ => "Windows nije dozvolio upis na disk",
		},
		_ => ex.Message,
	};
}
