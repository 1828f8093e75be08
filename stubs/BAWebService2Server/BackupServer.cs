// Stand-in for the backup server's SOAP web service BAWebService2, which cannot be had here: an
// HttpListener answering the proxy's document/literal calls from the accounts, computers,
// storage folder, attachments and journal it keeps. It is no real backup server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace BAWebService2Server
{
    /// <summary>
    /// Serves BAWebService2 on one HttpListener prefix until disposed.
    /// </summary>
    public class BackupServer : IDisposable
    {
        #region Fields

        private const string ServiceNamespace = "http://tempuri.org/BAWebService2/";
        private const string SecurityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string UtilityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string AttachmentsNamespace = "http://tempuri.org/Attachments/";

        private readonly HttpListener listener = new HttpListener();
        private readonly Version version;
        private readonly string storageFolder;
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, List<string>> computers = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, byte[]> attachments = new Dictionary<string, byte[]>();
        private readonly List<string> journal = new List<string>();
        private string lastRequest;

        #endregion

        /// <param name="accounts">Accounts as user:password.</param>
        public BackupServer(string prefix, string version, string storageFolder, params string[] accounts)
        {
            this.version = new Version(version);
            this.storageFolder = storageFolder;
            foreach (string account in accounts)
            {
                int colon = account.IndexOf(':');
                passwords[account.Substring(0, colon)] = account.Substring(colon + 1);
            }
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("BAWebService2Server.exe <prefix> <version> <storageFolder> user:password...");
                return;
            }
            new BackupServer(args[0], args[1], args[2], args.Skip(3).ToArray());
            Console.WriteLine("BAWebService2 " + args[1] + " listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// One line for each call received: the caller, the call and what it carried.
        /// </summary>
        public string[] Journal
        {
            get
            {
                lock (journal)
                {
                    return journal.ToArray();
                }
            }
        }

        /// <summary>
        /// The envelope of the last call received.
        /// </summary>
        public string LastRequest
        {
            get { return lastRequest; }
        }

        /// <summary>
        /// The attachments received, by id.
        /// </summary>
        public byte[] GetAttachment(string id)
        {
            lock (attachments)
            {
                return attachments.ContainsKey(id) ? attachments[id] : null;
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        #region Private Methods

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            MemoryStream request = new MemoryStream();
            context.Request.InputStream.CopyTo(request);
            XmlDocument envelope = new XmlDocument();
            lastRequest = Encoding.UTF8.GetString(request.ToArray());
            envelope.LoadXml(lastRequest);
            string action = (context.Request.Headers["SOAPAction"] ?? string.Empty).Trim('"');
            string method = action.Substring(action.LastIndexOf('/') + 1);
            XmlElement call = (XmlElement)envelope.GetElementsByTagName(method, ServiceNamespace)[0];
            XmlElement token = (XmlElement)envelope.GetElementsByTagName("UsernameToken", SecurityNamespace)[0];
            string caller = token == null ? null : token["Username", SecurityNamespace].InnerText;
            XmlElement attachmentsHeader = (XmlElement)envelope.GetElementsByTagName("Attachments", AttachmentsNamespace)[0];

            string header = string.Empty;
            string body;
            try
            {
                if (call == null || (method == "SendStatusReportEMail_Ex" && version < new Version(4, 0)))
                {
                    throw new InvalidOperationException("Server did not recognize the value of HTTP Header SOAPAction: " + action + ".");
                }
                string password;
                if (version >= new Version(4, 0) && (caller == null || !passwords.TryGetValue(caller, out password)
                    || !Authenticates(token, password)))
                {
                    throw new SecurityException("The security token could not be authenticated.");
                }
                if (attachmentsHeader != null)
                {
                    // Attachments are kept by id and sent back with the response.
                    foreach (XmlElement attachment in attachmentsHeader.ChildNodes)
                    {
                        lock (attachments)
                        {
                            attachments[attachment.GetAttribute("Id")] = Convert.FromBase64String(attachment.InnerText);
                        }
                    }
                    header = "<soap:Header>" + attachmentsHeader.OuterXml + "</soap:Header>";
                }
                string result = Call(method, caller, call, request.Length);
                body = "<" + method + "Response xmlns=\"" + ServiceNamespace + "\">"
                    + (result == null ? string.Empty : "<" + method + "Result>" + result + "</" + method + "Result>")
                    + "</" + method + "Response>";
                context.Response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                Record(caller, method + " refused: " + ex.Message);
                body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>";
                context.Response.StatusCode = 500;
            }
            byte[] response = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                + header + "<soap:Body>" + body + "</soap:Body></soap:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = response.Length;
            context.Response.OutputStream.Write(response, 0, response.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Carries out one call and returns the content of its result element, or null for none.
        /// </summary>
        private string Call(string method, string caller, XmlElement call, long requestLength)
        {
            Func<string, string> arg = name => call[name, ServiceNamespace] == null ? null : call[name, ServiceNamespace].InnerText;
            Func<string, int> count = name => call[name, ServiceNamespace] == null ? 0 : call[name, ServiceNamespace].ChildNodes.Count;
            switch (method)
            {
                case "CheckServer":
                    Record(caller, method + " " + arg("version"));
                    return "true";
                case "GetWebserviceVersion":
                    Record(caller, method);
                    return version.ToString();
                case "ChangePassword":
                    string password;
                    bool changed = caller != null && passwords.TryGetValue(caller, out password) && password == arg("oldPassword");
                    if (changed)
                    {
                        passwords[caller] = arg("newPassword");
                    }
                    Record(caller, method + (changed ? " done" : " refused"));
                    return changed ? "1" : "0";
                case "AddComputer":
                    string computer = arg("computerName");
                    List<string> owned;
                    if (!computers.TryGetValue(caller ?? string.Empty, out owned))
                    {
                        computers[caller ?? string.Empty] = owned = new List<string>();
                    }
                    bool added = !string.IsNullOrEmpty(computer) && !owned.Contains(computer);
                    if (added)
                    {
                        owned.Add(computer);
                    }
                    Record(caller, method + " " + computer + (added ? " registered" : " refused"));
                    return added ? owned.Count.ToString() : "0";
                case "GetRequestSize":
                    Record(caller, method);
                    return requestLength.ToString();
                case "GetServerFileLocation":
                    Record(caller, method + " " + arg("userName"));
                    return SecurityElement.Escape(Path.Combine(storageFolder, arg("userName")));
                case "CreateFolder":
                    string folder = Path.Combine(storageFolder, caller, arg("computer"), arg("path"), arg("folderToCreate"));
                    Directory.CreateDirectory(folder);
                    Record(caller, method + " " + folder);
                    return null;
                case "GetClientMessage":
                    Record(caller, method + " " + arg("language"));
                    return "<Language>" + arg("language") + "</Language><Available>true</Available>";
                case "SendEMail":
                case "SendEMail1":
                    if (!passwords.ContainsKey(arg("userName")))
                    {
                        throw new ArgumentException("Unknown user " + arg("userName") + ".");
                    }
                    Record(caller, "mail to " + arg("userName") + ": " + (arg("subject") ?? arg("emailType") + " " + arg("language")) + " " + arg("body"));
                    return null;
                case "SendStatusReportEMail":
                case "SendStatusReportEMail_Ex":
                    Record(caller, "report mail to " + arg("userName") + " in " + arg("language") + " with " + count("logMessages") + " log lines");
                    return "true";
                case "SaveStatusReportEMail":
                    Record(caller, "saved report of " + arg("userName") + " in " + arg("language") + " with " + count("logMessages") + " log lines");
                    return "true";
                case "UpdateRetentionInfo":
                    Record(caller, method + " " + count("records") + " records, " + arg("retentionValue") + " for " + arg("backupDate"));
                    return null;
                case "AddClientLogs":
                    Record(caller, method + " " + count("logs") + " logs of " + arg("userName") + " on " + arg("computerName"));
                    return null;
                case "GetFileChecksumCalculationResult":
                    Record(caller, method + " " + arg("sessionKey"));
                    lock (attachments)
                    {
                        return attachments.ContainsKey(arg("sessionKey")) ? string.Empty : null;
                    }
                default:
                    throw new InvalidOperationException("Server did not recognize the value of HTTP Header SOAPAction: " + method + ".");
            }
        }

        /// <summary>
        /// Checks the token's password digest: Base64(SHA-1(nonce + created + password)).
        /// </summary>
        private static bool Authenticates(XmlElement token, string password)
        {
            XmlElement sent = token["Password", SecurityNamespace];
            byte[] nonce = Convert.FromBase64String(token["Nonce", SecurityNamespace].InnerText);
            byte[] text = Encoding.UTF8.GetBytes(token["Created", UtilityNamespace].InnerText + password);
            using (SHA1 sha1 = SHA1.Create())
            {
                return sent.InnerText == Convert.ToBase64String(sha1.ComputeHash(nonce.Concat(text).ToArray()));
            }
        }

        private void Record(string caller, string line)
        {
            line = (caller ?? "(no token)") + ": " + line;
            Console.WriteLine(line);
            lock (journal)
            {
                journal.Add(line);
            }
        }

        #endregion
    }
}
