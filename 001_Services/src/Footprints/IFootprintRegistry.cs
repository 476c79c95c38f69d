/*
 * Registry seam for footprint matching. Every call takes a view as well as root and key, and
 * TryGetValue follows the Try pattern, giving the value through its out parameter.
 */
using System.Collections.Generic;

namespace Services.Footprints
{
	public interface IFootprintRegistry
	{
		bool Is64BitOs { get; }
		bool KeyExists(string root, string key, string view);
		IEnumerable<string> SubKeyNames(string root, string key, string view);
		IEnumerable<string> ValueNames(string root, string key, string view);
		bool TryGetValue(string root, string key, string name, string view, out object value);
	}
}
