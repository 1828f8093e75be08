/*
 * Keeps one process-wide proxy to the backup web service, built from the user name, password,
 * timeout, URL and response-tracking settings that InitCommunicationService stores in static
 * fields; that call must run before Instance or Service return anything but null. Every read of
 * Service first checks the system default proxy and swaps it onto the shared proxy, and
 * ConfigureService signs requests with a UsernameToken whose signature replaces any earlier one.
 * Sign-in, computer registration and password change each build their own short-lived proxy, so
 * they leave the shared proxy and stored credentials untouched. The rest moves file blocks as DIME
 * attachments, compares server versions and estimates bandwidth.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DalnoVan.Logging;
using DalnoVan.Logging.EventLogging;
using DalnoVan.WebService.BAService;
using DalnoVan.Diagnostics.Interfaces;
using DalnoVan.Diagnostics;
using DalnoVan.Known.Objects;
using DalnoVan.Resources.Constants.Language;
using System.Windows.Forms;
using Microsoft.Web.Services2.Attachments;
using System.IO;
using Microsoft.Web.Services2.Security;
using Microsoft.Web.Services2.Security.Tokens;
using Microsoft.Web.Services2;
using System.Net;
using Microsoft.Web.Services2.Messaging;
using Microsoft.Web.Services2.Security.Utility;
using DalnoVan.Utils.Text;

namespace DalnoVan.Service.Communication
{
    public class CommunicationService
    {
        /// <summary>
        /// Shown in diagnostic argument lists wherever a password would appear, so the plain text
        /// is not reported.
        /// </summary>
        private const string HiddenPassword = "*****";

        /// <summary>
        /// Set only by InitCommunicationService; null until then.
        /// </summary>
        private static CommunicationService instance;

        /// <summary>
        /// The shared proxy, replaced by the constructor, RestartService and RefreshService(string,
        /// string); its object is also the monitor that TryRefreshProxy and ConfigureService lock
        /// on.
        /// </summary>
        private static BAWebService2 service;
        private static string userName;
        /// <summary>
        /// Read each time a token is built for the shared proxy; SetNewPassword changes it without
        /// re-signing.
        /// </summary>
        private static string userPassword;
        private static int timeOut;
        private static string serverUrl;
        private static string logsFolder;
        private static bool trackResponses;

        public static CommunicationService Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Returns null without a proxy check while no proxy has been created.
        /// </summary>
        public static BAWebService2 Service
        {
            get
            {
                if (service != null)
                {
                    Instance.TryRefreshProxy();
                }
                return service;
            }
        }

        /// <summary>
        /// Failures are reported to diagnostics and not rethrown, so InitCommunicationService still
        /// publishes the instance even when the proxy could not be set up.
        /// </summary>
        private CommunicationService()
        {
            try
            {
                if (service != null)
                    service.Dispose();
                service = new BAWebService2(serverUrl);
                service.InitResponseTracking(logsFolder, trackResponses);
                // Forced so the new proxy always gets a token, provided RefreshService's user-name
                // and server-version checks pass.
                RefreshService(true);
            }
            catch (Exception ex)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[] { serverUrl },
                        "Thread name: " + Thread.CurrentThread.Name,
                        ex.ToString(), ex.StackTrace);
            }
        }

        public static void InitCommunicationService(string userName, string password, int timeOut, string url, string logsFolder, bool trackResponses)
        {
            CommunicationService.userName = userName;
            CommunicationService.userPassword = password;
            CommunicationService.timeOut = timeOut;
            CommunicationService.logsFolder = logsFolder;
            CommunicationService.trackResponses = trackResponses;
            CommunicationService.serverUrl = url;

            // Runs before the constructor because RefreshService reads
            // ServerService.Instance.Version.
            ServerService.InitServerService(url);
            instance = new CommunicationService();
        }

        public static bool IsServerAbove(int[] serverVersionToCheck)
        {
            Version version = new Version(serverVersionToCheck[0], serverVersionToCheck[1], serverVersionToCheck[2],
                serverVersionToCheck[3]);
            return version < ServerService.Instance.Version;
        }

        /// <summary>
        /// Inclusive form; System.Version ranks a missing build or revision below zero, so a server
        /// version of just 4.0 is not at or above 4.0.0.0.
        /// </summary>
        public static bool IsServerAboveOrEqual(int[] serverVersionToCheck)
        {
            Version version = new Version(serverVersionToCheck[0], serverVersionToCheck[1], serverVersionToCheck[2],
                serverVersionToCheck[3]);
            return ServerService.Instance.Version >= version;
        }

        /// <summary>
        /// Null stands for both "no proxy" and "proxy without address", so two direct connections
        /// compare as equal.
        /// </summary>
        private string GetProxyUri(WebProxy proxy)
        {
            string proxyUri = null;
            if (proxy != null && proxy.Address != null)
                proxyUri = proxy.Address.AbsoluteUri;
            return proxyUri;
        }

        /// <summary>
        /// Best effort: it waits at most two seconds for the lock and swallows every exception, so
        /// on any problem the caller keeps the proxy already in place.
        /// </summary>
        public void TryRefreshProxy()
        {
            bool isLocked = false;
            try
            {

                WebProxy serviceProxy = service.Proxy as WebProxy;
                WebProxy currentProxy = WebProxy.GetDefaultProxy();

                string serviceProxyUri = GetProxyUri(serviceProxy);
                string currentProxyUri = GetProxyUri(currentProxy);

                // A null default proxy changes nothing, and equal addresses skip the lock
                // entirely.
                if ((currentProxy != null) && (serviceProxyUri != currentProxyUri))
                {
                    isLocked = Monitor.TryEnter(service, TimeSpan.FromSeconds(2));
                    if (isLocked)
                    {
                        if (currentProxy.Address != null)
                        {
                            CredentialCache cache = new CredentialCache();
                            // The cast throws if the default credentials are not a
                            // NetworkCredential; the catch below then leaves the old proxy in
                            // place.
                            NetworkCredential defaultCredentials = (NetworkCredential)CredentialCache.DefaultCredentials;
                            // Registers the current user's credentials for NTLM at the proxy
                            // address only.
                            cache.Add(currentProxy.Address, "NTLM", defaultCredentials);
                            currentProxy.Credentials = cache;

                        }
                        service.Proxy = currentProxy;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Exit only when TryEnter succeeded; exiting an unowned monitor would throw.
                if (isLocked)
                    Monitor.Exit(service);
            }
        }
        /// <summary>
        /// Replaces the shared proxy and re-signs it with the stored credentials; errors are
        /// reported and swallowed.
        /// </summary>
        public void RestartService()
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[0], string.Empty);

            try
            {
                if (service != null)
                    service.Dispose();
                service = new BAWebService2(serverUrl);
                RefreshService(true);
            }
            catch (Exception ex)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[0], string.Empty,
                    ex.ToString(), ex.StackTrace);
            }
        }

        public void SetNewPassword(string newPassword)
        {
            // Takes effect only on the next token build, such as RefreshService(true) or
            // RestartService.
            userPassword = newPassword;
        }

        /// <summary>
        /// Signs any proxy the caller supplies with the given credentials; the shared proxy is not
        /// touched.
        /// </summary>
        public void FillService(BAWebService2 webService, string username, string password)
        {
            UsernameToken token = CreateToken(username, password);
            ConfigureService(webService, token);
        }

        /// <summary>
        /// Returns false without signing when no user name is stored or the server is older than
        /// 4.0 (a 3.9 server gives false); otherwise returns true whether or not a token was added.
        /// </summary>
        public bool RefreshService(bool force)
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[] { force }, string.Empty);

            if (string.IsNullOrEmpty(userName))
            {
                return false;
            }

            if (ServerService.Instance.Version < new Version(4, 0))
            {
                return false;
            }

            // Without force, a proxy that already carries a token keeps it.
            if (force || service.RequestSoapContext.Security.Tokens.Count == 0)
            {
                UsernameToken token = CreateToken(userName, userPassword);
                ConfigureService(service, token );
            }
            
            return true;
        }

        /// <summary>
        /// Builds a new shared proxy signed with these credentials rather than the stored ones;
        /// userName and userPassword stay unchanged, so a later RefreshService(true) signs with the
        /// stored pair again.
        /// </summary>
        public bool RefreshService( string username, string password)
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[] { username, HiddenPassword }, "");

            service = new BAWebService2(serverUrl);

            UsernameToken token = CreateToken(username, password);
            ConfigureService(service, token);
            return true;
        }

        /// <summary>
        /// Times ten round trips that each send a 30000-byte buffer and averages size per
        /// millisecond; for example 40000 units in 20 ms gives 2000 for that round.
        /// </summary>
        public static float GetBandwidth()
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[0], "");

            float bandWidth = 0;

            for (int i = 0; i < 10; i++)
            {
                long startTime = Environment.TickCount;

                // Goes through the Service getter, so each round may also swap the proxy first.
                long requestSize = Service.GetRequestSize(new byte[30000]);
                long endTime = Environment.TickCount;
                // Adds the response envelope length in characters to the size the server returned
                // for the request.
                requestSize += Service.ResponseSoapContext.Envelope.OuterXml.Length;

                // Math.Max keeps the divisor at least 1 when TickCount has not advanced between
                // the two reads.
                bandWidth += requestSize / (float)Math.Max(1, endTime - startTime);
            }

            return bandWidth / 10;
        }

        public static string GetServerFileLocation()
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[0], "");

            return Service.GetServerFileLocation(userName);
        }

        /// <summary>
        /// Issues the same request as GetServerFileLocation, with the stored user name.
        /// </summary>
        public static string GetServerFileLocationTemp()
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[0], "");

            return Service.GetServerFileLocation(userName);
        }

        /// <summary>
        /// Static so the throwaway proxies in the sign-in methods can use it; locks the proxy so it
        /// does not interleave with TryRefreshProxy.
        /// </summary>
        public static void ConfigureService(BAWebService2 service, UsernameToken token)
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[] { service.ToString(), token.ToString() }, "");
            lock (service)
            {
                service.Timeout = timeOut;

         
                    //Clean previous token
                    if (service.RequestSoapContext.Security.Tokens.Count > 0)
                    {
                        // Elements are cleared together with tokens because the old
                        // MessageSignature refers to the token being removed.
                        service.RequestSoapContext.Security.Tokens.Clear();
                        service.RequestSoapContext.Security.Elements.Clear();
                    }

                // Sign the SOAP request with chosen token.
                    service.RequestSoapContext.Security.Tokens.Add(token);
                    // Leaves exactly one token and one signature over it on the request context.
                    service.RequestSoapContext.Security.Elements.Add(new MessageSignature(token));
                    service.RequestSoapContext.Security.Timestamp.TtlInSeconds = -1;
            }
        }

        /// <summary>
        /// Null block data yields an empty attachment rather than an exception; the attachment ID
        /// is HashString of the block's full name.
        /// </summary>
        public void CreateDIMEAttachemntFromBlockData(FileBlock block)
        {
            // Create a memory stream as attachment stream
            MemoryStream attachmentStream = new MemoryStream();
            if (block.Data == null)
            {
                attachmentStream.Write(new byte[0], 0, 0);
            }
            else
            {
                attachmentStream.Write(block.Data, 0, block.Data.Length);
            }
            Attachment fileAttachment = new Attachment(HashString(block.fullName), "dummy", attachmentStream);

            // Cleared so that only this block travels with the next call on the shared proxy.
            service.RequestSoapContext.Attachments.Clear();

            service.RequestSoapContext.Attachments.Add(fileAttachment);
            if (service.RequestSoapContext.Attachments.Count != 1)
            {
                LoggerService.LogWarning("Attachments count is " + service.RequestSoapContext.Attachments.Count +
                    ". Must be one attachment. Need to rebackup " + block.fullName);
            }
        }

        /// <summary>
        /// A djb2-style hash (hash times 33, XOR each char) in 64 bits that wrap, cut to a signed
        /// int; "a" gives 5381*33 = 177573, XOR 97 = "177604", an empty string gives "5381", and
        /// results may be negative.
        /// </summary>
        private string HashString(string str)
        {
            ulong hash = 5381;

            // Get a reference to the string's character array via the System.String
            // class's indexer property
            for (int index = 0; index < str.Length; index++)
            {
                int c = str[index];
                hash = ((hash << 5) + hash) ^ (uint)c;
            }
            return ((int)hash).ToString();
        }

        /// <summary>
        /// Adds a checksum block (".cs") and a source block (".src") to the caller's collection,
        /// each keyed by the hash of currentPath, a backslash and the block name; null Data in
        /// either block throws here.
        /// </summary>
        public void CreateDIMEAttachemntForBatchFile(string currentPath, FileBlock checksumblock, FileBlock sourceBlock, AttachmentCollection atts)
        {
            // Create a memory stream as attachment stream
            MemoryStream attachmentStreamChecksum = new MemoryStream();
            attachmentStreamChecksum.Write(checksumblock.Data, 0, checksumblock.Data.Length);
            string checksumFileName = currentPath + "\\" + checksumblock.fullName;
            Attachment fileAttachmentChecksum = new Attachment(HashString(checksumFileName), ".cs", attachmentStreamChecksum);

            atts.Add(fileAttachmentChecksum);

            MemoryStream attachmentStreamSource = new MemoryStream();
            attachmentStreamSource.Write(sourceBlock.Data, 0, sourceBlock.Data.Length);
            string fileNameSource = string.Format("{0}\\{1}", currentPath, sourceBlock.fullName);
            Attachment fileAttachmentSource = new Attachment(HashString(fileNameSource), ".src", attachmentStreamSource);
            

            try
            {
                atts.Add(fileAttachmentSource);
            }
            catch
            {
                // Removes the checksum attachment so a failed add never leaves it in the
                // collection without its source.
                atts.Remove(fileAttachmentChecksum);
                throw;
            }
        }

        /// <summary>
        /// The key is the Guid's default string form; a missing attachment is logged and thrown,
        /// and a found one is removed, so a second read of the same tag throws.
        /// </summary>
        public byte[] GetDIMEAttachemntFromBatchFile(Guid tag)
        {
           
            string sTag = tag.ToString();
            if (!service.ResponseSoapContext.Attachments.Contains(sTag))
            {
                string error = string.Format("Attachments count is {0}. Attachment with tag '{1}' is missing.",
                    service.ResponseSoapContext.Attachments.Count, sTag);
                LoggerService.LogWarning(error);
                throw new Exception(error);
            }
            Attachment att = service.ResponseSoapContext.Attachments[sTag];
            byte[] buffer = new byte[att.Stream.Length];
            att.Stream.Read(buffer, 0, (int)att.Stream.Length);
            service.ResponseSoapContext.Attachments.Remove(sTag);
            return buffer;
        }
        #region Sign in

        internal static UsernameToken CreateToken(string userName, string password)
        {
            // SendHashed sends a password digest instead of the plain password.
            return new UsernameToken(userName, password, PasswordOption.SendHashed);
        }

        /// <summary>
        /// Signs in to the server.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The password.</param>
        /// <param name="exception">The raised exception, if occurred.</param>
        /// <returns>Returns true if the sign in was successful.</returns>
        public static bool TrySignIn(string userName, string password, out Exception exception)
        {
            return TrySignIn(userName, password, true, out exception);
        }


        /// <summary>
        /// Signs in to the server.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The password.</param>
        /// <param name="logFail">if set to <c>true</c>, will log signin error into event log.</param>
        /// <param name="exception">The raised exception, if occurred.</param>
        public static bool TrySignIn(string userName, string password, bool logFail, out Exception exception)
        {
            return TrySignIn(userName, password, logFail, out exception, DiagnosticsService.GetDiagnosticsService());
        }

        /// <summary>
        /// Uses its own proxy, so a failed attempt leaves the shared proxy and stored credentials
        /// as they were; token setup runs outside the try, so its exceptions reach the caller.
        /// </summary>
        public static bool TrySignIn(string userName, string password, bool logFail, out Exception exception, DiagnosticsService dia)
        {
            exception = null;
            bool success;

            BAWebService2 service = new BAWebService2(serverUrl);

            UsernameToken token = CreateToken(userName, password);
            ConfigureService(service, token);

            try

            {
                // The result is whatever the server's CheckServer answers for this application's
                // product version.
                success = service.CheckServer(Application.ProductVersion);
            }
            catch (Exception ex)
            {
                dia.ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[] { userName, HiddenPassword, logFail, "out Exception exception" }, "", ex.ToString(), ex.StackTrace);

                // Records endpoint address, port and host to help trace why the connection failed.
                dia.Log(DiagnosticLevel.Activities, "Service - " + ((Microsoft.Web.Services2.Xml.OpenAttributeUriElement)(service.Destination.Address)).Value);
                dia.Log(DiagnosticLevel.Activities, "Port - " + service.Destination.TransportAddress.Port);
                dia.Log(DiagnosticLevel.Activities, "Host - " + service.Destination.TransportAddress.Host);

                exception = ex;

                // TryChangePassword passes false here so its verification sign-in writes no event
                // log entry.
                if (logFail)
                    EventLogWriter.WriteError(ResourceStrings.GetString("SIGN_IN_FAILED"), ex, LogAction.CommunicationWithServer, LogType.NetworkLog);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Registers the computer.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="computer">The computer.</param>
        /// <param name="error">The error.</param>
        public static bool TryRegisterComputer(string userName, string password, string computer, ref string error)
        {
            // Success means AddComputer returned anything but 0, negatives included; error is
            // assigned only on failure, so on success the caller's value is kept.
            DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[] { userName, HiddenPassword, computer, "ref out error" }, "");
            bool success = false;

            BAWebService2 service = new BAWebService2(serverUrl);
            UsernameToken token = CreateToken(userName, password);
            ConfigureService(service, token);

            try
            {
                int registrationResult = service.AddComputer(computer);

                switch (registrationResult)
                {
                    case 0:
                        error = MessageFormat.DoFormat(ResourceStrings.GetString("ADD_COMPUTER_FAILED"), computer);
                        success = false;
                        break;

                    default:
                        success = true;
                        break;
                }


            }
            catch (Exception ex)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[] { userName, HiddenPassword, computer, "ref out error" }, "", ex.ToString(), ex.StackTrace);

                error = MessageFormat.DoFormat(ResourceStrings.GetString("ADD_COMPUTER_FAILED"), computer);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// True only when the server returns exactly 1 and a fresh sign-in with the new password
        /// succeeds; the stored password is left as is, SetNewPassword being a separate call.
        /// </summary>
        public static bool TryChangePassword(string UserName, string Password, string NewPassword)
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[] { UserName, HiddenPassword, HiddenPassword }, "");
            bool success = false;

            BAWebService2 service = new BAWebService2(serverUrl);
            UsernameToken token = CreateToken(UserName, Password);
            ConfigureService(service, token);

            try
            {
                if (service.ChangePassword(Password, NewPassword) == 1)
                {
                    Exception exception;
                    if (TrySignIn(UserName, NewPassword, false, out exception))
                        success = true;
                }

            }
            catch (Exception ex)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Activities, new object[] { UserName, HiddenPassword, HiddenPassword }, "", ex.ToString(), ex.StackTrace);

                success = false;
            }

            return success;
        }
        #endregion
    }
}
