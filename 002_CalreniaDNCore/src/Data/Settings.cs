/*
 * Reads and writes string values by name in the setting table, and each call opens and disposes
 * its own connection from Database.
 */
namespace Calrenia.DN.Core.Data;

/// <summary>Ključ-vrednost podešavanja u tabeli <c>setting</c>.</summary>
public static class Settings
{
	public static string? Get(Database database, string name)
	{
		using var connection = database.Open();
		using var command = connection.CreateCommand();
		command.CommandText = "SELECT value FROM setting WHERE name = $n;";
		command.Parameters.AddWithValue("$n", name);
		// A missing name gives null, since ExecuteScalar returns null when no row matches.
		return command.ExecuteScalar() as string;
	}

	public static void Set(Database database, string name, string value)
	{
		using var connection = database.Open();
		using var command = connection.CreateCommand();
		// Keeps one row per name, so a second Set replaces the value.
		command.CommandText = "INSERT INTO setting (name, value) VALUES ($n, $v) ON CONFLICT (name) DO UPDATE SET value = excluded.value;";
		command.Parameters.AddWithValue("$n", name);
		command.Parameters.AddWithValue("$v", value);
		command.ExecuteNonQuery();
	}
}
