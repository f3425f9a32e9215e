/*
 * Serves file-manager calls: browsing, chunked and direct downloads and uploads, zip creation and
 * extraction, rename, copy, trash, directory creation and backup-exclusion edits. Paths go through
 * GetFile or GetDirectory. A first segment beginning "__VDS__" is resolved inside the named
 * virtual directory after MayAccessVDSFileOrPath; any other path is resolved under the configured
 * base path after MayAccessFileOrPath. Chunked reads and writes span several calls, so their open
 * streams sit in a shared dictionary keyed by the caller's filename. That dictionary is locked on
 * every access and swept by a timer every 30 seconds. Archive and URL jobs run in the background
 * and report through a RunningTask that is returned at once.
 */
using ModuleShared;
using Rebex.IO.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FileManagerPlugin
{
    /// <summary>
    /// Exposes the JSON-callable file operations, and also serves direct HTTP transfers through
    /// GetFile(Uri, IWebSession) and SetFile.
    /// </summary>
    public class WebMethods : WebMethodsBase, IVirtualFileService, IWSTransferHandler
    {
        /// <summary>
        /// Supplies the base path, upload and download extension rules, archive switches and the
        /// extension-change switch read throughout.
        /// </summary>
        private readonly FileManagerSettingStore _settings;
        /// <summary>
        /// Creates the RunningTask objects returned by the archive and URL-download methods.
        /// </summary>
        private readonly IRunningTasksManager _tasks;
        /// <summary>
        /// Only used to choose case-sensitive or case-insensitive path comparison.
        /// </summary>
        private readonly SupportedOS _platform;
        private readonly ILogger _log;
        /// <summary>
        /// Resolves virtual directory names to real folders and lists them for the root listing.
        /// </summary>
        private readonly IVirtualDirectoryService _vds;
        /// <summary>
        /// Kept in a field so the timer stays referenced for the life of this instance.
        /// </summary>
        private readonly Timer _cleanupTimer;

        /// <summary>
        /// Some transfers operate across multiple calls so we need to hold onto those open file streams.
        /// They aren't closed until the file stream has reached the end of the file on a call, but for cancellation it might not happen. 
        /// A timer cleans up abandoned streams.
        /// </summary>
        private readonly Dictionary<string, FileStreamOccupancy> _openFileStreams = new Dictionary<string, FileStreamOccupancy>();
        /// <summary>
        /// Serves as both the idle limit and the sweep period. An entry last touched just after a
        /// sweep is seen as 29.9 seconds idle at the next sweep, so it can survive until the one
        /// after: nearly 60 seconds in the worst case.
        /// </summary>
        private readonly TimeSpan _fileStreamTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Trash lives in this folder under the base path, and each trashed item keeps its relative
        /// path inside it.
        /// </summary>
        private const string TrashDir = ".trash";

        /// <summary>
        /// Timer callback that disposes and removes every cached stream idle longer than
        /// _fileStreamTimeout. It takes the same lock as ReadFileChunk and WriteFileChunk, so it
        /// never closes a stream while those methods use it inside their locks.
        /// </summary>
        private void CleanupOpenFileStreams(object state)
        {
            // ToList copies the stale entries first, because removing from a Dictionary while
            // enumerating it would throw.
            lock (_openFileStreams)
                foreach (var entry in _openFileStreams
                    .Where(entry => (DateTime.UtcNow - entry.Value.LastUpdate) > _fileStreamTimeout)
                    .ToList())
                {
                    // After removal, the next chunk call for the same name opens a fresh stream.
                    // For uploads the partly written temp file stays on disk.
                    entry.Value.FileStream.Dispose();
                    _openFileStreams.Remove(entry.Key);
                }
        }

        public WebMethods(FileManagerSettingStore settingStore, IRunningTasksManager tasks, SupportedOS platform, ILogger log, IVirtualDirectoryService vds) : base()
        {
            this._settings = settingStore;
            this._tasks = tasks;
            this._platform = platform;
            this._vds = vds;
            _log = log;
            // The first sweep runs 30 seconds after construction, then every 30 seconds.
            _cleanupTimer = new Timer(CleanupOpenFileStreams, null, _fileStreamTimeout, _fileStreamTimeout);
        }

        /// <summary>
        /// Windows paths compare case-insensitively and other platforms compare exactly, so
        /// containment checks match how the file system treats names.
        /// </summary>
        private StringComparison PlatformPathComparer => _platform == SupportedOS.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>
        /// Tests containment by appending a separator to both sides before the prefix check. With
        /// Folder "/srv/data", "/srv/data" becomes "/srv/data/" and matches, but "/srv/data2/x"
        /// becomes "/srv/data2/x/" and does not start with "/srv/data/".
        /// </summary>
        private bool IsInFolder(string FullPath, string Folder)
        {
            var FolderWithSeparator = Path.EndsInDirectorySeparator(Folder) ? Folder : Folder + Path.DirectorySeparatorChar;
            return (FullPath + Path.DirectorySeparatorChar).StartsWith(FolderWithSeparator, PlatformPathComparer);
        }
        
        /// <summary>
        /// Gate for base-path access. It rejects ".." or ":" segments, resolves the path against
        /// the base folder, requires the config-file permission for protected names, then accepts
        /// anything inside the base folder or inside any registered virtual directory.
        /// </summary>
        private bool MayAccessFileOrPath(string FileOrPath)
        {
            // Splitting on both separator characters treats "a/../b" and "a\..\b" alike on every
            // platform.
            string[] Segments = FileOrPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Matches whole segments only, so a name such as "x..y" is allowed.
            if (Segments.Contains("..") || Segments.Contains(":"))
            {
                return false;
            }

            var BaseFolder = new DirectoryInfo(_settings.FileManager.BasePath);

            // A path that already starts with the base folder's full name is used as is, so
            // callers can pass absolute paths built from FileInfo.FullName. Path.Combine returns
            // its second argument unchanged when that argument is rooted, so other rooted paths
            // are left to the folder checks below.
            var FullFilePath = FileOrPath.StartsWith(BaseFolder.FullName) ? FileOrPath : Path.Combine(BaseFolder.FullName, FileOrPath);

            // FileInfo normalises the combined path into FullName, and that normalised form is
            // what the folder checks compare.
            var Info = new FileInfo(FullFilePath);

            // Lower-casing makes ".KVP" and "AMPConfig.conf" protected too.
            if(Info.Extension.ToLower() == ".kvp" || Info.Name.ToLower() == "ampconfig.conf")
            {
                // Any state other than true, including no recorded state, denies access to these
                // files.
                if(AMPSession.Current.PermissionState(FileManagerPermissions.ModifyAMPConfigFiles) != true)
                {
                    return false;
                }
            }


            // Within the base folder, no virtual-directory lookup is needed.
            if (IsInFolder(Info.FullName, BaseFolder.FullName))
            {
                return true;
            }

            // Finally, check virtual directories
            return _vds.Directories.Any(k => IsInFolder(Info.FullName, k.Value.FullName));
        }

        /// <summary>
        /// Gate for virtual-directory paths. For "__VDS__logs/a/b.txt" it strips the
        /// seven-character prefix, looks up "logs", joins the rest to "a/b.txt", and checks that
        /// the combined path stays inside that virtual directory's folder.
        /// </summary>
        private bool MayAccessVDSFileOrPath(string FileOrPath)
        {
            if (FileOrPath.StartsWith("__VDS__"))
            {
                FileOrPath = FileOrPath.Substring(7);
            }

            string[] Segments = FileOrPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (Segments.Contains("..") || Segments.Contains(":"))
            {
                return false;
            }

            // The first segment must name a registered virtual directory; an unknown name means
            // null and denial.
            var BaseDirectory = _vds.GetDirectory(Segments[0], "");
            if (BaseDirectory == null)
            {
                return false;
            }


            // Rejoins the remaining segments with the platform separator, so mixed separators from
            // the caller are normalised.
            FileOrPath = string.Join(Path.DirectorySeparatorChar.ToString(), Segments.Skip(1));
            var Info = new FileInfo(Path.Combine(BaseDirectory.FullName, FileOrPath));

            return IsInFolder(Info.FullName, BaseDirectory.FullName);
        }

        /// <summary>
        /// Base-path resolver used after the caller's own check. Unlike GetFile, it throws
        /// UnauthorizedAccessException on denial rather than returning null.
        /// </summary>
        private FileInfo GetLocalFile(string Filename, bool throwIfNotExists = false)
        {
            if (!MayAccessFileOrPath(Filename))
            {
                throw new UnauthorizedAccessException();
            }

            var BaseFolder = new DirectoryInfo(_settings.FileManager.BasePath);
            var Info = new FileInfo(Path.Combine(BaseFolder.FullName, Filename));
            // Missing files are returned unless the caller asks for an exception, so callers
            // creating new files can use the result.
            if (throwIfNotExists && !Info.Exists)
            {
                throw new FileNotFoundException("The specified file does not exist.", Filename);
            }

            return Info;
        }

        /// <summary>
        /// Directory version of GetLocalFile, with the same throw-on-denial behaviour.
        /// </summary>
        private DirectoryInfo GetLocalDirectory(string Directory, bool throwIfNotExists = false)
        {
            if (!MayAccessFileOrPath(Directory))
            {
                throw new UnauthorizedAccessException();
            }

            var BaseFolder = new DirectoryInfo(_settings.FileManager.BasePath);
            var Info = new DirectoryInfo(Path.Combine(BaseFolder.FullName, Directory));
            if (throwIfNotExists && !Info.Exists)
            {
                throw new FileNotFoundException("The specified directory does not exist.", Directory);
            }

            return Info;
        }

        //Stub function to allow for checking to see if a user has permissions to interact with the current plugin.
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ConnectViaSFTP)]
        public void Dummy()
        {
            return;
        }

        /// <summary>
        /// Returns the lowercase hex MD5 of a file, for example bytes AB 01 becoming "AB-01" and
        /// then "ab01". The hash streams from disk, so file size does not affect memory use.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public ActionResult<string> CalculateFileMD5Sum(string FilePath)
        {
            using (var md5 = MD5.Create())
            {
                // A null result here stands for a path GetFile refused.
                var fileInfo = GetFile(FilePath, false);
                if (fileInfo == null)
                {
                    return ActionResult<string>.FailureReason("No such file");
                }

                using (var stream = fileInfo.OpenRead())
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Adds or removes the item's name as a line in the .backupExclude file of its parent
        /// folder, which GetDirectoryListing reads to set IsExcludedFromBackups. Directories and
        /// files use the same file and differ only in how the parent is found.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ChangeBackupExclusions)]
        public ActionResult ChangeExclusion(string ModifyPath, bool AsDirectory, bool Exclude)
        {
            string filename;
            DirectoryInfo parentDirectory;
            if (AsDirectory)
            {
                var target = GetDirectory(ModifyPath, false);
                if (!target.Exists)
                {
                    return ActionResult.FailureReason("The specified path doesn't exist.");
                }

                filename = target.Name;
                // Parent is null for a filesystem root, and the check below turns that into a
                // failure.
                parentDirectory = target.Parent;
            }
            else
            {
                var target = GetFile(ModifyPath, false);
                if (!target.Exists)
                {
                    return ActionResult.FailureReason("The specified file doesn't exist.");
                }

                filename = target.Name;
                parentDirectory = target.Directory;
            }

            // Covers both a null parent and one that vanished between calls.
            if (parentDirectory?.Exists != true)
            {
                return ActionResult.FailureReason("The target exclusion directory doesn't exist. (This shouldn't be possible?)");
            }

            // Each folder has its own exclusion file, and its lines are matched only against
            // entries directly in that folder.
            var excludeFile = Path.Combine(parentDirectory.FullName, ".backupExclude");
            // The absolute exclusion path still starts with the base folder's full name, so
            // MayAccessFileOrPath takes it unchanged. Protected names cannot occur here because
            // the file name is fixed.
            if (!MayAccessFileOrPath(excludeFile))
            {
                return ActionResult.Failure;
            }

            try
            {
                if (!File.Exists(excludeFile))
                {
                    // An empty file makes ReadAllLines below return no lines instead of throwing.
                    File.WriteAllText(excludeFile, "");
                }

                var exclusions = File.ReadAllLines(excludeFile).ToList();
                // Removing an absent name with Exclude false, or passing Exclude false with no
                // match, rewrites the file unchanged. Exclude true appends without checking for an
                // existing line.
                if (exclusions.Contains(filename) && !Exclude)
                {
                    exclusions.Remove(filename);
                }
                else if (Exclude)
                {
                    exclusions.Add(filename);
                }

                // Rewrites the whole file rather than appending, so removals take effect.
                File.WriteAllLines(excludeFile, exclusions);
            }
            catch (Exception ex)
            {
                // I/O failures are logged and their message returned, instead of reaching the
                // caller as an exception.
                _log.Warning($"Unable to update backup exclusions for {ModifyPath}");
                _log.WriteException(ex);
                return ActionResult.FailureReason(ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Zips a directory into a sibling archive named after it, so "worlds/main" produces
        /// "worlds/main.zip". Checks run up front; compression runs on a background task, and the
        /// RunningTask is returned at once for progress polling.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.CreateArchive)]
        public ActionResult CreateArchive(string PathToArchive)
        {
            // The server-wide switch is checked before the per-path access check.
            if (_settings.Security.AllowArchiveOperations == false)
            {
                return ActionResult.AccessDenied;
            }

            if (!MayAccessFileOrPath(PathToArchive))
            {
                return ActionResult.AccessDenied;
            }

            // The archive's own path goes through GetFile, so it gets its own access check.
            FileInfo FullFile = GetFile(PathToArchive + ".zip", false);

            // Existing archives are never overwritten; the caller must clear the name first.
            if (FullFile.Exists)
            {
                return ActionResult.FailureReason("An archive with the same name as this directory already exists. You need to move, rename or delete it before creating a new one.");
            }

            // The task is created before any work starts, so the caller can follow it from the
            // first moment.
            RunningTask task = _tasks.CreateTask("Creating Archive", FullFile.Name);
            task.ProgressPercent = 0;
            DirectoryInfo FullDir = GetDirectory(PathToArchive, false);

            void OnSaveProgress(object sender, Ionic.Zip.SaveProgressEventArgs e)
            {
                if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_AfterWriteEntry)
                {
                    // Progress counts entries, not bytes. For example, 3 of 12 entries saved gives
                    // (3 / 12) * 100 = 25.
                    task.ProgressPercent = (int)(((float)e.EntriesSaved / e.EntriesTotal) * 100);
                }
            }

            var zip = new Ionic.Zip.ZipFile(FullFile.FullName);
            zip.SaveProgress += OnSaveProgress;

            zip.ZipErrorAction = Ionic.Zip.ZipErrorAction.InvokeErrorEvent;
            // Zip64 records are written only when the archive needs them, for example when it is
            // too large for the standard zip format.
            zip.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;

            // Fire-and-forget: failures are caught inside and reported through task.End, and no
            // exception reaches the caller.
            _ = Task.Run(() => {
                try
                {
                    zip.AddDirectory(FullDir.FullName);
                    zip.Save();
                    zip.SaveProgress -= OnSaveProgress;
                    // Marking the task Completed only after Save returns means a polling client
                    // never sees success before the archive is fully written.
                    task.End(TaskState.Completed);
                }
                catch(Exception ex)
                {
                    task.End(TaskState.Failed, ex.Message);
                }
                finally
                {
                    // The zip is disposed whether saving succeeded or failed.
                    zip.Dispose();
                }
            });

            return task;
        }

        /// <summary>
        /// Extracts a .zip into DestinationPath, or into the archive's own folder when
        /// DestinationPath is null. Each entry's target is checked by MayAccessFileOrPath as it is
        /// reached, and entries may first be filtered by upload extension. Progress and completion
        /// are reported on the returned task.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ExtractArchive)]
        public ActionResult ExtractArchive(string ArchivePath, string DestinationPath = null)
        {
            if (_settings.Security.AllowArchiveOperations == false)
            {
                return ActionResult.FailureReason("Archive operations have been disabled on this server.");
            }

            FileInfo FullFile = GetFile(ArchivePath, false);
            // Null means the path was refused; a non-existent file gets the same message, so
            // callers cannot tell the two apart.
            if (FullFile == null || FullFile.Exists == false)
            {
                return ActionResult.FailureReason("The specified zip file either does not exist, or you do not have permission to access it.");
            }

            // Only the extension is checked, case-insensitively, so ".ZIP" passes.
            if (FullFile.Extension.ToLower() != ".zip")
            {
                return ActionResult.FailureReason("AMP can only extract .zip archives - please re-make your archive as a normal .zip archive rather than any other format.");
            }

            // DirectoryName is absolute and under the base folder, so GetDirectory's access check
            // accepts it unchanged.
            var defaultDest = DestinationPath ?? FullFile.DirectoryName;
            var fullDestDir = GetDirectory(defaultDest, false);
            if (fullDestDir == null)
            {
                return ActionResult.FailureReason("You do not have permission to perform file operations in the specified target directory.");
            }

            // A null DestinationPath renders as empty text in this log line.
            _log.Activity($"Extracting {ArchivePath} to {DestinationPath}");
            RunningTask task = _tasks.CreateTask("Extracting archive to " + (DestinationPath ?? "current directory") + "...", FullFile.Name);
            task.ProgressPercent = 0;

            try
            {
                using (var zip = new Ionic.Zip.ZipFile(FullFile.FullName))
                {
                    void OnExtractProgress(object sender, Ionic.Zip.ExtractProgressEventArgs e)
                    {
                        switch (e.EventType)
                        {
                            // Before each entry is written, its final path is checked. The first
                            // refused entry cancels the whole extraction, ends the task as
                            // Completed rather than Failed, and detaches this handler so no
                            // further events update the task.
                            case Ionic.Zip.ZipProgressEventType.Extracting_BeforeExtractEntry:
                                if (!MayAccessFileOrPath(Path.Combine(e.ExtractLocation, e.CurrentEntry.FileName)))
                                {
                                    e.Cancel = true;
                                    task.End(TaskState.Completed);
                                    zip.ExtractProgress -= OnExtractProgress;
                                    return;
                                }
                                break;
                            case Ionic.Zip.ZipProgressEventType.Extracting_EntryBytesWritten:
                                // Byte progress is per entry, so the percentage restarts for each
                                // file. For example, 512 of 2048 bytes gives 25.
                                task.ProgressPercent = (int)(((float)e.BytesTransferred / e.TotalBytesToTransfer) * 100);
                                break;
                            // Setting 100 and ending the task happen only when every entry has
                            // been processed.
                            case Ionic.Zip.ZipProgressEventType.Extracting_AfterExtractAll:
                                task.ProgressPercent = 100;
                                task.End(TaskState.Completed);
                                zip.ExtractProgress -= OnExtractProgress;
                                break;
                        }
                    }

                    // With the setting on, directory entries are always kept. An entry with an
                    // extension is dropped unless CanUploadExtension allows it, and an entry
                    // without one is dropped whenever upload extensions are restricted. With the
                    // list "jar", "a.jar" stays, while "a.exe" and "README" are removed.
                    if (_settings.Security.OnlyExtractUploadableExtensionsFromArchives)
                    {
                        zip.RemoveEntries(zip.Entries
                            .Where(z => !z.IsDirectory && (Path.GetExtension(z.FileName) is var ext && ext.Length > 0 ? !CanUploadExtension(ext) : _settings.Security.RestrictUploadExtensions))
                            .ToList());
                    }

                    // Handlers are attached after filtering, so removed entries never reach the
                    // path check.
                    zip.ExtractProgress += OnExtractProgress;
                    zip.ZipError += Zip_ZipError;
                    zip.ZipErrorAction = Ionic.Zip.ZipErrorAction.InvokeErrorEvent;

                    // OverwriteSilently replaces existing files in the destination without asking.
                    zip.ExtractAllAsync(fullDestDir.FullName, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently, task);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission problems opening the archive get a failure message that names the
                // cause; both catch blocks end the task as Failed instead of throwing.
                _log.WriteException(ex);
                task.End(TaskState.Failed, "AMP does not have permission to read this archive. Check which user owns it. " + ex.Message);
            }
            catch (Exception ex)
            {
                _log.WriteException(ex);
                task.End(TaskState.Failed, ex.Message);
            }

            return task;
        }

        /// <summary>
        /// Logs a per-entry zip error and sets that entry to Retry with Cancel cleared, so
        /// extraction carries on instead of aborting.
        /// </summary>
        private void Zip_ZipError(object sender, Ionic.Zip.ZipErrorEventArgs e)
        {
            _log.Error($"Error during zip extraction for {e.FileName}: {e.Exception}");
            e.CurrentEntry.ZipErrorAction = Ionic.Zip.ZipErrorAction.Retry;
            e.Cancel = false;
        }

        /// <summary>
        /// Takes an extension with its leading dot, as produced by FileInfo.Extension or
        /// Path.GetExtension, and strips the dot before the case-insensitive lookup, so ".JAR"
        /// matches "jar". When restriction is on, an empty extension makes Substring(1) throw
        /// ArgumentOutOfRangeException, so callers must pass a non-empty value.
        /// </summary>
        private bool CanUploadExtension(string ext)
        {
            if (!_settings.Security.RestrictUploadExtensions)
            {
                return true;
            }

            return _settings.Security.UploadableExtensions.Contains(ext.Substring(1), StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Download counterpart of CanUploadExtension, with the same leading-dot input and the same
        /// empty-extension precondition when restriction is on.
        /// </summary>
        private bool CanDownloadExtension(string ext)
        {
            if (_settings.Security.RestrictDownloadExtensions == false)
            {
                return true;
            }

            return _settings.Security.DownloadableExtensions.Contains(ext.Substring(1), StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Main file resolver. A first segment "__VDS__name" is resolved inside virtual directory
        /// "name" with the remaining segments; anything else goes to the base folder. It returns
        /// null when access is refused, and with throwIfNotExists it throws FileNotFoundException
        /// when the resolved file is missing.
        /// </summary>
        public FileInfo GetFile(string Filename, bool throwIfNotExists = false)
        {
            string[] Segments = Filename.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = Segments[0];

            FileInfo info;
            // StartsWith on the first segment lets one segment carry both the marker and the name,
            // for example "__VDS__logs" giving "logs".
            if (root.StartsWith("__VDS__"))
            {
                string VDS = root.Substring(7);
                string NewPath = string.Join(Path.DirectorySeparatorChar.ToString(), Segments.Skip(1));
                // The access check receives the whole original path, because
                // MayAccessVDSFileOrPath splits it again itself.
                if (!MayAccessVDSFileOrPath(Filename))
                {
                    return null;
                }

                info = _vds.GetFile(VDS, NewPath);
            }
            else
            {
                // The null result here comes before GetLocalFile's own check, so callers of
                // GetFile get null rather than an UnauthorizedAccessException.
                if (!MayAccessFileOrPath(Filename))
                {
                    return null;
                }

                info = GetLocalFile(Filename, throwIfNotExists);
            }

            if (throwIfNotExists && !info.Exists)
            {
                throw new FileNotFoundException("The specified file does not exist.", Filename);
            }

            return info;
        }

        /// <summary>
        /// Resolves like GetFile, but reports a missing file as a failure result carrying the
        /// filename instead of throwing. A refused path leaves info null, and that null is returned
        /// through the implicit conversion.
        /// </summary>
        private ActionResult<FileInfo> GetFileInfo(string Filename)
        {
            //Don't error on missing file, but allow the caller to handle that.
            string[] Segments = Filename.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = Segments[0];

            FileInfo info = null;
            if (root.StartsWith("__VDS__"))
            {
                string VDS = root.Substring(7);
                string NewPath = string.Join(Path.DirectorySeparatorChar.ToString(), Segments.Skip(1));
                if (MayAccessVDSFileOrPath(Filename))
                {
                    info = _vds.GetFile(VDS, NewPath);
                }
            }
            else if (MayAccessFileOrPath(Filename))
            {
                info = GetLocalFile(Filename, false);
            }

            if (info != null && !info.Exists)
            {
                return ActionResult<FileInfo>.FailureReason($"The specified file does not exist: {Filename}");
            }

            return info;
        }

        /// <summary>
        /// Directory counterpart of GetFile, with the same "__VDS__" routing, null on refusal and
        /// optional FileNotFoundException.
        /// </summary>
        public DirectoryInfo GetDirectory(string Directory, bool throwIfNotExists = false)
        {
            string[] Segments = Directory.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = Segments[0];
            
            DirectoryInfo info;
            if (root.StartsWith("__VDS__"))
            {
                string VDS = root.Substring(7);
                string NewPath = string.Join(Path.DirectorySeparatorChar.ToString(), Segments.Skip(1));
                if (!MayAccessVDSFileOrPath(Directory))
                {
                    return null;
                }

                info = _vds.GetDirectory(VDS, NewPath);
            }
            else
            {
                if (!MayAccessFileOrPath(Directory))
                {
                    return null;
                }

                info = GetLocalDirectory(Directory, false);
            }

            if (throwIfNotExists && !info.Exists)
            {
                throw new FileNotFoundException("The specified directory does not exist.", Directory);
            }

            return info;
        }

        /// <summary>
        /// Lists a folder as one sequence. At the root the virtual directories come first, then
        /// subdirectories, then files, each group sorted by name. In exclusive mode the root shows
        /// only virtual directories. A missing or refused folder yields an empty listing rather
        /// than an error.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.BrowseFiles)]
        public IEnumerable<DirectoryListing> GetDirectoryListing(string Dir)
        {
            // The pattern class holds only an escaped forward slash, so forward slashes become the
            // platform separator before resolution.
            Dir = Regex.Replace(Dir, @"[\/]", Path.DirectorySeparatorChar.ToString());
            var BaseFolder = new DirectoryInfo(_settings.FileManager.BasePath);

            // An empty or whitespace path means the root, which is the only level where virtual
            // directories are added.
            bool rootDir = string.IsNullOrWhiteSpace(Dir);
            var dir = GetDirectory(Dir, false);
            if (dir?.Exists != true)
            {
                return Enumerable.Empty<DirectoryListing>();
            }

            IEnumerable<FileInfo> files = dir.GetFiles();
            var excludeFile = Path.Combine(dir.FullName, ".backupExclude");
            IEnumerable<Regex> Exclusions = new List<Regex>();
            if (File.Exists(excludeFile))
            {
                // Each line of the folder's .backupExclude becomes a wildcard regex. The Select is
                // deferred, so the conversion runs again every time Exclusions is enumerated for a
                // listed entry.
                Exclusions = File.ReadAllLines(excludeFile)
                    .Select(Wildcard.ToRegex);
            }

            // With download restriction on, files without an extension, or with an unlisted one,
            // are left out of the listing altogether, not merely marked.
            if (_settings.Security.RestrictDownloadExtensions)
            {
                files = files.Where(f => !string.IsNullOrWhiteSpace(f.Extension) && CanDownloadExtension(f.Extension));
            }

            var fileListing = files
                .Select(f => new DirectoryListing
                {
                    IsDirectory = false,
                    Filename = f.Name,
                    SizeBytes = f.Length,
                    Modified = f.LastWriteTimeUtc,
                    Created = f.CreationTimeUtc,
                    IsDownloadable = (f.Extension.Length > 0) && CanDownloadExtension(f.Extension),
                    IsEditable = f.Extension.Length > 0 && CanUploadExtension(f.Extension),
                    IsArchive = archiveFormats.Contains(f.Extension.ToLower()),
                    IsExcludedFromBackups = Exclusions.Any(e => e.IsMatch(f.Name))
                })
                .OrderBy(l => l.Filename);

            // Directories are never flagged downloadable, and IsEditable and IsArchive stay false
            // for them.
            var dirListing = dir.GetDirectories()
                .Select(f => new DirectoryListing()
                {
                    IsDirectory = true,
                    Filename = f.Name,
                    SizeBytes = 0,
                    Modified = f.LastWriteTimeUtc,
                    Created = f.CreationTimeUtc,
                    IsDownloadable = false,
                    IsExcludedFromBackups = Exclusions.Any(e => e.IsMatch(f.Name))
                })
                .OrderBy(l => l.Filename);

            var results = new List<DirectoryListing>();
            if (rootDir)
            {
                // Virtual directories take their listing name from the registry key, not from the
                // real folder's name.
                var vdsListings = _vds.Directories
                    .Select(d => new DirectoryListing
                    {
                        IsDirectory = true,
                        Filename = d.Key,
                        SizeBytes = 0,
                        Modified = d.Value.LastWriteTimeUtc,
                        Created = d.Value.CreationTimeUtc,
                        IsVirtualDirectory = true
                    })
                    .OrderBy(l => l.Filename);
                results.AddRange(vdsListings);

                // Exclusive mode hides the base folder's own contents at the root.
                if (_vds.ExclusiveMode)
                {
                    return results;
                }
            }

            // Directories are added before files, so each group keeps its own sort and the two are
            // not interleaved.
            results.AddRange(dirListing);
            results.AddRange(fileListing);

            return results;
        }

        /// <summary>
        /// One entry in _openFileStreams: the stream, the time of its last use for the cleanup
        /// sweep, and the owning session. Read entries use Guid.Empty, and write entries record the
        /// uploader so other sessions are refused.
        /// </summary>
        private class FileStreamOccupancy
        {
            public FileStreamOccupancy(FileStream FileStream, DateTime LastUpdate, Guid SessionID)
            {
                this.FileStream = FileStream;
                this.LastUpdate = LastUpdate;
                this.SessionID = SessionID;
            }

            public FileStream FileStream { get; }

            public DateTime LastUpdate { get; set; }

            public Guid SessionID { get; }
        }

        /// <summary>
        /// Row sent to the client for each listing entry; the flags drive what actions the client
        /// offers.
        /// </summary>
        [Serializable]
        public class DirectoryListing
        {
            public bool IsDirectory { get; set; }

            public bool IsVirtualDirectory { get; set; }

            public string Filename { get; set; }

            public long SizeBytes { get; set; }

            public DateTime Created { get; set; }

            public DateTime Modified { get; set; }

            public bool IsDownloadable { get; set; }

            public bool IsEditable { get; set; }

            public bool IsArchive { get; set; }

            public bool IsExcludedFromBackups { get; set; }

            public override string ToString()
            {
                // Prefixes D or F to the name, so a folder "worlds" shows as "Dworlds".
                return (IsDirectory ? "D" : "F") + Filename;
            }
        }

        /// <summary>
        /// A base64 chunk with its decoded length. BytesLength can be smaller than requested when
        /// the chunk reaches the end of the file.
        /// </summary>
        public class FileChunkData
        {
            public string Base64Data { get; set; }

            public int BytesLength { get; set; }
        }

        /// <summary>
        /// Explicit values fix each member's number, so reordering or inserting members does not
        /// change existing ones.
        /// </summary>
        public enum FileManagerPermissions
        {
            CreateArchive = 0,
            ExtractArchive = 1,
            BrowseFiles = 2,
            DownloadFiles = 3,
            UploadFiles = 4,
            RenameFiles = 5,
            ChangeFileExtension = 6,
            CopyFiles = 7,
            TrashFiles = 8,
            TrashDirectories = 9,
            EmptyTrash = 10,
            CreateDirectory = 11,
            RenameDirectories = 12,
            ChangeBackupExclusions = 13,
            DownloadFromURL = 14,
            ModifyAMPConfigFiles = 15,
            ConnectViaSFTP = 16,
        }

        /// <summary>
        /// Cap of 33,554,432 bytes (32 MiB) per GetFileChunk call, which bounds the buffer
        /// allocated for each request.
        /// </summary>
        const int maxChunkSize = 32 * 1024 * 1024;

        /// <summary>
        /// Stateless chunk read: each call opens the file, seeks, reads up to Length bytes and
        /// closes it, unlike ReadFileChunk's cached stream. For a 100-byte file with Position 80
        /// and Length 64, one read returns 20 bytes, and both the array and BytesLength are trimmed
        /// to 20.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public FileChunkData GetFileChunk(string Filename, long Position, int Length)
        {
            if (Length > maxChunkSize)
            {
                throw new ArgumentOutOfRangeException($"Maximum length is {maxChunkSize}");
            }

            string SessionType = (AMPSession.Current?.OriginRequest is FTPAuthProvider.SFTPRequest) ? "SFTP" : "API Mode";
            //Don't log position != 0 because that's spammy.

            var file = GetFile(Filename, true);
            // Returns null instead of failing when the extension may not be downloaded; an empty
            // extension under restriction throws in CanDownloadExtension.
            if (!CanDownloadExtension(file.Extension))
            {
                return null;
            }

            // Only the first chunk of a download is logged, so each download appears once.
            if(Position == 0)
            {
                _log.Activity($"Downloaded file {Filename} ({SessionType})");
            }
            
            using (var fileStream = file.OpenRead())
            {
                fileStream.Seek(Position, SeekOrigin.Begin);

                var data = new byte[Length];

                int bytesRead = fileStream.Read(data, 0, Length);

                // Copies only the bytes actually read, so the base64 never carries trailing zeros
                // from the oversized buffer.
                var trimmedData = new byte[bytesRead];
                Array.Copy(data, trimmedData, bytesRead);

                return new FileChunkData()
                {
                    Base64Data = System.Convert.ToBase64String(trimmedData),
                    BytesLength = bytesRead
                };
            }
        }

        /// <summary>
        /// Appends one base64 chunk from a data URL to the file. Delete set true marks the first
        /// chunk of an upload: the old file is removed and the upload logged. Input without exactly
        /// one ";base64," marker is ignored silently.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public void AppendFileChunk(string Filename, string Data, bool Delete)
        {
            //Remove the first bit of the inline "image" so that we can simply decode the base64 data
            //data:application/octet-stream;base64,
            var BASE64_HEADER = ";base64,";
            // For "data:application/octet-stream;base64,XXXX" the split yields the header and
            // "XXXX". Zero or several markers give a count other than two, and the chunk is
            // dropped.
            var BASE = Data.Split(new string[] { BASE64_HEADER }, StringSplitOptions.None);
            if (BASE.Length != 2)
            {
                return;
            }

            // Malformed base64 throws FormatException here, before any file is touched.
            var binData = System.Convert.FromBase64String(BASE[1]);


            var file = GetFile(Filename, false);
            if (!CanUploadExtension(file.Extension))
            {
                return;
            }

            if (Delete)
            {
                // FileInfo.Delete does nothing when the file is absent, so a first chunk for a new
                // file is fine.
                file.Delete();
                string SessionType = (AMPSession.Current?.OriginRequest is FTPAuthProvider.SFTPRequest) ? "SFTP" : "API Mode";

                _log.Activity($"Uploaded file {Filename} ({SessionType})");
            }

            // FileMode.Append creates the file when absent and always writes at the end, so chunks
            // must arrive in order.
            using (var fileStream = new FileStream(file.FullName, FileMode.Append, FileAccess.Write))
            {
                fileStream.Write(binData, 0, binData.Length);
            }
        }

        /// <summary>
        /// Reads one chunk at Offset through a stream kept open across calls under the caller's
        /// Filename. The stream is disposed when a read reaches the end of the file. A 150,000-byte
        /// file with the default 65,536 chunk size takes three calls: 65,536 bytes at offset 0,
        /// 65,536 at offset 65,536, then 18,928 at offset 131,072, which empties and closes the
        /// stream.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public ActionResult<string> ReadFileChunk(string Filename, long Offset, long ChunkSize = 65536)
        {
            var file = GetFile(Filename);
            if (!CanDownloadExtension(file.Extension))
            {
                return ActionResult<string>.FailureReason("Invalid file extension.");
            }

            // The extension check runs before the existence check, so a disallowed extension
            // reports that error even for a missing file.
            if (!file.Exists)
            {
                return ActionResult<string>.FailureReason("File not found.");
            }

            FileStream fileStream;
            byte[] rBytes;
            lock (_openFileStreams)
            {
                // Entries are keyed by the caller's Filename string, so two spellings of the same
                // path get separate streams.
                if (!_openFileStreams.TryGetValue(Filename, out var value))
                {
                    // FileShare.ReadWrite lets other writers, including a chunked upload of the
                    // same file, keep the file open while it is being read.
                    fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Reads are not tied to a session, so any session asking for the same name
                    // shares this stream.
                    value = new FileStreamOccupancy(fileStream, DateTime.UtcNow, Guid.Empty);
                    _openFileStreams.Add(Filename, value);
                }
                else
                {
                    fileStream = value.FileStream;
                    value.LastUpdate = DateTime.UtcNow;
                }

                // Offset equal to the length gives a zero-byte chunk; the zero-byte read then
                // equals the remainder, so the stream is closed and an empty string is returned.
                // An Offset past the end makes the remainder negative, and the array allocation
                // throws.
                long remainingChunkSize = fileStream.Length - Offset;
                int chunkSize = (int)Math.Min(ChunkSize, remainingChunkSize);
                rBytes = new byte[chunkSize];
                // A caller reading sequentially is already at Offset, so no seek is needed; any
                // other offset repositions the shared stream.
                if (fileStream.Position != Offset)
                {
                    fileStream.Seek(Offset, SeekOrigin.Begin);
                }

                // Closing happens only when this read covers everything left, so streams for
                // abandoned downloads are left to the cleanup timer.
                if(fileStream.Read(rBytes, 0, chunkSize) == remainingChunkSize)
                {
                    fileStream.Dispose();
                    _openFileStreams.Remove(Filename);
                }
            }

            // Encoding happens outside the lock, because rBytes is a private copy.
            var b64String = System.Convert.ToBase64String(rBytes);
            return ActionResult<string>.Success(b64String);
        }

        /// <summary>
        /// Writes a chunk into "&lt;target&gt;.uploading-&lt;session id&gt;", keeping the stream
        /// open under Filename between calls. Offset 0 discards a leftover temp file. While an
        /// upload is open, other sessions are refused for that name. FinalChunk deletes the old
        /// target, closes the stream and moves the temp file into place, so the target is replaced
        /// only after every chunk has arrived.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public ActionResult WriteFileChunk(string Filename, string Data, long Offset, bool FinalChunk)
        {
            byte[] rBytes = System.Convert.FromBase64String(Data);

            var file = GetFile(Filename);
            if (!CanUploadExtension(file.Extension))
            {
                return ActionResult.FailureReason("Invalid file extension.");
            }

            FileStream fileStream;
            // With no current session, Guid.Empty is used both in the temp file name and as the
            // owner.
            var SessionID = AMPSession.Current?.SessionID ?? Guid.Empty;
            // For "/base/a.txt" the temp file becomes "/base/a.txt.uploading-" followed by the
            // session Guid, so uploads of the same target by different sessions use different temp
            // files.
            var tmpPath = file.FullName + String.Format(".uploading-{0}", SessionID);
            if (Offset == 0 && File.Exists(tmpPath))
            {
                File.Delete(tmpPath);
            }

            lock (_openFileStreams)
            {
                if (!_openFileStreams.TryGetValue(Filename, out var value))
                {
                    // OpenOrCreate does not truncate, so a fresh upload relies on the Offset-0
                    // delete above to start from an empty file.
                    fileStream = new FileStream(tmpPath, FileMode.OpenOrCreate, FileAccess.Write);
                    value = new FileStreamOccupancy(fileStream, DateTime.UtcNow, SessionID);
                    _openFileStreams.Add(Filename, value);
                }
                else if (value.SessionID != SessionID)
                {
                    return ActionResult.FailureReason("Another session is currently using this file.");
                }
                else
                {
                    fileStream = value.FileStream;
                    value.LastUpdate = DateTime.UtcNow;
                }
            }

            if (fileStream.Position != Offset)
            {
                fileStream.Seek(Offset, SeekOrigin.Begin);
            }

            // Writing at an explicit offset lets chunks be resent or sent out of order, unlike
            // AppendFileChunk.
            fileStream.Write(rBytes, 0, rBytes.Length);

            if (FinalChunk)
            {
                // FileInfo caches its state, so Refresh is needed to see whether the target exists
                // now.
                file.Refresh();
                if (file.Exists)
                {
                    file.Delete();
                }

                lock (_openFileStreams)
                {
                    // Disposing flushes buffered bytes to the temp file before it is moved, and
                    // removing the entry frees the name for the next upload.
                    fileStream.Dispose();
                    _openFileStreams.Remove(Filename);
                }

                // The target was deleted just above because this File.Move overload throws when
                // the destination exists.
                File.Move(tmpPath, file.FullName);

                string SessionType = (AMPSession.Current?.OriginRequest is FTPAuthProvider.SFTPRequest) ? "SFTP" : "API Mode";
                _log.Activity($"Uploaded file {Filename} ({SessionType})");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Starts a background download of Source into TargetDirectory and returns the task at
        /// once. The file is named after the URL's last path segment: a path "/files/pack.zip" has
        /// segments "/", "files/" and "pack.zip", so it is saved as "pack.zip". Existing files are
        /// never overwritten.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFromURL)]
        public ActionResult DownloadFileFromURL(Uri Source, string TargetDirectory)
        {
            var directory = GetDirectory(TargetDirectory, false);
            var targetFile = Path.Combine(directory.FullName, Source.Segments.Last());

            if (!directory.Exists)
            {
                return ActionResult.FailureReason("The specified directory does not exist.");
            }

            if (File.Exists(targetFile))
            {
                return ActionResult.FailureReason("A file with this name already exists.");
            }

            // The final file path gets its own access check, in addition to the one on the
            // directory.
            if (!MayAccessFileOrPath(targetFile))
            {
                return ActionResult.AccessDenied;
            }

            _log.Activity($"Downloading from {Source} to {TargetDirectory}");
            RunningTask newTask = _tasks.CreateTask("Downloading file", Source.ToString());
            // The download's progress and result are reported on newTask; the returned task object
            // is the caller's only link to the outcome.
            _ = Task.Run(() => Utilities.DownloadFileWithProgressAsync(Source.ToString(), targetFile, newTask, true, "CaldaNix/AMP_DLM"));

            return newTask;
        }

        /// <summary>
        /// Renames a file within its current folder. NewFilename is only a name, combined with the
        /// file's directory. An extension change is refused only when the global switch is off, the
        /// user lacks ChangeFileExtension and the extension differs ignoring case;
        /// "server.properties" to "server.txt" is blocked, but "a.TXT" to "b.txt" is not.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.RenameFiles)]
        [OptionalPermissions(FileManagerPermissions.ChangeFileExtension)]
        public ActionResult RenameFile(string Filename, string NewFilename)
        {
            // With throwIfNotExists true a missing file throws, but a refused path still comes
            // back as null.
            var file = GetFile(Filename, true);
            var path = Path.Combine(file.DirectoryName, NewFilename);

            if (File.Exists(path))
            {
                return ActionResult.FailureReason("A file with this name already exists.");
            }

            if (!MayAccessFileOrPath(path))
            {
                return ActionResult.AccessDenied;
            }

            // Path.GetExtension returns an empty string for a name with no dot, so removing an
            // extension also counts as a change.
            var ExistingExtension = file.Extension.ToLower();
            var NewExtension = Path.GetExtension(NewFilename).ToLower();
            if (!_settings.Security.AllowExtensionChange && AMPSession.Current.PermissionState(FileManagerPermissions.ChangeFileExtension) != true && ExistingExtension != NewExtension)
            {
                return ActionResult.FailureReason("Current security settings do not permit changing a files extension.");
            }

            try
            {
                file.MoveTo(path);
                _log.Activity($"Renamed {Filename} to {NewFilename}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                return ActionResult.FailureReason($"Failed to rename file {Filename} to {NewFilename} : {ex.Message}");
            }
        }

        /// <summary>
        /// Copies a file into TargetDirectory under its own name. A name clash throws
        /// InvalidOperationException instead of returning a failure result, and CopyTo never
        /// overwrites.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.CopyFiles)]
        public ActionResult CopyFile(string Origin, string TargetDirectory)
        {
            var file = GetFile(Origin, true);
            if (file == null)
            {
                return ActionResult.AccessDenied;
            }

            // The destination goes through GetFile, so a refused target gives null.
            var destination = GetFile(Path.Combine(TargetDirectory, file.Name));
            if (destination.Exists)
            {
                throw new InvalidOperationException("A file with this name already exists");
            }

            try
            {
                file.CopyTo(destination.FullName);
                _log.Activity($"Copied {Origin} to {TargetDirectory}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                return ActionResult.FailureReason($"Failed to copy file {Origin} to {TargetDirectory} : {ex.Message}");
            }
        }

        /// <summary>
        /// Moves a file into the base trash folder, keeping its relative path. A name already taken
        /// gets a numeric suffix on the original name. Trashing "logs/a.log" twice gives
        /// ".trash/logs/a.log" and then ".trash/logs/a.log.0"; suffixes never chain.
        /// </summary>
        [JSONMethod("Moves a file to trash, files must be trashed before they can be deleted.", "")]
        [RequiresPermissions(FileManagerPermissions.TrashFiles)]
        public ActionResult TrashFile(string Filename)
        {
            ActionResult<FileInfo> result = GetFileInfo(Filename);
            // A missing file stops here with the failure result from GetFileInfo.
            if(!result.Status)
            {
                return result;
            }

            FileInfo sourcefile = result.Result;
            var BaseFolder = new DirectoryInfo(_settings.FileManager.BasePath);
            var trashdir = Path.Combine(BaseFolder.FullName, TrashDir);

            if(!Directory.Exists(trashdir))
            {
                // The trash folder is created on first use under the base path, never under a
                // virtual directory.
                Directory.CreateDirectory(trashdir);
            }

            // Filename may contain subfolders, so the trash copy mirrors that structure, and
            // missing parents are created before the move.
            var trashfile = Path.Combine(trashdir, Filename);
            FileInfo destination = GetFile(trashfile, false);
            if(destination == null)
            {
                return ActionResult.AccessDeniedReason("Files can't be moved here.");
            }

            //If we already have a file in the target location we need to append til we can find an empty spot
            //preventing us overwriting the existing file
            for (int i = 0; destination.Exists && i < 100; i++)
            {
                var trashfilename = $"{trashfile}.{i}";
                destination = GetFile(trashfilename, false);
            }

            try
            {
                if (!destination.Directory.Exists)
                {
                    destination.Directory.Create();
                }

                sourcefile.MoveTo(destination.FullName);
                _log.Activity($"Trashed file {Filename}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                return ActionResult.FailureReason(ex.Message);
            }
        }

        /// <summary>
        /// Directory version of TrashFile: the directory is moved whole into the trash folder, with
        /// the same mirrored path and numeric suffixes.
        /// </summary>
        [JSONMethod("Moves a directory to trash, files must be trashed before they can be deleted.", "")]
        [RequiresPermissions(FileManagerPermissions.TrashDirectories)]
        public ActionResult TrashDirectory(string DirectoryName)
        {
            var dir = GetDirectory(DirectoryName, false);
            if(dir == null)
            {
                return ActionResult.FailureReason("The directory either does not exist, or you do not have permission to access it.");
            }

            var BaseFolder = new DirectoryInfo(_settings.FileManager.BasePath);
            var trashdir = Path.Combine(BaseFolder.FullName, TrashDir);

            if (!Directory.Exists(trashdir))
            {
                Directory.CreateDirectory(trashdir);
            }

            var trashpath = Path.Combine(trashdir, DirectoryName);
            DirectoryInfo destination = GetDirectory(trashpath, false);
            if (destination == null)
            {
                return ActionResult.AccessDeniedReason("Files can't be moved here.");
            }

            //If we already have a file in the target location we need to append til we can find an empty spot
            //preventing us overwriting the existing file
            for (int i = 0; destination.Exists && i < 100; i++)
            {
                var trashfilename = $"{trashpath}.{i}";
                destination = GetDirectory(trashfilename, false);
            }

            try
            {
                // Parent is created rather than the destination itself, because MoveTo needs the
                // destination directory to be absent.
                if (!destination.Parent.Exists)
                {
                    destination.Parent.Create();
                }

                dir.MoveTo(destination.FullName);
                _log.Activity($"Trashed directory {DirectoryName}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                return ActionResult.FailureReason(ex.Message);
            }
        }

        /// <summary>
        /// The argument must resolve to an existing, accessible directory, which throws
        /// FileNotFoundException otherwise. The folder actually deleted, recursively, is always the
        /// trash folder under the base path. Success returns true and any failure returns the
        /// exception, both through ActionResult's implicit conversions.
        /// </summary>
        [JSONMethod("Empties a trash bin", "")]
        [RequiresPermissions(FileManagerPermissions.EmptyTrash)]
        public ActionResult EmptyTrash(string TrashDirectoryName)
        {
            var dir = GetDirectory(TrashDirectoryName, true);

            if(dir == null)
            {
                return ActionResult.AccessDeniedReason("You do not have permission to delete this file.");
            }

            var BaseFolder = new DirectoryInfo(_settings.FileManager.BasePath);
            var trashdir = Path.Combine(BaseFolder.FullName, TrashDir);
            try
            {
                Directory.Delete(trashdir, true);
                return true;
            }
            catch(Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Creates exactly one directory level. For "a/b/c" with "a/b" missing, the call fails
        /// instead of creating the parents.
        /// </summary>
        [JSONMethod("Creates a new directory. The parent directory must already exist.", "")]
        [RequiresPermissions(FileManagerPermissions.CreateDirectory)]
        public ActionResult CreateDirectory([NotNullOrEmpty] string NewPath)
        {
            var dir = GetDirectory(NewPath, false);
            if (dir == null)
            {
                return ActionResult.AccessDenied;
            }

            if (dir.Exists)
            {
                return ActionResult.FailureReason("This directory already exists");
            }

            // Checking the parent keeps DirectoryInfo.Create, which would build every missing
            // level, from creating more than one.
            if (dir.Parent.Exists)
            {
                dir.Create();
            }
            else
            {
                return ActionResult.FailureReason("Part of the requested directory doesn't exist");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Renames a directory in place by combining its parent with the new name, checking access
        /// and name clashes before the move.
        /// </summary>
        [JSONMethod("Renames a directory", "")]
        [RequiresPermissions(FileManagerPermissions.RenameDirectories)]
        public ActionResult RenameDirectory([ParameterDescription("The full path to the old directory")] string oldDirectory,
            [ParameterDescription("The name component of the new directory (not the full path)")] string NewDirectoryName)
        {
            var dir = GetDirectory(oldDirectory, false);
            if (dir == null)
            {
                return ActionResult.AccessDenied;
            }

            var path = Path.Combine(dir.Parent.FullName, NewDirectoryName);

            if (!MayAccessFileOrPath(path))
            {
                return ActionResult.AccessDenied;
            }

            if (Directory.Exists(path))
            {
                return ActionResult.FailureReason($"A directory called {NewDirectoryName} already exists here.");
            }

            try
            {
                dir.MoveTo(path);
                _log.Activity($"Renamed directory {oldDirectory} to {NewDirectoryName}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                return ActionResult.FailureReason($"Unable to rename directory {oldDirectory} : {ex.Message}");
            }
        }

        /// <summary>
        /// Lowercase extensions with dots, used only to set IsArchive in listings; ExtractArchive
        /// itself accepts only ".zip".
        /// </summary>
        private readonly string[] archiveFormats = { ".zip", ".mb2", ".rar", ".gz", ".bz2" };

        /// <summary>
        /// Resolves a direct-download URL for a web session. The first three URI segments are
        /// dropped and the rest are URL-decoded and joined. Segments "/", "a/", "b/", "worlds/",
        /// "level.dat" give "worlds/level.dat". Null is returned for missing permission, a
        /// disallowed extension or a refused path.
        /// </summary>
        public FileInfo GetFile(Uri FilePath, IWebSession session)
        {
            if (!session.HasPermission(FileManagerPermissions.DownloadFiles))
            {
                return null;
            }

            string Filename = string.Join("", FilePath.Segments.Skip(3).Select(WebUtility.UrlDecode));
            if (!CanDownloadExtension(Path.GetExtension(Filename)))
            {
                return null;
            }

            // The download is logged before the path is resolved, so a refused path is still
            // logged.
            _log.Activity($"Downloaded file {Filename} (Direct mode)");
            return GetFile(Filename, false);
        }

        /// <summary>
        /// Receives a direct upload for a web session, using the same URL-to-path rule as
        /// GetFile(Uri, IWebSession). The target is overwritten in full with the request stream,
        /// and the result is true only when the whole copy succeeds.
        /// </summary>
        public bool SetFile(Uri FilePath, IWebSession session, Stream Data)
        {
            if (!session.HasPermission(FileManagerPermissions.UploadFiles))
            {
                return false;
            }

            string Filename = string.Join("", FilePath.Segments.Skip(3).Select(WebUtility.UrlDecode));
            FileInfo file = GetFile(Filename, false);
            if (file == null)
            {
                return false;
            }

            if (!CanUploadExtension(file.Extension))
            {
                return false;
            }

            try
            {
                // Stream.Length throws NotSupportedException on non-seekable streams; the catch
                // below turns that into false.
                long Size = Data.Length;
                var HRSize = Utilities.GetFriendlyFileSize(Size);

                _log.Activity($"Began upload of file {Filename} ({HRSize}, Direct mode)");
                DateTime Started = DateTime.UtcNow;
                // FileMode.Create truncates an existing file, so a failed copy can leave it partly
                // written.
                using (FileStream fileStream = file.Open(FileMode.Create, FileAccess.Write))
                {
                    Data.BufferedCopyTo(fileStream);
                }
                TimeSpan TimeTaken = DateTime.UtcNow.Subtract(Started);
                // Speed is bytes divided by elapsed seconds; for example, 10,000,000 bytes in 4
                // seconds gives 2,500,000 bytes per second before formatting.
                string HRSpeed = Utilities.GetFriendlyFileSize(Size / TimeTaken.TotalSeconds, 2);

                _log.Activity($"Completed upload of file {Filename} in {TimeTaken} ({HRSpeed}/s)");

                return true;
            }
            catch
            {
                // Every failure, from reading the length to copying, is reported only as false,
                // with nothing logged.
                return false;
            }
        }
    }
}
