// Stand-in for Rebex, the paid, licence-keyed SSH/SFTP server library. Only the members that the plugin uses,
// written from its callers. FileServer.Start always refuses: no licence key can be validated here. The event args and the
// file system provider's members can be driven as the server would drive them, so that the plugin's handlers can run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Rebex.IO.FileSystem;
using Rebex.Net;
using Rebex.Net.Servers.Core;
using Rebex.Security.Certificates;

namespace Rebex
{
    public static class Licensing
    {
        public static string Key { get; set; }
    }
}

namespace Rebex.Security.Certificates
{
    /// <summary>A client's public key, as offered for key authentication.</summary>
    public class PublicKeyInfo
    {
        private readonly byte[] _key;

        public PublicKeyInfo(byte[] Key)
        {
            _key = Key;
        }

        public byte[] GetPublicKey() => _key.ToArray();
    }
}

namespace Rebex.Security.Cryptography
{
    public static class AsymmetricKeyAlgorithm
    {
        private static readonly List<Func<string, object>> _factories = new List<Func<string, object>>();

        /// <summary>
        /// In this stub a registered factory is only kept in the list and never called, unlike
        /// Rebex, which uses registered factories to create keys for the algorithms they name.
        /// </summary>
        public static void Register(Func<string, object> Factory)
        {
            lock (_factories)
                _factories.Add(Factory);
        }
    }

    public static class EllipticCurveAlgorithm
    {
        /// <summary>Creates an ECDSA key on the named curve, such as nistP521.</summary>
        public static object Create(string CurveName) => ECDsa.Create(ECCurve.CreateFromFriendlyName(CurveName));
    }

    public static class CryptoHelper
    {
        /// <summary>Sets the option (a property) of that name on the target.</summary>
        public static void SetOption(object Target, string Name, object Value)
        {
            var property = Target.GetType().GetProperty(Name) ?? throw new ArgumentException($"No such option: {Name}", nameof(Name));
            property.SetValue(Target, Value);
        }
    }
}

namespace Rebex.Net
{
    [Flags]
    public enum SshHostKeyAlgorithm
    {
        ECDsaNistP521Sha512 = 1
    }

    [Flags]
    public enum SshKeyExchangeAlgorithm
    {
        DiffieHellmanGroupExchangeSha1 = 1,
        DiffieHellmanGroupExchangeSha256 = 2,
        ECDiffieHellmanNistP521 = 4,
        Any = DiffieHellmanGroupExchangeSha1 | DiffieHellmanGroupExchangeSha256 | ECDiffieHellmanNistP521
    }

    [Flags]
    public enum SshEncryptionMode
    {
        CBC = 1,
        CTR = 2,
        GCM = 4,
        Any = CBC | CTR | GCM
    }

    public class SshParameters
    {
        public SshKeyExchangeAlgorithm KeyExchangeAlgorithms { get; set; } = SshKeyExchangeAlgorithm.Any;

        public SshEncryptionMode EncryptionModes { get; set; } = SshEncryptionMode.Any;

        public SshHostKeyAlgorithm HostKeyAlgorithms { get; set; } = SshHostKeyAlgorithm.ECDsaNistP521Sha512;

        public bool Compression { get; set; }

        public string SoftwareVersion { get; set; }
    }

    /// <summary>A host key pair: an ECDSA key on the NIST P-521 curve, saved as PKCS#8.</summary>
    public class SshPrivateKey
    {
        private readonly ECDsa _key;

        private SshPrivateKey(ECDsa Key)
        {
            _key = Key;
        }

        public SshPrivateKey(byte[] Data) : this(ECDsa.Create())
        {
            _key.ImportPkcs8PrivateKey(Data, out _);
        }

        /// <summary>
        /// The Algorithm argument is ignored in this stub, so every generated key is an ECDSA key
        /// on the NIST P-521 curve, unlike Rebex, which generates a key of the algorithm it is
        /// given.
        /// </summary>
        public static SshPrivateKey Generate(SshHostKeyAlgorithm Algorithm) => new SshPrivateKey(ECDsa.Create(ECCurve.NamedCurves.nistP521));

        public string Comment { get; set; }

        /// <summary>The SHA-256 hash of the public key.</summary>
        public byte[] Fingerprint => SHA256.HashData(_key.ExportSubjectPublicKeyInfo());

        public void Save(Stream Output) => Output.Write(_key.ExportPkcs8PrivateKey());
    }
}

namespace Rebex.Net.Servers.Core
{
    public class ServerSettings
    {
        public SshParameters SshParameters { get; } = new SshParameters();

        public string ShellWelcomeMessage { get; set; }

        public string ShellSystemType { get; set; }

        public string ShellHostName { get; set; }

        public bool UseNativeFilesystem { get; set; }

        public int ReceiveBufferSize { get; set; }

        public int SendBufferSize { get; set; }

        public int MaxPendingConnectionsQueueLength { get; set; }
    }
}

namespace Rebex.Net.Servers
{
    public enum FileServerProtocol
    {
        Sftp,
        Shell
    }

    public class FileServer
    {
        private readonly List<KeyValuePair<IPEndPoint, FileServerProtocol>> _bindings = new List<KeyValuePair<IPEndPoint, FileServerProtocol>>();

        public ServerSettings Settings { get; } = new ServerSettings();

        public List<SshPrivateKey> Keys { get; } = new List<SshPrivateKey>();

#pragma warning disable CS0067 // raised only by a running server, which the licence check never lets start
        public event EventHandler<ConnectingEventArgs> Connecting;

        public event EventHandler<AuthenticationEventArgs> Authentication;

        public event EventHandler<ShellCommandEventArgs> ShellCommand;

        public event EventHandler<ErrorEventArgs> ErrorOccurred;
#pragma warning restore CS0067

        public void Bind(IPEndPoint EndPoint, FileServerProtocol Protocol)
        {
            _bindings.Add(new KeyValuePair<IPEndPoint, FileServerProtocol>(EndPoint, Protocol));
        }

        /// <summary>Refuses always: the licence key can't be validated without Rebex's licensing, which isn't had here.</summary>
        public void Start()
        {
            throw new InvalidOperationException($"The Rebex licence key '{Licensing.Key}' could not be validated; the server can't start.");
        }
    }

    public class FileServerUser
    {
        /// <summary>
        /// This stub drops the password, so it plays no part in any sign-in, unlike Rebex, where a
        /// user made with a password can authenticate with it.
        /// </summary>
        public FileServerUser(string Name, string Password)
        {
            this.Name = Name;
        }

        public string Name { get; }

        public ReadWriteFileSystemProvider FileSystem { get; private set; }

        public void SetFileSystem(ReadWriteFileSystemProvider FileSystem) => this.FileSystem = FileSystem;
    }

    public class ServerSession
    {
        public ServerSession(string UserName)
        {
            this.UserName = UserName;
        }

        public string UserName { get; }

        public object Context { get; set; }

        /// <summary>What was sent to the client, in order.</summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// This stub only appends the message to Messages, unlike Rebex, which sends it to the
        /// connected client.
        /// </summary>
        public void SendMessage(string Message) => Messages.Add(Message);
    }

    public class ConnectingEventArgs : EventArgs
    {
        public ConnectingEventArgs(IPAddress ClientAddress)
        {
            this.ClientAddress = ClientAddress;
        }

        public IPAddress ClientAddress { get; }

        public bool Accept { get; set; } = true;
    }

    public class AuthenticationEventArgs : EventArgs
    {
        public AuthenticationEventArgs(ServerSession Session, IPEndPoint ClientEndPoint, string ClientSoftwareIdentifier, string Password, PublicKeyInfo Key = null)
        {
            this.Session = Session;
            this.ClientEndPoint = ClientEndPoint;
            this.ClientSoftwareIdentifier = ClientSoftwareIdentifier;
            this.Password = Password;
            this.Key = Key;
        }

        public ServerSession Session { get; }

        public string UserName => Session.UserName;

        public string Password { get; }

        public PublicKeyInfo Key { get; }

        public EndPoint ClientEndPoint { get; }

        public IPAddress ClientAddress => ((IPEndPoint)ClientEndPoint).Address;

        public string ClientSoftwareIdentifier { get; }

        /// <summary>The session's context.</summary>
        public object Context
        {
            get => Session.Context;
            set => Session.Context = value;
        }

        public FileServerUser AcceptedUser { get; private set; }

        public bool Rejected { get; private set; }

        public void Accept(FileServerUser User, object Context)
        {
            AcceptedUser = User;
            this.Context = Context;
        }

        public void Reject() => Rejected = true;
    }

    public class SshConsole
    {
        private readonly TextWriter _output;

        public SshConsole(TextWriter Output, string CurrentPath)
        {
            _output = Output;
            this.CurrentPath = CurrentPath;
        }

        /// <summary>The shell's current directory, from the root "/".</summary>
        public string CurrentPath { get; set; }

        public void WriteLine(string Text) => _output.WriteLine(Text);

        /// <summary>Clears the terminal's screen and homes its cursor.</summary>
        public void Clear() => _output.Write("\u001b[2J\u001b[H");
    }

    public class ShellCommandEventArgs : EventArgs
    {
        private readonly TextWriter _output;

        public ShellCommandEventArgs(string Command, ServerSession Session, TextWriter Output)
        {
            this.Command = Command;
            this.Session = Session;
            _output = Output;
        }

        public string Command { get; }

        public ServerSession Session { get; }

        /// <summary>Runs the command with its arguments and the console, and gives its exit code.</summary>
        public Func<string[], SshConsole, int> Action { get; set; }

        public int ExitCode { get; set; }

        public void WriteLine(string Text) => _output.WriteLine(Text);
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(ServerSession Session, Exception Error)
        {
            this.Session = Session;
            this.Error = Error;
        }

        public ServerSession Session { get; }

        public Exception Error { get; }
    }
}

namespace Rebex.IO.FileSystem
{
    [Flags]
    public enum NodeType
    {
        File = 1,
        Directory = 2,
        AllValues = File | Directory
    }

    public class NodePath
    {
        public NodePath(string StringPath)
        {
            this.StringPath = StringPath;
        }

        public string StringPath { get; }

        public static char[] GetInvalidFileNameChars() => Path.GetInvalidFileNameChars();

        public override string ToString() => StringPath;
    }

    /// <summary>A node made from a name and its parent; the node without a parent is the root, "/".</summary>
    public abstract class NodeBase
    {
        protected NodeBase(string Name, DirectoryNode Parent)
        {
            this.Name = Name;
            this.Parent = Parent;
        }

        public string Name { get; }

        public DirectoryNode Parent { get; }

        public NodePath Path => new NodePath(Parent == null ? "/" : Parent.Path.StringPath.TrimEnd('/') + "/" + Name);
    }

    public class FileNode : NodeBase
    {
        public FileNode(string Name, DirectoryNode Parent) : base(Name, Parent)
        {
        }
    }

    public class DirectoryNode : NodeBase
    {
        public DirectoryNode(string Name, DirectoryNode Parent) : base(Name, Parent)
        {
        }
    }

    public class NodeContent
    {
        private readonly Stream _stream;

        private NodeContent(Stream Stream)
        {
            _stream = Stream;
        }

        public static NodeContent CreateImmediateWriteContent(Stream Stream) => new NodeContent(Stream);

        public static NodeContent CreateReadOnlyContent(Stream Stream) => new NodeContent(Stream);

        public Stream GetStream() => _stream;
    }

    public class NodeContentParameters
    {
    }

    public class NodeTimeInfo
    {
        public NodeTimeInfo(DateTime CreationTime, DateTime LastAccessTime, DateTime LastWriteTime)
        {
            this.CreationTime = CreationTime;
            this.LastAccessTime = LastAccessTime;
            this.LastWriteTime = LastWriteTime;
        }

        public DateTime CreationTime { get; }

        public DateTime LastAccessTime { get; }

        public DateTime LastWriteTime { get; }
    }

    /// <summary>A file system that the server serves; the server calls these members for each client request.</summary>
    public abstract class ReadWriteFileSystemProvider
    {
        protected internal abstract DirectoryNode CreateDirectory(DirectoryNode parent, DirectoryNode child);

        protected internal abstract FileNode CreateFile(DirectoryNode parent, FileNode child);

        protected internal abstract NodeBase Delete(NodeBase node);

        protected internal abstract bool Exists(NodePath path, NodeType nodeType);

        protected internal abstract NodeBase GetChild(string name, DirectoryNode parent);

        protected internal abstract IEnumerable<NodeBase> GetChildren(DirectoryNode parent, NodeType nodeType);

        protected IEnumerable<NodeBase> GetChildren(DirectoryNode parent) => GetChildren(parent, NodeType.AllValues);

        protected internal abstract NodeContent GetContent(NodeBase node, NodeContentParameters contentParameters);

        protected internal abstract long GetLength(NodeBase node);

        protected internal abstract NodeTimeInfo GetTimeInfo(NodeBase node);

        protected internal abstract NodeBase Move(NodeBase toBeMovedNode, DirectoryNode targetDirectory);

        protected internal abstract NodeBase Rename(NodeBase node, string newName);

        protected internal abstract NodeBase SaveContent(NodeBase node, NodeContent content);

        protected internal abstract NodeBase SetTimeInfo(NodeBase node, NodeTimeInfo newTimeInfo);
    }
}
