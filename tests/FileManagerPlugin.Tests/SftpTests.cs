/*
 * Tests the plugin's SFTP side: connection and login checks in FTPAuthProvider, the
 * SFTPFileSystemProvider that maps SFTP operations onto the plugin's WebMethods, and the shell
 * commands that PluginMain answers. Each test builds its own Harness, so the accounts, instance
 * folder and ambient session come from there. Providers get sessions made by SignIn, which also
 * become the ambient session. Shell commands are run by calling the plugin's private handler
 * through reflection and then the action it attaches, and results come back as "exitcode:output"
 * strings for compact asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ModuleShared;
using Rebex.IO.FileSystem;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;

namespace FileManagerPlugin.Tests
{
    public class SftpTests
    {
        /// <summary>
        /// A fixed loopback endpoint stands for the remote client, and bans are checked against its
        /// Address.
        /// </summary>
        private static readonly IPEndPoint Client = new IPEndPoint(IPAddress.Loopback, 50022);

        /// <summary>
        /// Built fresh on each call over the harness's API and plugin; Single() throws unless the
        /// plugin exposes exactly one settings store.
        /// </summary>
        private static FTPAuthProvider Provider(Harness h) =>
            new FTPAuthProvider(h.Auth, h.Log, new SessionInjector(), h.Api, new ConsoleAuditLog(), (FileManagerSettingStore)h.Plugin.SettingStores.Single());

        /// <summary>
        /// Runs one password login; callers read the outcome from Rejected, AcceptedUser and
        /// Context on the returned arguments.
        /// </summary>
        private static AuthenticationEventArgs Login(Harness h, string User, string Password)
        {
            var e = new AuthenticationEventArgs(new ServerSession(User), Client, "SSH-2.0-Tests", Password);
            Provider(h).AuthenticateSFTP(null, e);
            return e;
        }

        private static string Shell(Harness h, string Command, string CurrentPath, params string[] Args)
        {
            var output = new StringWriter();
            // Context carries the current ambient session, so the handler sees the permissions
            // from the most recent SignIn.
            var e = new ShellCommandEventArgs(Command, new ServerSession("tester") { Context = AMPSession.Current }, output);
            // GetMethod returns null if the private handler is renamed, and Invoke then throws,
            // failing every shell test.
            typeof(PluginMain).GetMethod("Server_ShellCommand", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(h.Plugin, new object[] { null, e });
            // When the handler attaches an Action, its return value is the exit code; otherwise
            // e.ExitCode is used, so a refused command such as cat without rights yields "-1:".
            var code = e.Action?.Invoke(Args, new SshConsole(output, CurrentPath)) ?? e.ExitCode;
            // Trim removes trailing newlines, so expected strings can leave them out.
            return $"{code}:{output.ToString().Trim()}";
        }

        [Fact]
        public void ConnectingFromABannedAddressIsRefused()
        {
            using var h = new Harness();
            // The same address is checked before and after the ban, which shows the ban is read at
            // connect time.
            var before = new ConnectingEventArgs(Client.Address);
            Provider(h).ClientConnecting(null, before);
            h.Auth.BanIP(Client.Address);
            var after = new ConnectingEventArgs(Client.Address);
            Provider(h).ClientConnecting(null, after);
            Assert.Equal((true, false), (before.Accept, after.Accept));
        }

        [Fact]
        public void LoginGivesTheUserAFileSystemOverThePluginsApi()
        {
            using var h = new Harness();
            var e = Login(h, "alice", "secret");
            Assert.False(e.Rejected);
            Assert.IsType<SFTPFileSystemProvider>(e.AcceptedUser.FileSystem);
            Assert.Equal("alice", Assert.IsAssignableFrom<IWebSession>(e.Context).Username);
        }

        [Fact]
        public void LoginRejectsWrongPasswordsUsersWithoutSftpAndHoneypotNames()
        {
            using var h = new Harness();
            // A wrong password and a user without the SFTP permission are both rejected, but
            // neither leads to a ban.
            Assert.True(Login(h, "alice", "wrong").Rejected);
            Assert.True(Login(h, "carol", "secret").Rejected);
            Assert.False(h.Auth.IsIPBanned(Client.Address));

            // Root is a honeypot name here: even with the right password the login is rejected, no
            // user is given and the address is banned.
            var honeypot = Login(h, "root", "secret");
            Assert.True(honeypot.Rejected);
            Assert.Null(honeypot.AcceptedUser);
            Assert.True(h.Auth.IsIPBanned(Client.Address));
        }

        [Fact]
        public void HoneypotNamesLogInWhenTheHoneypotIsOff()
        {
            using var h = new Harness(s => s.Security.HoneypotSFTPLogins = false);
            Assert.NotNull(Login(h, "root", "secret").AcceptedUser);
            Assert.False(h.Auth.IsIPBanned(Client.Address));
        }

        [Fact]
        public void TwoFactorUsersAppendTheirTokenToThePassword()
        {
            using var h = new Harness();
            // The two-factor code from the users file is appended straight after the password, so
            // "secret" plus the code gives "secret123456".
            Assert.NotNull(Login(h, "bob", "secret123456").AcceptedUser);

            var without = Login(h, "bob", "secret");
            Assert.True(without.Rejected);
            // Without a code the login fails and exactly one explanatory message is put on the
            // session.
            Assert.Equal("2FA Required, please append a 2FA token to the end of your password.", without.Session.Messages.Single());

            // A public-key login has no password to append a code to, so it is rejected for a
            // two-factor user.
            var publicKey = new AuthenticationEventArgs(new ServerSession("bob"), Client, "SSH-2.0-Tests", null, new PublicKeyInfo(new byte[] { 1, 2, 3 }));
            Provider(h).AuthenticateSFTP(null, publicKey);
            Assert.True(publicKey.Rejected);
        }

        [Fact]
        public void FileSystemCreatesWritesReadsRenamesMovesAndTrashes()
        {
            using var h = new Harness();
            var extra = Directory.CreateTempSubdirectory("fm-sftp-");
            // A registered virtual directory appears at the SFTP root as "__VDS__Extra" and sorts
            // before "docs".
            h.Features.GetFeature<IVirtualDirectoryService>().RegisterDirectory("Extra", extra);
            var fs = (SFTPFileSystemProvider)Login(h, "alice", "secret").AcceptedUser.FileSystem;
            // A node with an empty name and no parent stands for the instance root.
            var root = new DirectoryNode("", null);

            var docs = fs.CreateDirectory(root, new DirectoryNode("docs", root));
            Assert.Equal("/docs", docs.Path.StringPath);
            Assert.Equal(new[] { "__VDS__Extra", "docs" }, fs.GetChildren(root, NodeType.AllValues).Select(n => n.Name));
            var file = fs.CreateFile(docs, new FileNode("a.txt", docs));
            Assert.True(fs.Exists(file.Path, NodeType.File));

            fs.SaveContent(file, NodeContent.CreateReadOnlyContent(new MemoryStream(Encoding.UTF8.GetBytes("hello"))));
            using (var reader = new StreamReader(fs.GetContent(file, new NodeContentParameters()).GetStream()))
                Assert.Equal("hello", reader.ReadToEnd());
            Assert.Equal(5, fs.GetLength(file));
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(h.Instance, "docs", "a.txt")), fs.GetTimeInfo(file).LastWriteTime);

            var renamed = fs.Rename(file, "b.txt");
            // The file moves in two steps: docs/a.txt becomes docs/b.txt, which then moves to
            // /b.txt.
            var moved = fs.Move(renamed, root);
            Assert.Equal("/b.txt", moved.Path.StringPath);
            Assert.Equal("hello", h.Read("b.txt"));
            // Saving shorter content replaces the whole file: the result is "hi", not "hillo".
            fs.SaveContent(moved, NodeContent.CreateReadOnlyContent(new MemoryStream(Encoding.UTF8.GetBytes("hi"))));
            Assert.Equal("hi", h.Read("b.txt"));

            // Delete moves items into .trash instead of removing them, so the root lists only the
            // virtual directory and .trash.
            fs.Delete(moved);
            fs.Delete(fs.GetChild("docs", root));
            Assert.Equal(new[] { "DExtra", "D.trash" }, h.Listing());
            Assert.True(h.Exists(".trash/b.txt") && h.Exists(".trash/docs"));
            // The extra folder lies outside Root, so Dispose does not remove it and it is deleted
            // here.
            extra.Delete(true);
        }

        [Fact]
        public void FileSystemRefusesEachJobWithoutItsPermission()
        {
            using var h = new Harness();
            h.Write("a.txt", "keep");
            // With only BrowseFiles, each write-type operation returns null instead of throwing.
            var fs = new SFTPFileSystemProvider(h.SignIn("FileManager.BrowseFiles"), h.Api, new ConsoleAuditLog(), h.Log);
            var root = new DirectoryNode("", null);
            var file = fs.GetChild("a.txt", root);

            Assert.Null(fs.CreateDirectory(root, new DirectoryNode("docs", root)));
            Assert.Null(fs.CreateFile(root, new FileNode("b.txt", root)));
            Assert.Null(fs.SaveContent(file, NodeContent.CreateReadOnlyContent(new MemoryStream())));
            // Reading content is refused too, so browsing rights alone do not allow downloads.
            Assert.Null(fs.GetContent(file, new NodeContentParameters()));
            // With only UploadFiles, GetContent succeeds but gives a stream that cannot be read.
            var uploadOnly = new SFTPFileSystemProvider(h.SignIn("FileManager.UploadFiles"), h.Api, new ConsoleAuditLog(), h.Log);
            using (var stream = uploadOnly.GetContent(file, new NodeContentParameters()).GetStream())
                Assert.False(stream.CanRead);
            Assert.Null(fs.Rename(file, "c.txt"));
            Assert.Null(fs.Move(file, root));
            // Delete returns nothing, so the listing and the unchanged text show that it was
            // refused.
            fs.Delete(file);
            Assert.Equal(new[] { "Fa.txt" }, h.Listing());
            Assert.Equal("keep", h.Read("a.txt"));

            // The "-" entry takes one right away from the wildcard, so a rename that changes the
            // extension is refused and a.txt stays.
            var noExtensionChange = new SFTPFileSystemProvider(h.SignIn("FileManager.*", "-FileManager.ChangeFileExtension"), h.Api, new ConsoleAuditLog(), h.Log);
            Assert.Null(noExtensionChange.Rename(file, "a.cfg"));
            Assert.True(h.Exists("a.txt"));
        }

        [Fact]
        public void ShellCommandsWorkOnFilesAtTheRootAndBelow()
        {
            using var h = new Harness();
            h.Write("a.txt", "root text");
            h.Write("sub/b.txt", "sub text");
            // md5sum output is the lowercase hex hash, a tab and the file name.
            var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("root text"))).ToLowerInvariant();

            Assert.Equal($"0:{hash}\ta.txt", Shell(h, "md5sum", "/", "a.txt"));
            Assert.Equal("0:root text", Shell(h, "cat", "/", "a.txt"));
            // Names are resolved against the current path, so "b.txt" under "/sub" reads
            // sub/b.txt.
            Assert.Equal("0:sub text", Shell(h, "cat", "/sub", "b.txt"));
            Assert.Equal("0:\u001b[2J\u001b[H", Shell(h, "cls", "/"));
            Assert.Equal("0:Coming soon...", Shell(h, "ampinstmgr", "/"));

            using (var zip = new Ionic.Zip.ZipFile(Path.Combine(h.Instance, "pack.zip")))
            {
                zip.AddEntry("packed.txt", "packed");
                zip.Save();
            }
            // unzip extracts into the current directory, so packed.txt appears at the instance
            // root.
            Assert.StartsWith("0:Extracting pack.zip to ...", Shell(h, "unzip", "/", "pack.zip"));
            Assert.Equal("packed", h.Read("packed.txt"));

            var server = Harness.Serve("fetched", new List<string>());
            // wget saves the download under the last segment of the URL path.
            Assert.EndsWith("Done!", Shell(h, "wget", "/", server + "file.txt"));
            Assert.Equal("fetched", h.Read("file.txt"));
        }

        [Fact]
        public void ShellCommandsAnswerMissingArgumentsFilesAndPermissions()
        {
            using var h = new Harness();
            Assert.Equal("1:Filename required.", Shell(h, "cat", "/"));
            Assert.Equal("1:No such file.", Shell(h, "cat", "/", "none.txt"));
            // A path that climbs above the root is reported as a missing file.
            Assert.Equal("1:No such file.", Shell(h, "md5sum", "/", "../none.txt"));
            Assert.Equal("1:Invalid URI.", Shell(h, "wget", "/", "not a uri"));
            // ls on an empty root prints nothing and exits 0.
            Assert.Equal("0:", Shell(h, "ls", "/"));

            h.Write("a.txt");
            // With browse rights only, cat, unzip and wget each end with -1 and no output.
            h.SignIn("FileManager.BrowseFiles");
            Assert.Equal("-1:", Shell(h, "cat", "/", "a.txt"));
            Assert.Equal("-1:", Shell(h, "unzip", "/", "a.zip"));
            Assert.Equal("-1:", Shell(h, "wget", "/", "http://127.0.0.1/a.txt"));
        }
    }
}
