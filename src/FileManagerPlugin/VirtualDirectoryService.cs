/*
 * Maps names to base directories on disk and resolves file and directory paths beneath them. Every
 * lookup first finds the named base, then combines it with the relative path and rejects any
 * result that lands outside that base, returning null. The public read-only dictionary wraps the
 * same mutable dictionary that the register and remove methods change, so changes show through it
 * at once.
 */
using ModuleShared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace FileManagerPlugin
{
    public class VirtualDirectoryService : IVirtualDirectoryService
    {
        public IReadOnlyDictionary<string, DirectoryInfo> Directories { get; private set; }
        /// <summary>
        /// The mutable store behind Directories; the register and remove methods change it in
        /// place.
        /// </summary>
        internal Dictionary<string, DirectoryInfo> VirtualDirectories = new Dictionary<string, DirectoryInfo>();

        public VirtualDirectoryService()
        {
            Directories = new ReadOnlyDictionary<string, DirectoryInfo>(VirtualDirectories);
        }

        public DirectoryInfo GetDirectory(string Name, string SubDirectory = "")
        {
            // An unregistered name gives null before any path is built.
            var baseDirectory = VirtualDirectories.ValueOrDefault(Name, null);
            if (baseDirectory == null)
                return null;
            var fullPath = ResolveWithin(baseDirectory, SubDirectory);
            if (fullPath == null)
                return null;
            return new DirectoryInfo(fullPath);
        }

        public FileInfo GetFile(string Name, string FilePath = "")
        {
            var baseDirectory = VirtualDirectories.ValueOrDefault(Name, null);
            if (baseDirectory == null)
                return null;
            var fullPath = ResolveWithin(baseDirectory, FilePath);
            if (fullPath == null)
                return null;
            return new FileInfo(fullPath);
        }

        private static string ResolveWithin(DirectoryInfo baseDirectory, string relativePath)
        {
            // Trailing separators are cut from the base so "/srv/data/" and "/srv/data" compare
            // the same.
            var basePath = baseDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A rooted relative path replaces the base in Path.Combine, and GetFullPath collapses
            // "..", so "../etc" under "/srv/data" becomes "/srv/etc" and fails the check below.
            var fullPath = Path.GetFullPath(Path.Combine(baseDirectory.FullName, relativePath));
            var trimmedPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The base itself is accepted, which covers an empty relative path; otherwise the
            // result must start with base plus a separator, so "/srv/data2" does not pass as
            // inside "/srv/data", and the ordinal comparison is case-sensitive.
            if (string.Equals(trimmedPath, basePath, StringComparison.Ordinal)
                || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return fullPath;
            return null;
        }

        public bool ExclusiveMode { get; set; }

        public void RegisterDirectory(string Name, DirectoryInfo BaseDirectory)
        {
            // Registering an existing name replaces its base directory.
            VirtualDirectories.AddOrUpdate(Name, BaseDirectory);
        }

        public void RegisterRange(IEnumerable<KeyValuePair<string, DirectoryInfo>> Values)
        {
            VirtualDirectories.AddRange(Values);
        }

        public void RemoveDirectory(string Name)
        {
            // Removing a name that is not registered does nothing.
            if (VirtualDirectories.ContainsKey(Name))
                VirtualDirectories.Remove(Name);
        }

        public void RemoveAll()
        {
            VirtualDirectories.Clear();
        }
    }
}
