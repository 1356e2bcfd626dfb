namespace Calrenia.DN.Core.Common;

/// <summary>
/// Gde šta živi. Baza je stvar ove mašine i ovog korisnika; promenljiva okruženja može da odredi drugi folder.
/// </summary>
public static class AppPaths
{
	public static string DataRoot
	{
		get
		{
			// A non-empty CALRENIA_DN_DATA overrides the default folder under
			// LocalApplicationData. An empty value counts as unset.
			var custom = System.Environment.GetEnvironmentVariable("CALRENIA_DN_DATA");
			return string.IsNullOrEmpty(custom)
				? System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CalreniaDN")
				: custom;
		}
	}

	public static string DatabasePath => System.IO.Path.Combine(DataRoot, "calrenia-dn.db");
}
