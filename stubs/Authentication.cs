// Stand-in for GSMyAdmin.Authentication, the panel's (AMP's) sign-in. The "Internal" provider here reads its users
// from users.json: [{ "Username": "...", "Password": "...", "Permissions": ["FileManager.*"], "TwoFactorCode": "123456" }].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using m.Http;
using ModuleShared;

namespace GSMyAdmin.Authentication
{
    public enum AuthenticationResult
    {
        Success,
        Requires2FA,
        Failure
    }

    public class AuthenticationResponse
    {
        public AuthenticationResult Result { get; set; }

        public string Reason { get; set; }

        public List<string> Permissions { get; set; }

        public IWebSession Session { get; set; }
    }

    public class UserInfo
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public List<string> Permissions { get; set; } = new List<string>();

        public string TwoFactorCode { get; set; }

        public bool IsTwoFactorEnabled => !string.IsNullOrEmpty(TwoFactorCode);
    }

    public interface IAuthenticationProvider
    {
        string ProviderName { get; }

        bool IsIPBanned(IPAddress Address);

        void BanIP(IPAddress Address);

        Task<UserInfo> GetUserInfo(string Username);

        Task<AuthenticationResponse> Authenticate(IHttpRequest Request, string Username, string Password, string Token, bool RememberMe);
    }

    public class InternalAuthenticationProvider : IAuthenticationProvider
    {
        private readonly string _usersFile;
        private readonly HashSet<IPAddress> _banned = new HashSet<IPAddress>();

        public InternalAuthenticationProvider(string UsersFile)
        {
            _usersFile = UsersFile;
        }

        public string ProviderName => "Internal";

        public bool IsIPBanned(IPAddress Address)
        {
            lock (_banned)
                return _banned.Contains(Address);
        }

        public void BanIP(IPAddress Address)
        {
            lock (_banned)
                _banned.Add(Address);
        }

        private UserInfo Find(string Username)
        {
            var users = File.Exists(_usersFile) ? JsonSerializer.Deserialize<List<UserInfo>>(File.ReadAllText(_usersFile)) : new List<UserInfo>();
            return users.FirstOrDefault(u => u.Username == Username);
        }

        public Task<UserInfo> GetUserInfo(string Username) => Task.FromResult(Find(Username));

        public Task<AuthenticationResponse> Authenticate(IHttpRequest Request, string Username, string Password, string Token, bool RememberMe)
        {
            var user = Find(Username);
            AuthenticationResponse Fail(AuthenticationResult Result, string Reason) => new AuthenticationResponse { Result = Result, Reason = Reason };
            if (user == null)
                return Task.FromResult(Fail(AuthenticationResult.Failure, "Unknown user."));
            if (user.Password != Password)
                return Task.FromResult(Fail(AuthenticationResult.Failure, "Wrong password."));
            if (user.IsTwoFactorEnabled && Token != user.TwoFactorCode)
                return Task.FromResult(Fail(AuthenticationResult.Requires2FA, "A two-factor token is required."));

            var session = new WebSession
            {
                Username = user.Username,
                Source = Request?.RemoteEndPoint?.Address.ToString(),
                Permissions = user.Permissions.ToList(),
                OriginRequest = Request
            };
            return Task.FromResult(new AuthenticationResponse { Result = AuthenticationResult.Success, Permissions = user.Permissions.ToList(), Session = session });
        }
    }
}
