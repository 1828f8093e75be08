/*
 * Wraps single BAWebService2 calls in a retry loop. Each wrapper calls the operation; on any
 * exception it logs the attempt, waits two seconds and tries again. After the fifth failed attempt
 * the last exception is rethrown unchanged, so callers must still handle failures. Methods without
 * a proxy parameter use CommunicationService.Service; the others use the proxy the caller
 * configured, with its token and timeout.
 */
using System;
using DalnoVan.WebService.BAService;
using System.Threading;
using DalnoVan.Diagnostics.Interfaces;

namespace DalnoVan.Service.Communication
{
    public class RetryProcessHelper
    {
        #region Const

        /// <summary>
        /// Counts all attempts, including the first. If every try fails, the call runs five times
        /// with four two-second sleeps between them, and the fifth failure (retryCount 5) is
        /// rethrown after roughly eight seconds of waiting.
        /// </summary>
        private const int MaxRetryCount = 5;

        #endregion

        #region Public Methods for communication services

        /// <summary>
        /// Returns the version string reported by the given proxy. ServerService parses this string
        /// with System.Version.
        /// </summary>
        public static String GetWebserviceVersion(BAWebService2 webService)
        {
            int retryCount = 0;
            bool success = false;
            string ret = string.Empty;
            while (!success)
            {
                try
                {
                    ret = webService.GetWebserviceVersion();
                    success = true;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    LogRetryInformation("GetWebserviceVersion", retryCount, ex);
                    if (retryCount >= MaxRetryCount)
                    {
                        throw;
                    }
                    // Blocks the calling thread for two seconds between attempts.
                    Thread.Sleep(2000);
                }
            }
            return ret;
        }

        public static String GetWebserviceVersion()
        {
          return GetWebserviceVersion(CommunicationService.Service);
        }

        /// <summary>
        /// Each attempt sends the full records array again.
        /// </summary>
        public static void UpdateRetentionInfo(RetentionRecord[] records, int retentionValue, DateTime backupDate)
        {
            int retryCount = 0;
            bool success = false;
            while (!success)
            {
                try
                {
                    CommunicationService.Service.UpdateRetentionInfo(records, retentionValue, backupDate);
                    success = true;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    LogRetryInformation("UpdateRetentionInfo", retryCount, ex);
                    if (retryCount >= MaxRetryCount)
                    {
                        throw;
                    }
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Each retry resends the complete logs array for userName and computerName.
        /// </summary>
        public static void AddClientLogs(string userName, string computerName, ClientLog[] logs)
        {
            int retryCount = 0;
            bool success = false;
            while (!success)
            {
                try
                {
                    CommunicationService.Service.AddClientLogs(userName, computerName, logs);
                    success = true;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    LogRetryInformation("AddClientLogs", retryCount, ex);
                    if (retryCount >= MaxRetryCount)
                    {
                        throw;
                    }
                    Thread.Sleep(2000);
                }
            }
        }

        public static void CreateFolder(string folderToCreate, string path, string computer)
        {
            int retryCount = 0;
            bool success = false;
            while (!success)
            {
                try
                {
                    CommunicationService.Service.CreateFolder(folderToCreate, path, computer);
                    success = true;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    LogRetryInformation("CreateFolder", retryCount, ex);
                    if (retryCount >= MaxRetryCount)
                    {
                        throw;
                    }
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Returns the Boolean from the attempt that succeeded. The initial false is never returned
        /// after a failure, because the exception is rethrown instead.
        /// </summary>
        public static Boolean SaveStatusReportEMail(
            BAWebService2 service,
            BackupReportInfo objBackupReport, 
            LanguageType languageType, 
            String userName, 
            String[] logMessages, 
            DateTime[] logDates)
        {
            int retryCount = 0;
            bool success = false;
            Boolean ret = false;
            while (!success)
            {
                try
                {
                    ret = service.SaveStatusReportEMail(objBackupReport, languageType, userName, logMessages, logDates);
                    success = true;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    LogRetryInformation("SaveStatusReportEMail", retryCount, ex);
                    if (retryCount >= MaxRetryCount)
                    {
                        throw;
                    }
                    Thread.Sleep(2000);
                }
            }
            return ret;
        }

        /// <summary>
        /// EMailService uses this when mailing reports with logs. If the server rejects the
        /// operation on every try, the caller's fallback to the plain send runs only after the
        /// fifth rethrow.
        /// </summary>
        public static Boolean SendStatusReportEMail_Ex(
            BAWebService2 service,
            BackupReportInfo objBackupReport,
            LanguageType languageType,
            String userName,
            String[] logMessages,
            DateTime[] logDates)
        {
            int retryCount = 0;
            bool success = false;
            Boolean ret = false;
            while (!success)
            {
                try
                {
                    ret = service.SendStatusReportEMail_Ex(objBackupReport, languageType, userName, logMessages, logDates);
                    success = true;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    LogRetryInformation("SendStatusReportEMail_Ex", retryCount, ex);
                    if (retryCount >= MaxRetryCount)
                    {
                        throw;
                    }
                    Thread.Sleep(2000);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the result of the first successful attempt for sessionKey. On repeated failure
        /// the exception is rethrown, never the local null.
        /// </summary>
        public static ChecksumInfo GetFileChecksumCalculationResult(string sessionKey)
        {
            ChecksumInfo checksumInfo = null;

            int retryCount = 0;
            bool success = false;

            while (!success)
            {
                try
                {
                    checksumInfo = CommunicationService.Service.GetFileChecksumCalculationResult(sessionKey);
                    success = true;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    LogRetryInformation("GetFileChecksumCalculationResult", retryCount, ex);
                    if (retryCount >= MaxRetryCount)
                    {
                        throw;
                    }
                    Thread.Sleep(2000);
                }
            }
            return checksumInfo;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Writes a line such as "Retry CreateFolder. RetryCount: 2", then reports the exception at
        /// Error level with the method name as its argument.
        /// </summary>
        private static void LogRetryInformation(string methodName, int retryCount, Exception exception)
        {
            DiagnosticsService.Instance.Log(String.Format("Retry {0}. RetryCount: {1}", methodName, retryCount));
            DiagnosticsService.Instance.ReportDiaganostigInformation(DiagnosticLevel.Error, new Object[] { methodName }, exception);
        }

        #endregion
    }
}
