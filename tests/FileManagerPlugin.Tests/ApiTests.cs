/*
 * Tests for the plugin's API. Each test builds its own Harness, sometimes adjusting its settings
 * through the lambda passed in. It lays out files with h.Write, calls h.Api directly, then checks
 * both the returned ActionResult (Status, Reason or Result) and the files left on disk. A call to
 * SignIn with permission nodes changes what later calls may do, so one test can check grants,
 * denials and setting fallbacks in turn. Archive and URL operations return a RunningTask, which
 * Finish waits on before its State is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ModuleShared;

namespace FileManagerPlugin.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// Chunk data is compared as Base64 of UTF-8 text, the form in which the chunk methods
        /// return and accept it; "hello" gives "aGVsbG8=".
        /// </summary>
        private static string B64(string Text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Text));

        /// <summary>
        /// This is the settings object the running plugin holds, so a test can flip a Security flag
        /// here and see the very next API call follow it. Single() fails the test unless exactly
        /// one store is exposed.
        /// </summary>
        private static FileManagerSettingStore Live(Harness h) => (FileManagerSettingStore)h.Plugin.SettingStores.Single();

        /// <summary>
        /// A refused call returns a plain ActionResult, so IsType fails here. A task that has not
        /// ended within 30 seconds fails the test instead of hanging it.
        /// </summary>
        private static RunningTask Finish(ActionResult Result)
        {
            var task = Assert.IsType<RunningTask>(Result);
            Assert.True(task.WaitForCompletionAsync().Wait(TimeSpan.FromSeconds(30)));
            return task;
        }

        /// <summary>
        /// Listing entries read as a D or F prefix plus the name. Directories come first, then
        /// files, each group in ordinal order, so "F.backupExclude" sorts before "Fa.log" because
        /// '.' is below 'a'.
        /// </summary>
        [Fact]
        public void DirectoryListingPutsDirectoriesFirstAndMarksBackupExclusions()
        {
            using var h = new Harness();
            h.Write("b.txt");
            h.Write("a.log");
            h.Write("zdir/f.txt");
            Directory.CreateDirectory(Path.Combine(h.Instance, "adir"));
            // The exclusion patterns are wildcards: "*.log" matches a.log and "z?ir" matches zdir,
            // since '?' stands for exactly one character. b.txt and adir match neither.
            h.Write(".backupExclude", "*.log\nz?ir");

            Assert.Equal(new[] { "Dadir", "Dzdir", "F.backupExclude", "Fa.log", "Fb.txt" }, h.Listing());
            var excluded = h.Api.GetDirectoryListing("").Where(l => l.IsExcludedFromBackups).Select(l => l.Filename);
            // Excluded entries come back in listing order, the directory before the file.
            Assert.Equal(new[] { "zdir", "a.log" }, excluded);
            Assert.Equal(new[] { "Ff.txt" }, h.Listing("zdir"));
        }

        /// <summary>
        /// With RestrictDownloadExtensions on, the listing hides tool.exe and also noext, which has
        /// no extension at all. GetFileChunk reports the refusal as null, while ReadFileChunk gives
        /// a Reason.
        /// </summary>
        [Fact]
        public void RestrictedDownloadsHideAndRefuseOtherExtensions()
        {
            using var h = new Harness(s => s.Security.RestrictDownloadExtensions = true);
            h.Write("ok.txt");
            h.Write("tool.exe");
            h.Write("noext");

            Assert.Equal(new[] { "Fok.txt" }, h.Listing());
            Assert.Null(h.Api.GetFileChunk("tool.exe", 0, 10));
            Assert.Equal("Invalid file extension.", h.Api.ReadFileChunk("tool.exe", 0).Reason);
        }

        [Fact]
        public void DownloadReadsChunks()
        {
            using var h = new Harness();
            h.Write("a.txt", "hello world");

            // Offset 6 with length 100 on the 11-byte "hello world" yields just the 5 bytes left.
            // A length running past the end is cut short, not refused.
            var chunk = h.Api.GetFileChunk("a.txt", 6, 100);
            Assert.Equal((B64("world"), 5), (chunk.Base64Data, chunk.BytesLength));
            Assert.Equal(B64("hello"), h.Api.ReadFileChunk("a.txt", 0, 5).Result);
            Assert.Equal(B64(" world"), h.Api.ReadFileChunk("a.txt", 5, 100).Result);
            Assert.Equal("File not found.", h.Api.ReadFileChunk("missing.txt", 0).Reason);

            // This builds 100 right-aligned fields of 8 characters each, 800 bytes in all, with
            // field k at offset k*8. The file is written before the threads start.
            var numbers = string.Concat(Enumerable.Range(0, 100).Select(i => $"{i,8}"));
            h.Write("numbers.txt", numbers);
            // Eight long-running threads, each reading from its own start up to 4999, make 39,972
            // reads of one file at once. For i = 123, the read is at offset 23*8 = 184 and must
            // give "      23", so concurrent reads must not disturb each other's positions.
            Task.WaitAll(Enumerable.Range(0, 8).Select(t => Task.Factory.StartNew(() =>
            {
                for (int i = t; i < 5000; i++)
                    Assert.Equal(B64($"{i % 100,8}"), h.Api.ReadFileChunk("numbers.txt", i % 100 * 8, 8).Result);
            }, TaskCreationOptions.LongRunning)).ToArray());
        }

        [Fact]
        public void UploadWritesChunksAndRefusesAnotherSessionsUpload()
        {
            using var h = new Harness();
            // The last argument is false here, so this upload is left unfinished. The calls below
            // show that it holds the path for the current session and that nothing is visible
            // under "up.txt" yet.
            Assert.True(h.Api.WriteFileChunk("up.txt", B64("hel"), 0, false).Status);
            // After signing in as another session, a chunk for the same path is refused. A chunk
            // with true as the last argument (new.txt) completes in one call.
            h.SignIn("FileManager.*");
            Assert.Equal("Another session is currently using this file.", h.Api.WriteFileChunk("up.txt", B64("x"), 0, false).Reason);
            Assert.False(h.Exists("up.txt"));

            Assert.True(h.Api.WriteFileChunk("new.txt", B64("hello"), 0, true).Status);
            Assert.Equal("hello", h.Read("new.txt"));

            // The value is a data URL, and only the Base64 after the comma is written. The call
            // with true followed by the call with false together yield "abcd".
            h.Api.AppendFileChunk("app.txt", "data:application/octet-stream;base64," + B64("ab"), true);
            h.Api.AppendFileChunk("app.txt", "data:application/octet-stream;base64," + B64("cd"), false);
            Assert.Equal("abcd", h.Read("app.txt"));
        }

        [Fact]
        public void RestrictedUploadsRefuseOtherExtensions()
        {
            // With RestrictUploadExtensions on, both upload paths leave no tool.exe behind.
            // WriteFileChunk gives the reason; AppendFileChunk's result is not checked.
            using var h = new Harness(s => s.Security.RestrictUploadExtensions = true);
            Assert.Equal("Invalid file extension.", h.Api.WriteFileChunk("tool.exe", B64("x"), 0, true).Reason);
            h.Api.AppendFileChunk("tool.exe", "data:application/octet-stream;base64," + B64("x"), true);
            Assert.False(h.Exists("tool.exe"));
        }

        [Fact]
        public void RenameFileRefusesAChangedExtensionUnlessAllowed()
        {
            using var h = new Harness();
            h.Write("a.txt");
            h.Write("taken.txt");
            Assert.True(h.Api.RenameFile("a.txt", "b.txt").Status);
            // Renaming onto an existing file is refused with a reason rather than overwriting it.
            Assert.Equal("A file with this name already exists.", h.Api.RenameFile("b.txt", "taken.txt").Reason);

            // ChangeFileExtension is denied by the '-' node while FileManager.* grants everything
            // else. The change of extension is refused until the AllowExtensionChange setting is
            // turned on. After that, the setting is turned off again and the permission is
            // granted, and the rename passes, so either one is enough.
            h.SignIn("FileManager.*", "-FileManager.ChangeFileExtension");
            Assert.Equal("Current security settings do not permit changing a files extension.", h.Api.RenameFile("b.txt", "b.cfg").Reason);
            Live(h).Security.AllowExtensionChange = true;
            Assert.True(h.Api.RenameFile("b.txt", "b.cfg").Status);

            Live(h).Security.AllowExtensionChange = false;
            h.SignIn("FileManager.*");
            Assert.True(h.Api.RenameFile("b.cfg", "b.ini").Status);
            Assert.True(h.Exists("b.ini"));
        }

        [Fact]
        public void CopyFileCopiesIntoTheTargetDirectory()
        {
            using var h = new Harness();
            h.Write("a.txt", "abc");
            Directory.CreateDirectory(Path.Combine(h.Instance, "sub"));
            Assert.True(h.Api.CopyFile("a.txt", "sub").Status);
            Assert.Equal("abc", h.Read("sub/a.txt"));
            // A second copy into a folder that already holds a.txt throws
            // InvalidOperationException; it is not returned as a failed ActionResult.
            Assert.Throws<InvalidOperationException>(() => h.Api.CopyFile("a.txt", "sub"));
        }

        [Fact]
        public void CreateAndRenameDirectories()
        {
            using var h = new Harness();
            Assert.True(h.Api.CreateDirectory("new").Status);
            Assert.Equal("This directory already exists", h.Api.CreateDirectory("new").Reason);
            // "x/y" fails because x does not exist, so CreateDirectory makes only the last segment
            // and never missing parents.
            Assert.Equal("Part of the requested directory doesn't exist", h.Api.CreateDirectory("x/y").Reason);
            Assert.True(h.Api.RenameDirectory("new", "renamed").Status);
            Directory.CreateDirectory(Path.Combine(h.Instance, "other"));
            // Renaming onto an existing directory is refused. The listing afterwards shows both
            // names still present.
            Assert.Equal("A directory called other already exists here.", h.Api.RenameDirectory("renamed", "other").Reason);
            Assert.Equal(new[] { "Dother", "Drenamed" }, h.Listing());
        }

        [Fact]
        public void TrashNumbersTakenNamesAndEmptyTrashDeletesIt()
        {
            using var h = new Harness();
            h.Write("d/a.txt", "one");
            h.Api.TrashFile("d/a.txt");
            h.Write("d/a.txt", "two");
            Assert.True(h.Api.TrashFile("d/a.txt").Status);
            // Trash keeps the item's relative path under .trash. When that name is already taken
            // there, ".0" is appended, so the second a.txt lands at .trash/d/a.txt.0.
            Assert.Equal(("one", "two"), (h.Read(".trash/d/a.txt"), h.Read(".trash/d/a.txt.0")));
            // The file is already in the trash, so a third TrashFile on the same path fails.
            Assert.False(h.Api.TrashFile("d/a.txt").Status);

            Assert.True(h.Api.TrashDirectory("d").Status);
            Directory.CreateDirectory(Path.Combine(h.Instance, "d"));
            Assert.True(h.Api.TrashDirectory("d").Status);
            // Directories get the same numbering: the first d is already trashed, so the second
            // becomes .trash/d.0.
            Assert.True(h.Exists(".trash/d.0") && !h.Exists("d"));

            // EmptyTrash removes the .trash folder itself, not only what it holds.
            Assert.True(h.Api.EmptyTrash(".trash").Status);
            Assert.False(h.Exists(".trash"));
        }

        [Fact]
        public void Md5SumAndBackupExclusionToggle()
        {
            using var h = new Harness();
            h.Write("a.txt", "abc");
            h.Write("logs/x.log");
            // The MD5 sum comes back as lowercase hex of the file's bytes.
            Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("abc"))).ToLowerInvariant(), h.Api.CalculateFileMD5Sum("a.txt").Result);

            Assert.True(h.Api.ChangeExclusion("a.txt", false, true).Status);
            Assert.True(h.Api.ChangeExclusion("logs", true, true).Status);
            // Each entry is written to .backupExclude as one line, in the order of the calls;
            // "logs" is passed as a directory by its second argument.
            Assert.Equal(new[] { "a.txt", "logs" }, File.ReadAllLines(Path.Combine(h.Instance, ".backupExclude")));
            Assert.True(h.Api.GetDirectoryListing("").Single(l => l.Filename == "a.txt").IsExcludedFromBackups);

            Assert.True(h.Api.ChangeExclusion("a.txt", false, false).Status);
            // Removing one entry keeps the other lines intact. A path that does not exist is
            // refused before the file is touched.
            Assert.Equal(new[] { "logs" }, File.ReadAllLines(Path.Combine(h.Instance, ".backupExclude")));
            Assert.Equal("The specified file doesn't exist.", h.Api.ChangeExclusion("none.txt", false, true).Reason);
        }

        [Fact]
        public void ArchivesAreCreatedAndExtractedAsTasks()
        {
            using var h = new Harness();
            h.Write("world/level.dat", "level");
            h.Write("world/region/r.mca", "region");

            // CreateArchive on a folder gives a zip beside it, which the next lines extract as
            // "world.zip". A second create with the same target is refused at once, without
            // starting a task.
            Assert.Equal(TaskState.Completed, Finish(h.Api.CreateArchive("world")).State);
            Assert.StartsWith("An archive with the same name", h.Api.CreateArchive("world").Reason);

            var extract = Finish(h.Api.ExtractArchive("world.zip", "restored"));
            // A successful extraction ends Completed with progress at 100 and rebuilds the nested
            // folders under the target.
            Assert.Equal((TaskState.Completed, 100), (extract.State, extract.ProgressPercent));
            Assert.Equal(("level", "region"), (h.Read("restored/level.dat"), h.Read("restored/region/r.mca")));

            // A file named region sits where the archive needs a folder. The call still returns a
            // task, and that task ends Failed with a Reason; the failure is reported through the
            // task, not through the call's own result.
            h.Write("blocked/region", "a file where the archive has a folder");
            var blocked = Finish(h.Api.ExtractArchive("world.zip", "blocked"));
            Assert.Equal(TaskState.Failed, blocked.State);
            Assert.NotNull(blocked.Reason);

            // Turning AllowArchiveOperations off on the live store refuses both extracting and
            // creating.
            Live(h).Security.AllowArchiveOperations = false;
            Assert.Equal("Archive operations have been disabled on this server.", h.Api.ExtractArchive("world.zip").Reason);
            Assert.False(h.Api.CreateArchive("restored").Status);
        }

        /// <summary>
        /// Only the row with both flags on drops tool.exe and noext, the entry with no extension.
        /// With either flag off, all three entries are extracted.
        /// </summary>
        [Theory]
        [InlineData(true, true, new[] { "Fok.txt" })]
        [InlineData(false, true, new[] { "Fnoext", "Fok.txt", "Ftool.exe" })]
        [InlineData(true, false, new[] { "Fnoext", "Fok.txt", "Ftool.exe" })]
        public void ExtractionLeavesOutRefusedExtensionsOnlyWhenAskedAndRestricted(bool Restricted, bool OnlyUploadable, string[] Expected)
        {
            using var h = new Harness(s =>
            {
                s.Security.RestrictUploadExtensions = Restricted;
                s.Security.OnlyExtractUploadableExtensionsFromArchives = OnlyUploadable;
            });
            using (var zip = new Ionic.Zip.ZipFile(Path.Combine(h.Instance, "pack.zip")))
            {
                foreach (var name in new[] { "ok.txt", "tool.exe", "noext" })
                    zip.AddEntry(name, name);
                zip.Save();
            }

            Assert.Equal(TaskState.Completed, Finish(h.Api.ExtractArchive("pack.zip", "out")).State);
            Assert.Equal(Expected, h.Listing("out"));
        }

        [Fact]
        public void DownloadFromUrlFetchesIntoTheFileAndEndsTheTask()
        {
            using var h = new Harness();
            var agents = new List<string>();
            // Serve returns a base URL for a local server that answers with "payload" and records
            // each request's user agent in agents, as the checks below rely on.
            var server = Harness.Serve("payload", agents);

            var task = Finish(h.Api.DownloadFileFromURL(new Uri(server + "file.txt"), ""));
            // The task ends Completed at 100 percent, and the body is written to the file given by
            // the URL's last segment.
            Assert.Equal((TaskState.Completed, 100, "payload"), (task.State, task.ProgressPercent, h.Read("file.txt")));
            // The request must carry the expected user agent string.
            Assert.Contains("CaldaNix/AMP_DLM", agents);
            // When the target already exists, the download is refused up front with a reason, and
            // no task is returned.
            Assert.Equal("A file with this name already exists.", h.Api.DownloadFileFromURL(new Uri(server + "file.txt"), "").Reason);

            // For a URL the server does not have, a task is still returned; Finish would fail
            // otherwise. It then ends Failed, with the HTTP status in its Reason.
            var missing = Finish(h.Api.DownloadFileFromURL(new Uri(server + "missing.txt"), ""));
            Assert.Equal(TaskState.Failed, missing.State);
            Assert.Contains("404", missing.Reason);
        }

        [Fact]
        public void DirectTransfersNeedTheirPermissions()
        {
            using var h = new Harness();
            h.Write("sub/a.txt", "abc");
            var session = h.SignIn("FileManager.DownloadFiles", "FileManager.UploadFiles");
            // The segment after download or upload is the literal word "session", not a session
            // ID. The path after it is resolved against the instance folder, as the FullName check
            // shows.
            var uri = new Uri("http://localhost/download/session/sub/a.txt");

            Assert.Equal(Path.Combine(h.Instance, "sub", "a.txt"), h.Api.GetFile(uri, session).FullName);
            Assert.True(h.Api.SetFile(new Uri("http://localhost/upload/session/sub/b.txt"), session, new MemoryStream(Encoding.UTF8.GetBytes("new"))));
            Assert.Equal("new", h.Read("sub/b.txt"));

            // A session with only BrowseFiles is refused both ways: GetFile gives null and SetFile
            // gives false.
            var none = h.SignIn("FileManager.BrowseFiles");
            Assert.Null(h.Api.GetFile(uri, none));
            Assert.False(h.Api.SetFile(uri, none, new MemoryStream()));
        }

        [Fact]
        public void ConfigFilesNeedTheirPermissionAndPathsStayInTheBaseFolder()
        {
            using var h = new Harness();
            h.Write("server.kvp");
            // With ModifyAMPConfigFiles denied, the .kvp file and AMPConfig.conf are refused. The
            // same .kvp file is given once FileManager.* grants that permission again.
            h.SignIn("FileManager.*", "-FileManager.ModifyAMPConfigFiles");
            Assert.Null(h.Api.GetFile("server.kvp"));
            Assert.Null(h.Api.GetFile("AMPConfig.conf"));
            h.SignIn("FileManager.*");
            Assert.NotNull(h.Api.GetFile("server.kvp"));

            File.WriteAllText(Path.Combine(h.Root, "outside.txt"), "secret");
            // A relative path climbing above the instance is refused.
            Assert.Null(h.Api.GetFile("../outside.txt"));
            h.Write("../instance2/sibling.txt", "secret");
            // A sibling folder next to the instance, reached by an absolute path, is refused as
            // well. Listing ".." comes back empty, and creating "../escape" fails.
            Assert.Null(h.Api.GetFile(Path.Combine(h.Root, "instance2", "sibling.txt")));
            Assert.Empty(h.Api.GetDirectoryListing(".."));
            Assert.False(h.Api.CreateDirectory("../escape").Status);
        }

        [Fact]
        public void VirtualDirectoriesChangeTheRootAndStayInsideTheirFolder()
        {
            using var h = new Harness();
            var vds = h.Features.GetFeature<IVirtualDirectoryService>();
            var one = Directory.CreateTempSubdirectory("fm-vds-");
            File.WriteAllText(Path.Combine(one.FullName, "f.txt"), "in vds");
            h.Write("local.txt");

            vds.RegisterDirectory("One", one);
            vds.RegisterRange(new[] { new KeyValuePair<string, DirectoryInfo>("Two", one), new KeyValuePair<string, DirectoryInfo>("Three", one) });
            // Registered virtual directories appear as directories among the instance's own
            // entries and sort with them. RegisterRange adds several at once, even when they point
            // at the same folder.
            Assert.Equal(new[] { "DOne", "DThree", "DTwo", "Flocal.txt" }, h.Listing());
            vds.RemoveDirectory("Two");
            vds.ExclusiveMode = true;
            // Once Two is removed and ExclusiveMode is on, only the virtual directories remain and
            // local.txt is no longer listed.
            Assert.Equal(new[] { "DOne", "DThree" }, h.Listing());

            // A path starting with "__VDS__" plus a registered name resolves inside that
            // registered folder.
            Assert.Equal(B64("in vds"), h.Api.GetFileChunk("__VDS__One/f.txt", 0, 100).Base64Data);
            Assert.Equal(new[] { "Ff.txt" }, h.Listing("__VDS__One"));
            // ".." cannot climb out of a virtual directory, either through the API path or through
            // the service's own GetFile and GetDirectory.
            Assert.Null(h.Api.GetFile("__VDS__One/../x.txt"));
            Assert.Null(vds.GetFile("One", "../x.txt"));
            Assert.Null(vds.GetDirectory("One", ".."));
            // This folder's path starts with the registered folder's path plus "2". It must still
            // count as outside the virtual directory, so GetFile on it gives null.
            var sibling = Directory.CreateDirectory(one.FullName + "2");
            Assert.Null(h.Api.GetFile(Path.Combine(sibling.FullName, "f.txt")));
            sibling.Delete();

            vds.RemoveAll();
            // RemoveAll leaves nothing to list, because ExclusiveMode is still on and hides the
            // instance's own files.
            Assert.Empty(h.Listing());
            one.Delete(true);
        }
    }
}
