/*
 * Sends account, key and status-report e-mails through the BAWebService2 SOAP proxy, and logs a
 * warning instead of throwing when a send fails. InitService must run first: it stores the
 * timeout, default credentials, service URL and a language string in static fields, and builds the
 * language lookup that the status-report sends read. Each send builds a new proxy, attaches a user
 * token through SetWSEToken, applies the stored timeout and calls one service operation.
 * Status-report operations go through RetryProcessHelper. The threaded overloads find the
 * protected send methods by name through reflection and hand them to ThreadCaller with a parameter
 * array.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalnoVan.WebService.BAService;
using Microsoft.Web.Services2.Security.Tokens;
using DalnoVan.Utils.System;
using System.Net;
using DalnoVan.Diagnostics.Interfaces;
using DalnoVan.Logging;
using DalnoVan.Logging.EventLogging;
using DalnoVan.Known.Objects;
using DalnoVan.Resources.Constants.Language;
using DalnoVan.Known.Objects.Framework;

namespace DalnoVan.Service.Communication
{
    public class EMailService
    {
        #region Fields
        /// <summary>
        /// Holds the name of the ClientLanguageType that GetClientMessage returned, for example
        /// "EN_UK". GetLanguageType() looks this name up in languageMapStringToEnum.
        /// </summary>
        private static string languageValue;
        private static string userNameValue;
        private static string passwordValue;
        /// <summary>
        /// Applied to each proxy's Timeout before its call. It stays 0 until InitService runs.
        /// </summary>
        private static int timeoutValue;
        private static string urlValue;
        #endregion

        #region Events

        public static event DalnoVan.Known.Objects.Framework.Action PasswordByEMailSent;
        public static event DalnoVan.Known.Objects.Framework.Action KeyByEMailSent;
        
        #endregion

        #region Methods

        /// <summary>
        /// Must be called before any send that reads these fields. The language is resolved through
        /// GetClientMessage, so a failing server lookup still leaves a value here, EN_UK.
        /// </summary>
        public static void InitService(string language, int timeout, string userName, string password, string url)
        {
            // Stores the enum name rather than the argument. With the fallback message this is
            // "EN_UK", which is not a key of the language map, so GetLanguageType() then returns
            // EN.
            languageValue = GetClientMessage(language).Language.ToString();
            timeoutValue = timeout;
            userNameValue = userName;
            passwordValue = password;
            urlValue = url;
            // The map is rebuilt on every call, so a repeated InitService replaces it. Before the
            // first call the map is null.
            InitializeLanguageMapStringToEnum();
        }


        /// <summary>
        /// Maps upper-case codes such as "DE" or "PTBR" to the language used for report mail
        /// templates.
        /// </summary>
        private static Dictionary<string, LanguageType> languageMapStringToEnum;
        private static void InitializeLanguageMapStringToEnum()
        {
            languageMapStringToEnum = new Dictionary<string, LanguageType>();
            languageMapStringToEnum.Add("DE", LanguageType.DE);
            languageMapStringToEnum.Add("EN", LanguageType.EN);
            languageMapStringToEnum.Add("ES", LanguageType.ES);
            languageMapStringToEnum.Add("FR", LanguageType.FR);
            languageMapStringToEnum.Add("HU", LanguageType.HU);
            languageMapStringToEnum.Add("IT", LanguageType.IT);
            languageMapStringToEnum.Add("NL", LanguageType.NL);
            languageMapStringToEnum.Add("PL", LanguageType.PL);
            languageMapStringToEnum.Add("RO", LanguageType.RO);
            languageMapStringToEnum.Add("RU", LanguageType.RU);
            languageMapStringToEnum.Add("PT", LanguageType.PT);
            languageMapStringToEnum.Add("DA", LanguageType.DA);
            languageMapStringToEnum.Add("TR", LanguageType.TR);
            languageMapStringToEnum.Add("JA", LanguageType.JA);
            languageMapStringToEnum.Add("PTBR", LanguageType.PTBR);
            languageMapStringToEnum.Add("VI", LanguageType.VI);
        }

        /// <summary>
        /// Asks the server which client language to use for a language code. Any exception yields a
        /// local message with EN_UK and Available set to true.
        /// </summary>
        public static ClientMessage GetClientMessage(string language)
        {
            try
            {
                return CommunicationService.Service.GetClientMessage(GetLanguageType(language));
            }
            catch (Exception)
            {
                ClientMessage message = new ClientMessage();
                message.Language = ClientLanguageType.EN_UK;
                message.Available = true;
                return message;
            }
        }

        /// <summary>
        /// Translates a code to ClientLanguageType. Codes are matched exactly, so "nl" or "HU"
        /// reach the default and give EN_UK. Danish is selected by "DK", not "DA".
        /// </summary>
        public static ClientLanguageType GetLanguageType(string language)
        {
            switch (language)
            {
                case "NL":
                    return ClientLanguageType.NL;
                case "ES":
                    return ClientLanguageType.ES;
                case "FR":
                    return ClientLanguageType.FR;
                case "DE":
                    return ClientLanguageType.DE;
                case "IT":
                    return ClientLanguageType.IT;
                case "PL":
                    return ClientLanguageType.PL;
                case "DK":
                    return ClientLanguageType.DA;
                case "PT":
                    return ClientLanguageType.PT;
                case "RO":
                    return ClientLanguageType.RO;
                case "RU":
                    return ClientLanguageType.RU;
                case "JA":
                    return ClientLanguageType.JA;
                case "TR":
                    return ClientLanguageType.TR;
                case "PTBR":
                    return ClientLanguageType.PTBR;
                case "VI":
                    return ClientLanguageType.VI;
                case "UK":
                case "EN":
                  return ClientLanguageType.EN_UK;
                default:
                    return ClientLanguageType.EN_UK;
            }
        }

        /// <summary>
        /// Asks the service to send the ForgotPassword mail for userName, using the Installer
        /// account and the given URL instead of the stored one. The event fires only when SendEMail
        /// returns without throwing. A failure is logged and swallowed, so callers learn of success
        /// only through PasswordByEMailSent.
        /// </summary>
        public static void SendPasswordByEmail(string userName, string serviceUrl)
        {
            BAWebService2 service = new BAWebService2(serviceUrl);
            // Token setup happens outside the try block, so an exception from it reaches the
            // caller instead of being logged.
            SetWSEToken(service, "Installer", "SERVICE_PASSWORD_PLACEHOLDER");

            try
            {
                service.Timeout = timeoutValue;
                service.SendEMail("ForgotPassword", userName, string.Empty);
                RaisePasswordByEMailSentEvent();
          }
            catch (Exception ex)
            {
                SendMailWarning(ex);
            }
        }

        /// <summary>
        /// Logs the failure as a warning in the e-mail category with a localized message. Every
        /// send path routes its exceptions here, so they are not rethrown to callers.
        /// </summary>
        private static void SendMailWarning(Exception ex)
        {
            EventLogWriter.WriteWarning(ResourceStrings.GetString("EMAIL_SEND_FAILED"), ex, LogAction.EMail, LogType.EMail);
        }

        /// <summary>
        /// Follows the same pattern as SendPasswordByEmail, but sends the CREMail reseller template
        /// in the language from GetLanguageType(), which reads state set by InitService.
        /// </summary>
        public static void SendKeyByEmail(string userName, string url)
        {
            BAWebService2 service = new BAWebService2(url);
            SetWSEToken(service, "Installer", "SERVICE_PASSWORD_PLACEHOLDER");

            try
            {
                service.Timeout = timeoutValue;
                service.SendEMail(ResellerEmailTypes.CREMail, GetLanguageType(), userName, string.Empty);
                RaiseKeyByEMailSentEvent();
            }
            catch (Exception ex)
            {
                SendMailWarning(ex);
            }
        }


        /// <summary>
        /// Reached through SendEmailThreaded(subject, body). It uses the credentials stored by
        /// InitService both for the token and as the mail's user.
        /// </summary>
        protected static void SendEmail(string subject, string body)
        {
            SendEmail2(subject, userNameValue, passwordValue, body);
        }

        /// <summary>
        /// When sendMail is true, mails the status report at once with a single call. Otherwise it
        /// stores the report on the server through SaveStatusReportEMail with empty log arrays,
        /// which retries up to five times.
        /// </summary>
        protected static void SendEmailEx(BackupReportInfo report, string user, string password, bool sendMail)
        {
            BAWebService2 service = new BAWebService2(urlValue);
            SetWSEToken(service, user, password);

            try
            {
                service.Timeout = timeoutValue;
                // Resolved inside the try block, so a failure here, such as in the version check
                // or a map not yet built, is logged like a send failure.
                LanguageType languageType = GetLanguageType();
                if (sendMail){
                  service.SendStatusReportEMail(report, languageType, user);
                } else {
                  RetryProcessHelper.SaveStatusReportEMail(service, report, languageType, user, new String[0], new DateTime[0]);
                }
            }
            catch (Exception ex)
            {   
                SendMailWarning(ex);
            }
        }

        /// <summary>
        /// Sends or saves a status report together with parallel arrays of log messages and their
        /// dates. Both paths go through RetryProcessHelper, so a SoapException or WebException
        /// reaches these handlers only after five failed attempts.
        /// </summary>
        protected static void SendEmailExWithLogs(BackupReportInfo report, string user, string password, string[] backupLogMessages, DateTime[] backupLogDates, bool sendMail)
        {
            BAWebService2 service = new BAWebService2(urlValue);
            SetWSEToken(service, user, password);

            try
            {
                service.Timeout = timeoutValue;
                LanguageType languageType = GetLanguageType();
                try
                {
                  if (sendMail)
                  {
                    // Try if webservice supports logs in email
                    RetryProcessHelper.SendStatusReportEMail_Ex(service, report, languageType, user, backupLogMessages, backupLogDates);
                  }
                  else 
                  {
                    RetryProcessHelper.SaveStatusReportEMail(service, report, languageType, user, backupLogMessages, backupLogDates);
                  }
                }
                catch (System.Web.Services.Protocols.SoapException ex)
                {
                    // A SOAP fault whose message names the SendStatusReportEMail_Ex operation
                    // leads to the report being sent once through SendStatusReportEMail, without
                    // the logs. Any other SOAP fault is rethrown to the outer handler.
                    if (ex.Message.IndexOf("BAWebService2/SendStatusReportEMail_Ex") > 0)
                    {
                        service.SendStatusReportEMail(report, languageType, user);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (WebException ex)
                {
                    // Network failures are logged here and end the method. The outer handler
                    // covers everything else, including rethrown SOAP faults and failures of the
                    // fallback send.
                    SendMailWarning(ex);
                    return;
                }
            }
            catch (Exception ex)
            {
                SendMailWarning(ex);
            }
        }

        /// <summary>
        /// Sends a free-form mail with the given subject and body, authenticating as user and
        /// passing the same user to SendEMail. No retry is done.
        /// </summary>
        protected static void SendEmail2(string subject, string user, string password, string body)
        {
            BAWebService2 service = new BAWebService2(urlValue);
            SetWSEToken(service, user, password);

            try
            {
                service.Timeout = timeoutValue;
                service.SendEMail(subject, user, body);
            }
            catch (Exception ex)
            {
                SendMailWarning(ex);
            }
        }

        /// <summary>
        /// Runs SendEmail on another thread. The method is found by its name string, so renaming
        /// SendEmail or changing its parameters breaks this lookup. The array order must match the
        /// parameter order.
        /// </summary>
        public static void SendEmailThreaded(String subject, String body)
        {
            Object[] emailParams = new Object[2] { subject, body };
            ThreadCaller.CallThreadedMethod(null, typeof(EMailService).GetMethod("SendEmail", ThreadCaller.StaticMethodFlags), emailParams);
        }

        public static void SendEmailThreaded(String subject, String user, String password, String body)
        {
            Object[] emailParams = new Object[4] { subject, user, password, body };
            ThreadCaller.CallThreadedMethod(
                null,
                typeof(EMailService).GetMethod("SendEmail2", ThreadCaller.StaticMethodFlags),
                emailParams);
        }

        /// <summary>
        /// Passes sendMail as true, so SendEmailEx mails the report rather than saving it.
        /// </summary>
        public static void SendEmailThreaded(BackupReportInfo report, string user, string password)
        {
            Object[] emailParams = new Object[4] { report, user, password, true };
            ThreadCaller.CallThreadedMethod(null, typeof(EMailService).GetMethod("SendEmailEx", ThreadCaller.StaticMethodFlags), emailParams);
        }

        public static void SendEmailThreaded(BackupReportInfo report, string user, string password, string[] backupLogMessages, DateTime[] backupLogDates)
        {
            Object[] emailParams = new Object[6]{ report, user, password, backupLogMessages, backupLogDates, true };
            ThreadCaller.CallThreadedMethod(null, typeof(EMailService).GetMethod("SendEmailExWithLogs", ThreadCaller.StaticMethodFlags), emailParams);
        }
        
        /// <summary>
        /// Passes false, so the restore report and its logs are saved on the server through
        /// SaveStatusReportEMail instead of being mailed.
        /// </summary>
        public static void SendRestoreReportOnlyThreaded(BackupReportInfo report, string user, string password, string[] restoreLogMessages, DateTime[] restoreLogDates)
        {
            Object[] emailParams = new Object[6] { report, user, password, restoreLogMessages, restoreLogDates, false };
            ThreadCaller.CallThreadedMethod(null, typeof(EMailService).GetMethod("SendEmailExWithLogs", ThreadCaller.StaticMethodFlags), emailParams);
        }

        /// <summary>
        /// Passes false, so the backup report and its logs are saved through SaveStatusReportEMail
        /// rather than mailed.
        /// </summary>
        public static void SendBackupReportOnlyThreaded(BackupReportInfo report, string user, string password, string[] backupLogMessages, DateTime[] backupLogDates)
        {
            Object[] emailParams = new Object[6] { report, user, password, backupLogMessages, backupLogDates, false };
            ThreadCaller.CallThreadedMethod(null, typeof(EMailService).GetMethod("SendEmailExWithLogs", ThreadCaller.StaticMethodFlags), emailParams);
        }

        /// <summary>
        /// Builds a username token and lets CommunicationService attach it to the proxy. Every send
        /// calls this before its service call.
        /// </summary>
        private static void SetWSEToken(BAWebService2 service, string user, string password)
        {
            UsernameToken token = CommunicationService.CreateToken(user, password);
            CommunicationService.ConfigureService(service, token);
        }

        private static LanguageType GetLanguageType()
        {
            LanguageType language = LanguageType.EN;
            if (CommunicationService.IsServerAboveOrEqual(new int[] { 3, 10, 4, 1 }))
            {
                if (languageMapStringToEnum.ContainsKey(languageValue))
                {
                    language = languageMapStringToEnum[languageValue];
                }
            }
            else
            {
                if (languageValue == "NL")
                {
                    language = LanguageType.NL;
                }
            }
            return language;
        }

        /// <summary>
        /// Checks for subscribers first, because invoking a null event throws.
        /// </summary>
        private static void RaisePasswordByEMailSentEvent()
        {
          if (PasswordByEMailSent != null)
          {
            PasswordByEMailSent();
          }
        }

        private static void RaiseKeyByEMailSentEvent()
        {
          if (KeyByEMailSent != null)
          {
            KeyByEMailSent();
          }
        }

     #endregion

    }
}
