/*
 * Builds a throwaway plugin host for tests: one temporary root holds the settings file, a users
 * file and an instance folder, and PluginMain is built and initialised against them with a
 * signed-in session. The constructor order matters. Settings are loaded, handed to the caller to
 * edit and saved before Start, so PluginMain reads the edited values. The users file is written
 * before the authentication provider is built from it. Helpers read and write files relative to
 * the instance folder and list folders through the plugin's own API. Serve runs a small HTTP
 * responder for download tests, and Dispose clears the ambient session and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FileManagerPlugin;
using GSMyAdmin.Authentication;
using ModuleShared;

namespace FileManagerPlugin.Tests
{
    /// <summary>Joins PluginMain to the stand-in panel services as the example host does, on a temporary folder.</summary>
    internal sealed class Harness : IDisposable
    {
        /// <summary>
        /// Each harness gets its own unique temporary folder, and every other path is built from
        /// it, so tests do not share files.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("fm-tests-").FullName;
        public readonly FeatureManager Features = new FeatureManager();
        public readonly ListLogger Log = new ListLogger();
        public readonly InternalAuthenticationProvider Auth;
        /// <summary>
        /// Plugin and Api are replaced on every Start call, while Root, Features, Log and Auth stay
        /// the same objects for the harness's lifetime.
        /// </summary>
        public PluginMain Plugin;
        public WebMethods Api;

        /// <summary>
        /// Configure sees the loaded settings before they are saved, so a test can set options that
        /// PluginMain only reads at startup.
        /// </summary>
        public Harness(Action<FileManagerSettingStore> Configure = null)
        {
            Directory.CreateDirectory(Instance);
            var config = new ConfigSerializer(Root);
            var settings = config.Load<FileManagerSettingStore>("", true);
            Configure?.Invoke(settings);
            config.Save(settings);
            // Four accounts are defined: one with all FileManager rights, one that also has a
            // TwoFactorCode, one whose "-" entry takes away ConnectViaSFTP, and root with every
            // permission; the SFTP tests depend on exactly these entries.
            File.WriteAllText(Path.Combine(Root, "users.json"), """
                [{ "Username": "alice", "Password": "secret", "Permissions": ["FileManager.*"] },
                 { "Username": "bob", "Password": "secret", "Permissions": ["FileManager.*"], "TwoFactorCode": "123456" },
                 { "Username": "carol", "Password": "secret", "Permissions": ["FileManager.*", "-FileManager.ConnectViaSFTP"] },
                 { "Username": "root", "Password": "secret", "Permissions": ["*"] }]
                """);
            Auth = new InternalAuthenticationProvider(Path.Combine(Root, "users.json"));
            Start();
            SignIn("FileManager.*");
        }

        public string Instance => Path.Combine(Root, "instance");

        /// <summary>
        /// Loads the settings file again on each call, so it shows what the plugin saved during
        /// startup (such as a generated SFTP key), not the object given to Configure.
        /// </summary>
        public FileManagerSettingStore Settings => new ConfigSerializer(Root).Load<FileManagerSettingStore>("", false);

        public void Start()
        {
            Plugin = new PluginMain(Log, new ConfigSerializer(Root), new PlatformInfo(), new RunningTasksManager(Log), new ApplicationWrapper(Instance),
                Features, Auth, new SessionInjector(), new AMPInstanceInfo(), new ConsoleAuditLog());
            // Init runs before PostInit, and the API object it hands back is cast to WebMethods,
            // which throws if the plugin returns another type.
            Plugin.Init(out var api);
            Plugin.PostInit();
            Api = (WebMethods)api;
        }

        public WebSession SignIn(params string[] Permissions)
        {
            // The username is always "tester"; the given permissions replace the previous session
            // as AMPSession.Current, the ambient session that the plugin code reads.
            var session = new WebSession { Username = "tester", Permissions = Permissions.ToList() };
            AMPSession.Current = session;
            return session;
        }

        public string Write(string RelativePath, string Text = "content")
        {
            var path = Path.Combine(Instance, RelativePath);
            // Creates missing parent folders so that nested paths such as "sub/b.txt" can be
            // written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Text);
            return path;
        }

        public string Read(string RelativePath) => File.ReadAllText(Path.Combine(Instance, RelativePath));

        public bool Exists(string RelativePath) => File.Exists(Path.Combine(Instance, RelativePath)) || Directory.Exists(Path.Combine(Instance, RelativePath));

        /// <summary>
        /// Tests compare these strings with entries such as "DExtra" for a directory and "Fa.txt"
        /// for a file.
        /// </summary>
        public string[] Listing(string Dir = "") => Api.GetDirectoryListing(Dir).Select(l => l.ToString()).ToArray();

        /// <summary>Serves each GET on 127.0.0.1: the body for /file.txt, 404 otherwise; records the user agents.</summary>
        public static string Serve(string Body, List<string> UserAgents)
        {
            // Port 0 lets the OS pick a free port, and the returned URL reads the chosen port back
            // from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept loop runs in the background and is never awaited, serving one connection
            // at a time.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    using var stream = client.GetStream();
                    var request = new StreamReader(stream, Encoding.ASCII);
                    var lines = new List<string>();
                    // Collects header lines up to the blank line that ends the request headers;
                    // any request body is not read.
                    for (var line = await request.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await request.ReadLineAsync())
                        lines.Add(line);
                    // The lock guards the shared list, since the test thread may read it while
                    // this loop adds to it.
                    lock (UserAgents)
                        UserAgents.AddRange(lines.Where(l => l.StartsWith("User-Agent:")).Select(l => l.Substring(11).Trim()));
                    // Only an exact path matches: "GET /file.txt HTTP/1.1" gets 200, but "GET
                    // /file.txt?a HTTP/1.1" gets 404 because a space must follow the path.
                    var found = lines[0].StartsWith("GET /file.txt ");
                    var body = found ? Body : "";
                    // Content-Length uses the string length, which equals the byte count because
                    // the text is ASCII-encoded.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                }
            });
            return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        }

        public void Dispose()
        {
            // Clears the ambient session so that a later test does not pick up this test's
            // permissions.
            AMPSession.Current = null;
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Collects every message at every level into one list without its level, and keeps only the
    /// message of an exception.
    /// </summary>
    internal sealed class ListLogger : ILogger
    {
        public readonly List<string> Lines = new List<string>();

        private void Add(string Line)
        {
            // Locking lets concurrent logging calls add lines without corrupting the list.
            lock (Lines)
                Lines.Add(Line);
        }

        public void Info(string Message) => Add(Message);

        public void Notice(string Message) => Add(Message);

        public void Warning(string Message) => Add(Message);

        public void Error(string Message) => Add(Message);

        public void Activity(string Message) => Add(Message);

        public void WriteException(Exception Error) => Add(Error.Message);
    }
}
