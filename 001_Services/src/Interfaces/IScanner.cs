/*
 * Common base of the scanners and the error fixer.
 */
namespace Services.Interfaces
{
	public interface IScanner
	{
	}
}
