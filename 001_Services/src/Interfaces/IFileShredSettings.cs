/*
 * Supplies the files chosen for shredding.
 */
using System.Collections.Generic;

namespace Services.Interfaces
{
	public interface IFileShredSettings
	{
		IEnumerable<string> Files { get; }
	}
}
