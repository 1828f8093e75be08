// Stand-in for WSE 2.0's WS-Security classes, which no package registry serves. The
// UsernameToken's password travels as a digest; MessageSignature only names its token and
// signs nothing.
using System.Collections.Generic;
using Microsoft.Web.Services2.Security.Tokens;
using Microsoft.Web.Services2.Security.Utility;

namespace Microsoft.Web.Services2.Security
{
    /// <summary>
    /// The wsse:Security header of a request.
    /// </summary>
    public class SecurityHeader
    {
        private readonly List<UsernameToken> tokens = new List<UsernameToken>();
        private readonly List<MessageSignature> elements = new List<MessageSignature>();
        private readonly Timestamp timestamp = new Timestamp();

        public List<UsernameToken> Tokens
        {
            get { return tokens; }
        }

        public List<MessageSignature> Elements
        {
            get { return elements; }
        }

        public Timestamp Timestamp
        {
            get { return timestamp; }
        }
    }

    public class MessageSignature
    {
        private readonly UsernameToken token;

        public MessageSignature(UsernameToken token)
        {
            this.token = token;
        }
    }
}

namespace Microsoft.Web.Services2.Security.Tokens
{
    public enum PasswordOption
    {
        SendHashed
    }

    public class UsernameToken
    {
        private readonly string username;
        private readonly string password;

        /// <summary>
        /// This stub ignores passwordOption, and WebServicesClientProtocol always sends a digest,
        /// whereas in WSE the option decides whether the password goes plain, hashed or not at all.
        /// </summary>
        public UsernameToken(string username, string password, PasswordOption passwordOption)
        {
            this.username = username;
            this.password = password;
        }

        public string Username
        {
            get { return username; }
        }

        public string Password
        {
            get { return password; }
        }
    }
}

namespace Microsoft.Web.Services2.Security.Utility
{
    public class Timestamp
    {
        public int TtlInSeconds { get; set; }
    }
}
