/*
 * Declares a contract that keeps named base directories on disk. Callers register or remove
 * entries, read the current mapping through a read-only dictionary, and look up a directory or
 * file under a registered name.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;

namespace FileManagerPlugin
{
	public interface IVirtualDirectoryService
	{
		DirectoryInfo GetDirectory(string VDSName, string SubDirectory = "");

		FileInfo GetFile(string VDSName, string FilePath);

		IReadOnlyDictionary<string, DirectoryInfo> Directories { get; }

		void RegisterDirectory(string VDSName, DirectoryInfo BaseDirectory);

		void RegisterRange(IEnumerable<KeyValuePair<string, DirectoryInfo>> Values);

		bool ExclusiveMode { get; set; }

		void RemoveDirectory(string VDSName);

		void RemoveAll();
	}
}
