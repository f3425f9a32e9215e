/*
 * Exposes a virtual file service to an SFTP client as a read/write file system, turning node
 * operations into calls on that service. Node paths arrive absolute, and every call strips the
 * leading slash so the service gets a relative path. Most changing operations share one sequence:
 * check a session permission, refresh the session's activity, write an audit entry, call the
 * service, then list the parent again to return the fresh node. The session, file service, audit
 * log and logger are fixed by the constructor and shared by every call.
 */
using ModuleShared;
using Rebex.IO.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static FileManagerPlugin.WebMethods;

namespace FileManagerPlugin
{
    internal class SFTPFileSystemProvider : ReadWriteFileSystemProvider
    {
        /// <summary>
        /// Every permission check and activity update goes through this session, which also
        /// supplies the user name and source for the connect audit entry.
        /// </summary>
        readonly IWebSession session;
        readonly IVirtualFileService vfs;
        readonly IAuditLog audit;
        readonly ILogger log;

        /// <summary>
        /// Categories passed as the first argument to audit log entries.
        /// </summary>
        public enum SFTPEvents
        {
            Connect, CreateFile, CreateDirectory, Trash, Rename, Move, Upload, FileSystemAccess
        }

        public SFTPFileSystemProvider(IWebSession authSession, IVirtualFileService vfs, IAuditLog audit, ILogger log)
        {
            // The connect entry is written from the constructor argument, so each provider
            // instance records one connection.
            audit.AddAuditLogEntry(SFTPEvents.Connect, $"{authSession.Username} from {authSession.Source}");
            session = authSession;
            this.vfs = vfs;
            this.audit = audit;
            this.log = log;
        }

        protected override DirectoryNode CreateDirectory(DirectoryNode parent, DirectoryNode child)
        {
            // A missing permission returns null instead of throwing.
            if (!session.HasPermission(FileManagerPermissions.CreateDirectory))
                return null;

            session.UpdateLastActivity();
            // Makes this session the current one before the file service is called.
            AMPSession.Current = session;
            audit.AddAuditLogEntry(SFTPEvents.CreateDirectory, child.Path.StringPath);
            // Dropping the first character turns "/mods/new" into "mods/new"; the root "/" becomes
            // the empty string.
            var relative = child.Path.StringPath.Substring(1);
            vfs.CreateDirectory(relative);
            // Lists the parent's directories again to return the node for the new one; null if no
            // entry matches the name.
            return GetChildren(parent, NodeType.Directory).FirstOrDefault(n => n.Name == child.Name) as DirectoryNode;
        }

        protected override FileNode CreateFile(DirectoryNode parent, FileNode child)
        {
            if (!session.HasPermission(FileManagerPermissions.UploadFiles))
                return null;

            session.UpdateLastActivity();
            AMPSession.Current = session;
            audit.AddAuditLogEntry(SFTPEvents.CreateFile, child.Path.StringPath);
            // Writing an empty chunk at offset 0 creates the empty file; a false Status is logged
            // with its Reason and gives null.
            var result = vfs.WriteFileChunk(child.Path.StringPath.Substring(1), "", 0, true);
            if (!result.Status)
            {
                log.Warning($"Unable to create file {child.Path.StringPath}: {result.Reason}");
                return null;
            }
            return GetChildren(parent, NodeType.File).FirstOrDefault(n => n.Name == child.Name) as FileNode;
        }

        protected override NodeBase Delete(NodeBase node)
        {
            // Without permission the node comes back unchanged and nothing is trashed.
            if (!session.HasPermission(FileManagerPermissions.TrashFiles))
                return node;

            session.UpdateLastActivity();
            AMPSession.Current = session;
            audit.AddAuditLogEntry(SFTPEvents.Trash, node.Path.StringPath);
            var relative = node.Path.StringPath.Substring(1);
            // A path counts as a file only if a file exists there; anything else is sent to
            // TrashDirectory.
            var isFile = vfs.GetFile(relative, false).Exists;
            if (isFile)
                vfs.TrashFile(relative);
            else
                vfs.TrashDirectory(relative);
            return node;
        }

        protected override bool Exists(NodePath path, NodeType nodeType)
        {
            if (nodeType.HasFlag(NodeType.File))
                return vfs.GetFile(path.StringPath.Substring(1), false).Exists;
            else
                return vfs.GetDirectory(path.StringPath.Substring(1), false).Exists;
        }

        protected override NodeBase GetChild(string name, DirectoryNode parent)
        {
            return GetChildren(parent).FirstOrDefault(c => c.Name == name);
        }

        /// <summary>
        /// Virtual directories get a "__VDS__" prefix, so a virtual "backups" is listed as
        /// "__VDS__backups".
        /// </summary>
        NodeBase GetNode(DirectoryListing l, DirectoryNode parent)
        {
            if (!l.IsDirectory)
                return new FileNode(l.Filename, parent);
            return new DirectoryNode(l.IsVirtualDirectory ? "__VDS__" + l.Filename : l.Filename, parent);
        }

        protected override IEnumerable<NodeBase> GetChildren(DirectoryNode parent, NodeType nodeType)
        {
            try
            {
                return vfs.GetDirectoryListing(parent.Path.StringPath.Substring(1)).Where(l => {
                    // Entries whose names hold characters invalid in node names are left out of
                    // the listing.
                    if (NodePath.GetInvalidFileNameChars().Any(c => l.Filename.Contains(c)))
                        return false;
                    // The type is compared by equality, so only AllValues, File or Directory
                    // select entries; any other value yields an empty list.
                    if (nodeType == NodeType.AllValues)
                        return true;
                    else if (nodeType == NodeType.File && !l.IsDirectory)
                        return true;
                    else if (nodeType == NodeType.Directory && l.IsDirectory)
                        return true;
                    else
                        return false;
                }).Select(l => GetNode(l, parent)).ToArray();
            }
            catch (Exception e)
            {
                // Failures are logged and give an empty listing, so later lookups by name return
                // null.
                log.WriteException(e);
                return Enumerable.Empty<NodeBase>();
            }
        }

        protected override NodeContent GetContent(NodeBase node, NodeContentParameters contentParameters)
        {
            // Upload permission opens the file for writing, creating it if absent, with read added
            // when downloads are also allowed; download alone gives a read-only stream; neither
            // gives null.
            if (session.HasPermission(FileManagerPermissions.UploadFiles))
                return NodeContent.CreateImmediateWriteContent(vfs.GetFile(node.Path.StringPath.Substring(1), false).Open(FileMode.OpenOrCreate, session.HasPermission(FileManagerPermissions.DownloadFiles) ? FileAccess.ReadWrite : FileAccess.Write));
            else if (session.HasPermission(FileManagerPermissions.DownloadFiles))
                return NodeContent.CreateReadOnlyContent(vfs.GetFile(node.Path.StringPath.Substring(1), false).OpenRead());
            else
                return null;
        }

        protected override long GetLength(NodeBase node)
        {
            return vfs.GetFile(node.Path.StringPath.Substring(1), false).Length;
        }

        protected override NodeTimeInfo GetTimeInfo(NodeBase node)
        {
            var f = vfs.GetDirectory(node.Path.StringPath.Substring(1), false);
            // Timestamps are read through a directory lookup for files and directories alike.
            return new NodeTimeInfo(f.CreationTimeUtc, f.LastAccessTimeUtc, f.LastWriteTimeUtc);
        }

        protected override NodeBase Move(NodeBase toBeMovedNode, DirectoryNode targetDirectory)
        {
            if (!session.HasPermission(FileManagerPermissions.RenameFiles))
                return null;

            session.UpdateLastActivity();
            audit.AddAuditLogEntry(SFTPEvents.Move, $"{toBeMovedNode.Path.StringPath} to {targetDirectory.Path}");
            var oldFile = vfs.GetDirectory(toBeMovedNode.Path.StringPath.Substring(1), false);
            // The moved node keeps its name: moving "/a/x.txt" into "/b" targets "b/x.txt".
            var newPath = Path.Combine(targetDirectory.Path.StringPath.Substring(1), toBeMovedNode.Name);
            var newFile = vfs.GetDirectory(newPath, false);
            // Changing the extension needs an extra permission; without it null is returned before
            // anything moves.
            if (oldFile.Extension != newFile.Extension && !session.HasPermission(FileManagerPermissions.ChangeFileExtension))
                return null;

            oldFile.MoveTo(newFile.FullName);
            return GetChildren(targetDirectory).FirstOrDefault(n => n.Name == toBeMovedNode.Name);
        }

        protected override NodeBase Rename(NodeBase node, string newName)
        {
            if (!session.HasPermission(FileManagerPermissions.RenameFiles))
                return null;

            session.UpdateLastActivity();
            audit.AddAuditLogEntry(SFTPEvents.Rename, $"{node.Path.StringPath} to {newName}");
            var oldFile = vfs.GetDirectory(node.Path.StringPath.Substring(1), false);
            // The new name goes in the same parent: renaming "/cfg/a.txt" to "a.bak" targets
            // "cfg/a.bak", and because ".txt" and ".bak" differ it also needs ChangeFileExtension.
            var newFilePath = Path.Combine(node.Parent.Path.StringPath.Substring(1), newName);
            var newFile = vfs.GetDirectory(newFilePath, false);
            if (oldFile.Extension != newFile.Extension && !session.HasPermission(FileManagerPermissions.ChangeFileExtension))
                return null;

            oldFile.MoveTo(newFile.FullName);
            return GetChildren(node.Parent).FirstOrDefault(n => n.Name == newName);
        }

        protected override NodeBase SaveContent(NodeBase node, NodeContent content)
        {
            if (!session.HasPermission(FileManagerPermissions.UploadFiles))
                return null;

            session.UpdateLastActivity();
            audit.AddAuditLogEntry(SFTPEvents.Upload, node.Path.StringPath);
            var fileStream = vfs.GetFile(node.Path.StringPath.Substring(1), false).OpenWrite();
            // Copies the upload in 262144-byte (256 KiB) buffers.
            content.GetStream().CopyTo(fileStream, 262144);
            // Cutting the length at the write position removes leftover bytes, so a 10-byte upload
            // over a 50-byte file leaves 10 bytes.
            fileStream.SetLength(fileStream.Position);
            fileStream.Flush();
            fileStream.Close();
            return GetChildren(node.Parent, NodeType.File).FirstOrDefault(n => n.Name == node.Name) as FileNode;
        }

        protected override NodeBase SetTimeInfo(NodeBase node, NodeTimeInfo newTimeInfo)
        {
            // Requested times are ignored; the node comes back as it was.
            return node;
        }
    }
}
