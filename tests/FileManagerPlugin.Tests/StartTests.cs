/*
 * Checks how PluginMain starts through Harness. It registers its API and virtual directory
 * features and lists configured extra folders together with instance files. It also uses an
 * overridden base path and creates, keeps or replaces the SFTP key stored in settings. Results are
 * read back from the reloaded settings file and from ListLogger's lines.
 */
using System.IO;
using System.Linq;
using ModuleShared;

namespace FileManagerPlugin.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersTheApiAndFeaturesListsVirtualDirectoriesAndKeepsTheSftpKey()
        {
            var extra = Directory.CreateTempSubdirectory("fm-extra-").FullName;
            // The extra folder is set in AdditionalVirtualDirectories before startup, because the
            // plugin only reads it then.
            using var h = new Harness(s => s.FileManager.AdditionalVirtualDirectories["Extra"] = extra);
            h.Write("a.txt");

            Assert.Same(h.Api, h.Features.GetFeature<IWSTransferHandler>());
            Assert.Contains("Extra", h.Features.GetFeature<IVirtualDirectoryService>().Directories.Keys);
            // Virtual directories are listed before the instance's files.
            Assert.Equal(new[] { "DExtra", "Fa.txt" }, h.Listing());
            Assert.True(h.Api.GetDirectoryListing("").First().IsVirtualDirectory);

            var key = h.Settings.SFTP.SFTPKey;
            Assert.NotEmpty(key);
            // The SFTP server fails to start in the test run, yet the key is still saved and its
            // fingerprint is logged.
            Assert.Contains("Unable to start SFTP server.", h.Log.Lines);
            Assert.Contains(h.Log.Lines, l => l.Contains("could not be validated"));
            var fingerprint = h.Log.Lines.Single(l => l.StartsWith("Using keypair with fingerprint"));

            // Restarting on the same settings keeps the saved key and logs the same fingerprint
            // without creating a new key pair.
            h.Log.Lines.Clear();
            h.Start();
            Assert.Equal(key, h.Settings.SFTP.SFTPKey);
            Assert.Equal(fingerprint, h.Log.Lines.Single(l => l.StartsWith("Using keypair")));
            Assert.DoesNotContain(h.Log.Lines, l => l.StartsWith("Generated new keypair"));
            Directory.Delete(extra, true);
        }

        [Fact]
        public void OverriddenBasePathIsKeptAndInvalidKeyIsReplaced()
        {
            var other = Directory.CreateTempSubdirectory("fm-base-").FullName;
            File.WriteAllText(Path.Combine(other, "b.txt"), "b");
            using var h = new Harness(s =>
            {
                s.FileManager.OverrideBasePath = true;
                s.FileManager.BasePath = other;
                // The key is not valid base64, so startup has to replace it.
                s.SFTP.SFTPKey = "not base64!";
            });

            // Only the override folder's file is listed, not the instance's.
            Assert.Equal(new[] { "Fb.txt" }, h.Listing());
            Assert.Contains("Existing keypair wasn't in a valid format. A new keypair will be generated.", h.Log.Lines);
            Assert.NotEqual("not base64!", h.Settings.SFTP.SFTPKey);
            Directory.Delete(other, true);
        }
    }
}
