/*
 * Looks up a definition row by its MD5 or its SHA-256 hash.
 */
namespace Services.Definitions
{
	public interface IDefinitionQueries
	{
		DefinitionRow ByMd5(string md5);
		DefinitionRow BySha256(string sha256);
		bool HasSha256Only { get; }
	}
}
