/*
 * Holds persisted file manager configuration split into three sections: security, file manager,
 * and SFTP server. Each section is a SettingSectionStore whose field initialisers act as defaults.
 * Attributes attach labels and descriptions for the web settings UI, plus provisioning metadata
 * for the SFTP port and binding. Security.HoneypotSFTPLogins is read during SFTP authentication to
 * decide whether listed usernames trigger an IP ban.
 */
using ModuleShared;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using static FileManagerPlugin.WebMethods;

namespace FileManagerPlugin
{
    [Description("File Manager")]
    public class FileManagerSettingStore : SettingStore
    {
        [Description("Security and Privacy")]
        public class SecuritySettings : SettingSectionStore
        {
            [WebSetting("Restrict uploadable extensions", "Whether or not the types of files that can be uploaded should be restricted")]
            public bool RestrictUploadExtensions = false;

            [WebSetting("Restrict downloadable extensions", "Whether or not the types of files that can be downloaded should be restricted")]
            public bool RestrictDownloadExtensions = false;

            [WebSetting("Allow extension changes", "Allowing extension changes could let a user upload a file as one type, and change it later")]
            public bool AllowExtensionChange = false;

            /// <summary>
            /// Extensions are stored without a leading dot. The download and upload defaults are
            /// identical lists but separate instances, so editing one leaves the other unchanged.
            /// </summary>
            [WebSetting("Downloadable Extensions", "Which file extensions can be downloaded via the file manager or via SFTP")]
            public List<string> DownloadableExtensions = new() { "yml", "json", "txt", "conf", "cfg", "dat", "mca", "png", "log", "gz", "jar", "xml", "craft", "schematic", "config", "map", "zip", "lua", "csv", "ini", "mod" };

            [WebSetting("Uploadable Extensions", "Which file extensions can be Uploaded via the file manager or via SFTP")]
            public List<string> UploadableExtensions = new() { "yml", "json", "txt", "conf", "cfg", "dat", "mca", "png", "log", "gz", "jar", "xml", "craft", "schematic", "config", "map", "zip", "lua", "csv", "ini", "mod" };

            [WebSetting("Allow archive operations", "Allow folders to be archived, and archives to be extracted")]
            public bool AllowArchiveOperations = true;

            /// <summary>
            /// When true, archive extraction is limited to the upload list rather than the download
            /// list.
            /// </summary>
            [WebSetting("Restrict Archive Extractions", "Only allow extensions in the approved 'upload' list to be extracted from archives")]
            public bool OnlyExtractUploadableExtensionsFromArchives = true;

            /// <summary>
            /// When true, a login whose lowercased username is in the SFTP ban list gets its IP
            /// banned, even if its credentials are valid.
            /// </summary>
            [WebSetting("Honeypot SFTP Login Attempts", "Automatically bans IP addresses from SFTP logins if they try to login as [common usernames](https://help.example/honeypot-usernames). Make sure you're not using any of these names as an AMP username to login.")]
            public bool HoneypotSFTPLogins = true;
        }

        /// <summary>
        /// Each section field is initialised, so a fresh store has every section populated with
        /// defaults.
        /// </summary>
        public SecuritySettings Security = new();

        public class FileManagerSettings : SettingSectionStore
        {
            /// <summary>
            /// Carries no WebSetting attribute, unlike the neighbouring BasePath.
            /// </summary>
            public bool OverrideBasePath = false;

            [WebSetting("File Manager Base Path", "", true, "", "HIDDEN", "", true, "", "", "")]
            public string BasePath = "";

            [WebSetting("Virtual Directories", "Additional directories to show up as shortcuts inside the file manager")]
            [DictionaryExtendedAttributes("Display Name", "Directory", "MyDirectory", "/path/to/directory")]
            public Dictionary<string, string> AdditionalVirtualDirectories = new();

            [WebSetting("Enable direct file transfers", "Bypasses the API for file transfers. A restart of AMP is required for this setting change to take effect.", false, "", "", "", true, "", "", "")]
            public bool FastFileTransfers = true;
        }

        public FileManagerSettings FileManager = new();

        /// <summary>
        /// This section reuses the same "File Manager" description as the outer store.
        /// </summary>
        [Description("File Manager")]
        public class SFTPServerSettings : SettingSectionStore
        {
            [ProvisionSetting("Enable SFTP", null, false, null, null)]
            [WebSetting("Enable SFTP", "Whether or not SFTP is enabled", true, "", "", "", true, "", "", "")]
            public bool SFTPEnabled = true;

            /// <summary>
            /// Default port 2223 is provisioned as a TCPPort and linked to SFTPIPBinding so both
            /// describe one listening endpoint.
            /// </summary>
            [ProvisionSetting("SFTP Port", "TCPPort", 2223)]
            [RelatedSetting("SFTPIPBinding")]
            [WebSetting("SFTP Port", "The port number the SFTP server listens on", true, "", "", "", true, "", "", "")]
            public int SFTPPortNumber = 2223;

            [ProvisionSetting("SFTP IP Binding", "IPAddress", "0.0.0.0", "SFTP Server", "sftp://{0}")]
            public IPAddress SFTPIPBinding = IPAddress.Any;

            [WebSetting("Enable SFTP Compression", "Compression increases transfer speeds at the expense of higher CPU usage.")]
            public bool EnableCompression = false;

            [WebSetting("Enable Websocket Uploads (Experimental)", "Use websockets to perform file transfers. Faster, but may cause issues with certain reverse proxy setups.",
                false, "", "", "", true, "", "", "")]
            public bool EnableWebsocketUploads = false;

            /// <summary>
            /// Marked for encrypted storage; it starts empty.
            /// </summary>
            [StoreEncrypted(true)]
            public string SFTPKey = "";
        }

        public SFTPServerSettings SFTP = new();
    }
}
