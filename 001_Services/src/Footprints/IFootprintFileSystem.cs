/*
 * File-system seam for footprint matching: existence and listing calls, plus the size and the MD5
 * or SHA-256 hash of a file.
 */
using System.Collections.Generic;

namespace Services.Footprints
{
	public interface IFootprintFileSystem
	{
		bool FileExists(string path);
		bool DirectoryExists(string path);
		IEnumerable<string> FileNames(string dir);
		IEnumerable<string> DirectoryNames(string dir);
		long FileSize(string path);
		string Md5(string path);
		string Sha256(string path);
	}
}
