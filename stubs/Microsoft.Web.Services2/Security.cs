// Stand-in for WSE 2.0's WS-Security classes, which no package registry serves. The
// UsernameToken travels as its password option says; MessageSignature only names its token and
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
        SendPlainText,
        SendHashed
    }

    public class UsernameToken
    {
        private readonly string username;
        private readonly string password;
        private readonly PasswordOption passwordOption;

        public UsernameToken(string username, string password, PasswordOption passwordOption)
        {
            this.username = username;
            this.password = password;
            this.passwordOption = passwordOption;
        }

        public string Username
        {
            get { return username; }
        }

        public string Password
        {
            get { return password; }
        }

        public PasswordOption PasswordOption
        {
            get { return passwordOption; }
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
