/*
 * SQLite access for cleaning; Count and FreeBytes return nullable values, so callers must handle a
 * missing result.
 */
namespace Services.Cleaning
{
	public interface ICleanSqlite
	{
		long? Count(string file, string countSql);
		long? FreeBytes(string file);
		bool Exec(string file, System.Collections.Generic.IEnumerable<string> sql, bool vacuum);
	}
}
