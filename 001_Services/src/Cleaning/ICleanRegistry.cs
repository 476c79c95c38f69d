/*
 * Extends IRegistryAccess with listing subkeys, checking that a key exists and removing a key only
 * when it is empty, each call taking root and key separately.
 */
using System.Collections.Generic;
using Services.Rescue;

namespace Services.Cleaning
{
	public interface ICleanRegistry : IRegistryAccess
	{
		IEnumerable<string> SubKeyNames(string root, string key);
		bool KeyExists(string root, string key);
		void DeleteKeyIfEmpty(string root, string key);
	}
}
