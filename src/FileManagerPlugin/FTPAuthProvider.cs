/*
 * Screens and authenticates SFTP clients for a Rebex file server by checking them against the
 * shared authentication provider. ClientConnecting runs first and drops connections from banned
 * IPs. AuthenticateSFTP then splits an optional 2FA token off the password and authenticates
 * through a synthetic HTTP-style request. It also bans honeypot usernames, and on success hands
 * off to LoginSuccess. LoginSuccess checks the SFTP permission, publishes the session as current,
 * and accepts the user with a session-bound file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using static FileManagerPlugin.WebMethods;
using GSMyAdmin.Authentication;
using ModuleShared;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;
using m.Http;

namespace FileManagerPlugin
{
    internal class FTPAuthProvider
    {
        /// <summary>
        /// Length of the 2FA token expected at the end of the password; only passwords strictly
        /// longer than this are split.
        /// </summary>
        private const int TwoFactorKeyLen = 6;

        private readonly IAuthenticationProvider auth;
        private readonly ILogger log;
        private readonly ISessionInjector sessions;
        private readonly IVirtualFileService vfs;
        private readonly IAuditLog audit;
        private readonly FileManagerSettingStore settings;

        public FTPAuthProvider(IAuthenticationProvider auth, ILogger log, ISessionInjector sessions, IVirtualFileService vfs, IAuditLog audit, FileManagerSettingStore settings)
        {
            this.auth = auth;
            this.log = log;
            this.sessions = sessions;
            this.vfs = vfs;
            this.audit = audit;
            this.settings = settings;
        }

        /// <summary>
        /// Entries must stay lowercase, because they are compared against the username after
        /// ToLowerInvariant.
        /// </summary>
        public readonly string[] BanUsernames =
            {
                "apache",
                "debian",
                "ftp",
                "mysql",
                "oracle",
                "pi",
                "postgres",
                "root",
                "sshd",
                "test",
                "ubuntu",
                "user",
                "glassfish",
                "hadoop"
            };

        /// <summary>
        /// Runs before authentication, so a banned address is refused without any credential check;
        /// allowed connections are not logged here.
        /// </summary>
        public void ClientConnecting(object sender, ConnectingEventArgs e)
        {
            bool isBanned = auth.IsIPBanned(e.ClientAddress);

            e.Accept = !isBanned;

            if(isBanned)
            {
                log.Activity($"{e.ClientAddress} has been banned from SFTP, ignoring connection attempt...");
            }
        }

        public void AuthenticateSFTP(object sender, AuthenticationEventArgs e)
        {
            // Two-factor is only detected for the "Internal" provider; an unknown user (null info)
            // counts as not enabled.
            bool twoFactorEnabled = auth.ProviderName == "Internal" && (auth.GetUserInfo(e.UserName).UnwrapTask()?.IsTwoFactorEnabled ?? false);
            string twoFactorKey = string.Empty;

            if(e.Key != null)
            {
                // When the client offers a public key, its Base64 form is what gets passed as the
                // twoFactorKey argument unless a token is split off below.
                twoFactorKey = Convert.ToBase64String(e.Key.GetPublicKey());
            }

            string password;

            // Example: "hunter2123456" (13 chars) becomes token "123456" and password "hunter2". A
            // 6-character password is sent whole.
            if(twoFactorEnabled && e.Password?.Length > TwoFactorKeyLen)
            {
                twoFactorKey = e.Password.Substring(e.Password.Length - TwoFactorKeyLen, TwoFactorKeyLen);
                password = e.Password.Substring(0, e.Password.Length - TwoFactorKeyLen);
            }
            else
            {
                password = e.Password;
            }

            // Wraps the SSH client as an IHttpRequest so the same Authenticate call used for web
            // logins can be reused.
            SFTPRequest request = new SFTPRequest(e.ClientEndPoint as IPEndPoint, e.ClientSoftwareIdentifier);

            AuthenticationResponse response = auth.Authenticate(request, e.UserName, password, twoFactorKey, false).UnwrapTask();

            log.Activity($"SFTP connection request from {e.ClientAddress} ({e.ClientSoftwareIdentifier})");

            // Checked after authentication and regardless of its result, so a valid account with a
            // listed name still gets its IP banned and rejected.
            if(settings.Security.HoneypotSFTPLogins && BanUsernames.Contains(e.UserName.ToLowerInvariant()))
            {
                audit.AddAuditLogEntry(SFTPEvents.IPBan, $"{e.ClientAddress} was banned for using a honeypot username ({e.UserName})");
                auth.BanIP(e.ClientAddress);

                e.Reject();

                return;
            }

            if(response.Result == AuthenticationResult.Success)
            {
                LoginSuccess(e, response.Permissions, response.Session);
                return;
            }
            else if(response.Result == AuthenticationResult.Requires2FA && !twoFactorEnabled)
            {
                if(e.Password?.Length > TwoFactorKeyLen)
                {
                    twoFactorKey = e.Password.Substring(e.Password.Length - TwoFactorKeyLen, TwoFactorKeyLen);
                    password = e.Password.Substring(0, e.Password.Length - TwoFactorKeyLen);
                }


                response = auth.Authenticate(request, e.UserName, password, twoFactorKey, false).UnwrapTask();

                if(response.Result == AuthenticationResult.Success)
                {
                    LoginSuccess(e, response.Permissions, response.Session);
                    // Unlike the first success path, this one also stores the session in the event
                    // context.
                    e.Context = response.Session;

                    return;
                }
            }
            else if(response.Result == AuthenticationResult.Requires2FA)
            {
                e.Session.SendMessage("2FA Required, please append a 2FA token to the end of your password.");
            }

            // The reason is appended in parentheses only when the provider gave a non-blank one.
            log.Activity($"SFTP authentication denied for {e.UserName}@{e.ClientAddress} : {response.Result}{(string.IsNullOrWhiteSpace(response.Reason) ? "" : $"({response.Reason})")}");

            // This is the initial TCP connection that's requesting to log in as a specific user
            e.Reject();
        }

        /// <summary>
        /// The permission state is compared with true, so any other value, false or otherwise,
        /// rejects the login. Permissions are then copied into the session. The file system
        /// provider is bound to that session, so later SFTP operations act as this user.
        /// </summary>
        private void LoginSuccess(AuthenticationEventArgs e, List<string> permissions, IWebSession session)
        {
            FileServerUser user;

            if(RequiresPermissions.CalculatePermissionState(WebMethods.FileManagerPermissions.ConnectViaSFTP, permissions) == true)
            {
                log.Activity($"SFTP login success for {e.UserName}@{e.ClientAddress}");
            }
            else
            {
                log.Activity("SFTP Auth failed - User login valid but does not have permission to use SFTP");

                e.Reject();

                return;
            }

            // Bit of a hack, but we need AMPSession.UserID to pick up on our Session
            AMPSession.Current = session;

            permissions.ForEach(permission => session.Permissions.Add(permission));

            // The password is left empty here because credentials were already checked above.
            user = new FileServerUser(e.UserName, "");
            user.SetFileSystem(new SFTPFileSystemProvider(session, vfs, audit, log));

            e.Accept(user, session);
        }

        /// <summary>
        /// Audit event category used when the honeypot bans an address.
        /// </summary>
        public enum SFTPEvents
        {
            IPBan
        }

        /// <summary>
        /// Fixed request shape: always marked secure, POST, null Url, empty path, query and body.
        /// Only the remote endpoint and the two headers carry client data.
        /// </summary>
        internal class SFTPRequest : IHttpRequest
        {
            public IPEndPoint RemoteEndPoint { get; private set; }

            public bool IsSecureConnection => true;
            public Method Method => Method.POST;

            public Uri Url => null;

            public string Path => "";

            public string Query => "";

            public IReadOnlyDictionary<string, string> PathVariables { get; } = new Dictionary<string, string>();

            public IReadOnlyDictionary<string, string> Headers { get; }

            public string ContentType => "";

            public Stream Body => Stream.Null;

            public SFTPRequest(IPEndPoint remoteEndPoint, string UserAgent)
            {
                RemoteEndPoint = remoteEndPoint;

                // User-Agent carries the SSH client software identifier, and X-Forwarded-For
                // carries the client address.
                Headers = new Dictionary<string, string>
                {
                    {"User-Agent", UserAgent},
                    {"X-Forwarded-For", remoteEndPoint.Address.ToString() }
                };
            }
        }
    }
}
