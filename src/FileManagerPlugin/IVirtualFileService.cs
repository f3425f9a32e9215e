/*
 * Declares the file operations available on paths: listing, creating, renaming, copying, trashing,
 * archiving, and chunked reads and writes. Most operations report their outcome as an
 * ActionResult. GetFile and GetDirectory instead return FileInfo or DirectoryInfo, and their flag,
 * which defaults to false, sets whether a missing entry throws.
 */
using ModuleShared;
using System.Collections.Generic;
using System.IO;
using static FileManagerPlugin.WebMethods;

namespace FileManagerPlugin
{
    public interface IVirtualFileService
    {
        ActionResult CopyFile(string Origin, string TargetDirectory);

        ActionResult CreateArchive(string PathToArchive);

        ActionResult CreateDirectory([NotNullOrEmpty] string NewPath);
        ActionResult ExtractArchive(string ArchivePath, string DestinationPath = null);

        IEnumerable<DirectoryListing> GetDirectoryListing(string Dir);

        /// <summary>
        /// Position is a long but Length is an int, so a file can be large while each chunk stays
        /// within int range.
        /// </summary>
        FileChunkData GetFileChunk(string Filename, long Position, int Length);
        ActionResult RenameDirectory([ParameterDescription("The full path to the old directory")]string oldDirectory, [ParameterDescription("The name component of the new directory (not the full path)")]string NewDirectoryName);

        ActionResult RenameFile(string Filename, string NewFilename);

        ActionResult TrashDirectory(string DirectoryName);

        ActionResult TrashFile(string Filename);

        ActionResult WriteFileChunk(string Filename, string Data, long Offset, bool FinalChunk);

        FileInfo GetFile(string Filename, bool throwIfNotExists = false);

        DirectoryInfo GetDirectory(string Directory, bool throwIfNotExists = false);
    }
}
