/*
 * Holds one process-wide BAWebService2 proxy, whose requests carry a hashed username token, plus
 * the server version it reports. InitServerService or UpdateServerUrl builds the proxy. The
 * Version property then asks the server through RetryProcessHelper and caches the parsed result
 * until the URL changes or UpdateServerVersion clears it. The URL is a static field, while the
 * proxy and version live on the singleton.
 */
using System;
using DalnoVan.WebService.BAService;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Security.Tokens;
using Microsoft.Web.Services2.Security;
using DalnoVan.Diagnostics.Interfaces;

namespace DalnoVan.Service.Communication
{
    public class ServerService
    {
        #region Fields
    
        /// <summary>
        /// Null until a URL is set, or when proxy creation failed; Version then returns null.
        /// </summary>
        private BAWebService2 service;

        /// <summary>
        /// Created eagerly; the private constructor means no other instance can be made.
        /// </summary>
        private static ServerService instance = new ServerService(); 
        /// <summary>
        /// Caches the server version; null means it has not been fetched yet.
        /// </summary>
        Version version;

        public static ServerService Instance
        {
            get { return ServerService.instance ; }
        }
        private ServerService()
        {
        }

        /// <summary>
        /// Holds the last URL used to build the proxy. Each update compares against it to decide
        /// whether to rebuild.
        /// </summary>
        private static string webServiceUrl;

        public static void InitServerService(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                UriBuilder uri = new UriBuilder(url);

                string newWebServiceUrl = uri.Uri.AbsoluteUri;

                if (webServiceUrl != newWebServiceUrl || ServerService.instance.service == null)
                {
                    webServiceUrl = newWebServiceUrl;
                    ServerService.instance.version = null;
                    if (ServerService.instance.service != null)
                    {
                        // Disposes the old proxy before replacing it.
                        ServerService.instance.service.Dispose();
                    }
                    ServerService.instance.service = GetWebServiceInstance();
                }
            }
        }

        /// <summary>
        /// Creates a proxy for webServiceUrl whose requests carry one UsernameToken with a hashed
        /// password and a signature built from that token. Any exception is reported as Fatal, and
        /// null is returned instead of an exception.
        /// </summary>
        private static BAWebService2 GetWebServiceInstance()
        {
            BAWebService2 webService = null;
            try
            {
                webService = new BAWebService2(webServiceUrl);

                UsernameToken token = new UsernameToken("Installer", "SERVICE_PASSWORD_PLACEHOLDER", PasswordOption.SendHashed);

                // Removes tokens and signature elements already on the request context, so the
                // proxy carries only this token and its signature.
                if (webService.RequestSoapContext.Security.Tokens.Count > 0)
                {
                    webService.RequestSoapContext.Security.Tokens.Clear();
                    webService.RequestSoapContext.Security.Elements.Clear();
                }

                webService.RequestSoapContext.Security.Tokens.Add(token);
                webService.RequestSoapContext.Security.Elements.Add(new MessageSignature(token));
            }
            catch (Exception ex)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Fatal, new Object[0], ex);
                webService = null;
            }

            return webService;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Fetches the version on first read. A failed fetch, coming after the retry helper's five
        /// attempts, caches an empty Version (0.0), so later reads skip the server until
        /// UpdateServerVersion runs or the URL changes.
        /// </summary>
        public Version Version
        {
            get
            {
                if (version == null && service != null)
                {
                    try
                    {
                        this.version = new Version(RetryProcessHelper.GetWebserviceVersion(service));
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Fatal, new Object[0], ex);
                        this.version = new Version();
                    }
                }
                return this.version;
            }
        }

        /// <summary>
        /// Updates the server URL. If the url has changed - reset the server version.
        /// </summary>
        /// <param name="newServerUrl">New server URL.</param>
         public void UpdateServerUrl(string newServerUrl)
        {
            // Unlike InitServerService, this compares and stores the raw string without UriBuilder
            // normalisation, and it does not skip null or empty input.
            if (webServiceUrl != newServerUrl)
            {
                if (service != null)
                {
                    service.Dispose();
                }
                this.version = null;
                webServiceUrl = newServerUrl;
                this.service = GetWebServiceInstance();
            }
        }

        /// <summary>
        /// Clears the cache and reads Version, which forces a new server call through the retry
        /// helper.
        /// </summary>
        public Version UpdateServerVersion()
        {
            this.version = null;
            return this.Version;
        }
    #endregion
    }
}
