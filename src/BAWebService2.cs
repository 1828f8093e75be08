/*
 * Calls the backup server's web service operations over SOAP. Each public method packs its
 * arguments, in parameter order, into an object array and passes it to Invoke under the
 * operation's message name. Methods with a result cast element 0 of what Invoke returns. Once
 * InitResponseTracking turns tracking on, each response envelope is appended to Responses.log as
 * it is read. The types at the end are the shapes these operations exchange.
 */
using System;
using System.IO;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services2;

namespace DalnoVan.WebService.BAService
{
    /// <summary>
    /// Document/literal SOAP proxy of the backup server's web service BAWebService2. Each
    /// SOAPAction is the binding namespace followed by the method's message name.
    /// </summary>
    [WebServiceBinding(Name = "BAWebService2Soap", Namespace = "http://tempuri.org/BAWebService2/")]
    public class BAWebService2 : WebServicesClientProtocol
    {
        #region Fields

        /// <summary>
        /// Folder that holds Responses.log. It is used only while trackResponses is true, so it may
        /// stay null until then.
        /// </summary>
        private string logsFolder;
        private bool trackResponses;

        #endregion

        /// <summary>
        /// Only the endpoint is set here, and response tracking stays off until
        /// InitResponseTracking is called.
        /// </summary>
        public BAWebService2(string url)
        {
            Url = url;
        }

        /// <summary>
        /// While trackResponses is set, each response envelope is appended to Responses.log in
        /// logsFolder.
        /// </summary>
        public void InitResponseTracking(string logsFolder, bool trackResponses)
        {
            this.logsFolder = logsFolder;
            this.trackResponses = trackResponses;
        }

        protected override XmlReader GetReaderForMessage(SoapClientMessage message, int bufferSize)
        {
            // The base reader is taken first so that ResponseSoapContext already describes this
            // response when its envelope is logged.
            XmlReader reader = base.GetReaderForMessage(message, bufferSize);
            if (trackResponses)
            {
                // AppendAllText creates Responses.log on first use and adds to it afterwards. A
                // null logsFolder makes Path.Combine throw ArgumentNullException, which fails the
                // call.
                File.AppendAllText(Path.Combine(logsFolder, "Responses.log"), ResponseSoapContext.Envelope.OuterXml + Environment.NewLine);
            }
            return reader;
        }

        #region Web methods

        [SoapDocumentMethod]
        public bool CheckServer(string version)
        {
            // Invoke returns the response's values with the return value first. Unboxing throws if
            // that value is missing or of another type.
            return (bool)Invoke("CheckServer", new object[] { version })[0];
        }

        [SoapDocumentMethod]
        public int AddComputer(string computerName)
        {
            return (int)Invoke("AddComputer", new object[] { computerName })[0];
        }

        [SoapDocumentMethod]
        public int ChangePassword(string oldPassword, string newPassword)
        {
            return (int)Invoke("ChangePassword", new object[] { oldPassword, newPassword })[0];
        }

        [SoapDocumentMethod]
        public string GetWebserviceVersion()
        {
            return (string)Invoke("GetWebserviceVersion", new object[0])[0];
        }

        [SoapDocumentMethod]
        public long GetRequestSize(byte[] data)
        {
            return (long)Invoke("GetRequestSize", new object[] { data })[0];
        }

        [SoapDocumentMethod]
        public string GetServerFileLocation(string userName)
        {
            return (string)Invoke("GetServerFileLocation", new object[] { userName })[0];
        }

        [SoapDocumentMethod]
        public void CreateFolder(string folderToCreate, string path, string computer)
        {
            Invoke("CreateFolder", new object[] { folderToCreate, path, computer });
        }

        [SoapDocumentMethod]
        public void UpdateRetentionInfo(RetentionRecord[] records, int retentionValue, DateTime backupDate)
        {
            Invoke("UpdateRetentionInfo", new object[] { records, retentionValue, backupDate });
        }

        [SoapDocumentMethod]
        public void AddClientLogs(string userName, string computerName, ClientLog[] logs)
        {
            Invoke("AddClientLogs", new object[] { userName, computerName, logs });
        }

        [SoapDocumentMethod]
        public ChecksumInfo GetFileChecksumCalculationResult(string sessionKey)
        {
            return (ChecksumInfo)Invoke("GetFileChecksumCalculationResult", new object[] { sessionKey })[0];
        }

        [SoapDocumentMethod]
        public ClientMessage GetClientMessage(ClientLanguageType language)
        {
            return (ClientMessage)Invoke("GetClientMessage", new object[] { language })[0];
        }

        [SoapDocumentMethod]
        public void SendEMail(string subject, string userName, string body)
        {
            Invoke("SendEMail", new object[] { subject, userName, body });
        }

        /// <summary>
        /// This overload shares the C# name SendEMail, so MessageName gives it its own operation
        /// and a SOAPAction ending in SendEMail1.
        /// </summary>
        [WebMethod(MessageName = "SendEMail1")]
        [SoapDocumentMethod]
        public void SendEMail(ResellerEmailTypes emailType, LanguageType language, string userName, string body)
        {
            // Invoke finds the method by its message name, so the name here must be SendEMail1 to
            // match the attribute.
            Invoke("SendEMail1", new object[] { emailType, language, userName, body });
        }

        [SoapDocumentMethod]
        public void SendStatusReportEMail(BackupReportInfo report, LanguageType language, string userName)
        {
            Invoke("SendStatusReportEMail", new object[] { report, language, userName });
        }

        [SoapDocumentMethod]
        public bool SendStatusReportEMail_Ex(BackupReportInfo report, LanguageType language, string userName, string[] logMessages, DateTime[] logDates)
        {
            // Like SendStatusReportEMail, but it also sends log lines with their dates. Program
            // passes the two arrays with one date for each message.
            return (bool)Invoke("SendStatusReportEMail_Ex", new object[] { report, language, userName, logMessages, logDates })[0];
        }

        [SoapDocumentMethod]
        public bool SaveStatusReportEMail(BackupReportInfo report, LanguageType language, string userName, string[] logMessages, DateTime[] logDates)
        {
            return (bool)Invoke("SaveStatusReportEMail", new object[] { report, language, userName, logMessages, logDates })[0];
        }

        #endregion
    }

    #region Data types

    /// <summary>
    /// Result of GetClientMessage. Its public fields become the response elements Language and
    /// Available.
    /// </summary>
    public class ClientMessage
    {
        public ClientLanguageType Language;
        public bool Available;
    }

    public class RetentionRecord
    {
    }

    public class ClientLog
    {
    }

    public class BackupReportInfo
    {
    }

    public class ChecksumInfo
    {
    }

    /// <summary>
    /// Languages for the mail operations. Values go out by name, so casting to ClientLanguageType
    /// by number mismatches: LanguageType.EN is 1, but ClientLanguageType 1 is NL.
    /// </summary>
    public enum LanguageType
    {
        DE, EN, ES, FR, HU, IT, NL, PL, RO, RU, PT, DA, TR, JA, PTBR, VI
    }

    /// <summary>
    /// Languages for GetClientMessage. Unlike LanguageType, it has EN_UK instead of EN and no HU.
    /// </summary>
    public enum ClientLanguageType
    {
        EN_UK, NL, ES, FR, DE, IT, PL, DA, PT, RO, RU, JA, TR, PTBR, VI
    }

    public enum ResellerEmailTypes
    {
        CREMail
    }

    #endregion
}
