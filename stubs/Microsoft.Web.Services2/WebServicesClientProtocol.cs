// Stand-in for WSE 2.0's WebServicesClientProtocol, which no package registry serves. It writes
// the request context (UsernameToken, attachments) as SOAP headers and keeps each response
// envelope, with its attachments, in ResponseSoapContext.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services2.Attachments;
using Microsoft.Web.Services2.Messaging;
using Microsoft.Web.Services2.Security.Tokens;

namespace Microsoft.Web.Services2
{
    /// <summary>
    /// SOAP client proxy base carrying a request and a response SoapContext.
    /// </summary>
    public class WebServicesClientProtocol : SoapHttpClientProtocol
    {
        public const string SecurityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public const string UtilityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public const string PasswordDigestType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest";
        public const string AttachmentsNamespace = "http://tempuri.org/Attachments/";

        private readonly SoapContext requestSoapContext = new SoapContext();
        private SoapContext responseSoapContext;

        public SoapContext RequestSoapContext
        {
            get { return requestSoapContext; }
        }

        public SoapContext ResponseSoapContext
        {
            get { return responseSoapContext; }
        }

        public EndpointReference Destination
        {
            get { return new EndpointReference(new Uri(Url)); }
        }

        protected override XmlWriter GetWriterForMessage(SoapClientMessage message, int bufferSize)
        {
            XmlDocument document = new XmlDocument();
            // Only the UsernameTokens are written. This stub ignores Security.Elements and
            // Security.Timestamp, so nothing is signed and no wsu:Timestamp header goes out,
            // whereas WSE adds a timestamp and signs what Elements lists.
            if (requestSoapContext.Security.Tokens.Count > 0)
            {
                XmlElement security = document.CreateElement("wsse", "Security", SecurityNamespace);
                foreach (UsernameToken token in requestSoapContext.Security.Tokens)
                {
                    XmlElement tokenElement = AppendElement(security, "wsse:UsernameToken", SecurityNamespace, null);
                    AppendElement(tokenElement, "wsse:Username", SecurityNamespace, token.Username);
                    // SendHashed: the password travels as Base64(SHA-1(nonce + created + password)).
                    byte[] nonce = new byte[16];
                    RandomNumberGenerator.Create().GetBytes(nonce);
                    string created = DateTime.UtcNow.ToString("s") + "Z";
                    using (SHA1 sha1 = SHA1.Create())
                    {
                        byte[] digest = sha1.ComputeHash(nonce.Concat(Encoding.UTF8.GetBytes(created + token.Password)).ToArray());
                        AppendElement(tokenElement, "wsse:Password", SecurityNamespace, Convert.ToBase64String(digest)).SetAttribute("Type", PasswordDigestType);
                    }
                    AppendElement(tokenElement, "wsse:Nonce", SecurityNamespace, Convert.ToBase64String(nonce));
                    AppendElement(tokenElement, "wsu:Created", UtilityNamespace, created);
                }
                message.Headers.Add(new SoapUnknownHeader { Element = security });
            }
            if (requestSoapContext.Attachments.Count > 0)
            {
                XmlElement attachments = document.CreateElement("Attachments", AttachmentsNamespace);
                foreach (Attachment attachment in requestSoapContext.Attachments)
                {
                    // The callers hand over streams they have just written, so the whole stream is sent.
                    MemoryStream content = new MemoryStream();
                    attachment.Stream.Position = 0;
                    attachment.Stream.CopyTo(content);
                    XmlElement element = AppendElement(attachments, "Attachment", AttachmentsNamespace, Convert.ToBase64String(content.ToArray()));
                    element.SetAttribute("Id", attachment.Id);
                    element.SetAttribute("Type", attachment.Type);
                }
                message.Headers.Add(new SoapUnknownHeader { Element = attachments });
            }
            return base.GetWriterForMessage(message, bufferSize);
        }

        /// <summary>
        /// This stub checks no security header on the response, whereas WSE runs incoming messages
        /// through its security filters before the proxy reads them.
        /// </summary>
        protected override XmlReader GetReaderForMessage(SoapClientMessage message, int bufferSize)
        {
            responseSoapContext = new SoapContext();
            responseSoapContext.Envelope.Load(message.Stream);
            foreach (XmlElement element in responseSoapContext.Envelope.GetElementsByTagName("Attachment", AttachmentsNamespace))
            {
                MemoryStream content = new MemoryStream(Convert.FromBase64String(element.InnerText));
                responseSoapContext.Attachments.Add(new Attachment(element.GetAttribute("Id"), element.GetAttribute("Type"), content));
            }
            return new XmlNodeReader(responseSoapContext.Envelope);
        }

        private static XmlElement AppendElement(XmlElement parent, string name, string namespaceUri, string text)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name, namespaceUri);
            element.InnerText = text ?? string.Empty;
            parent.AppendChild(element);
            return element;
        }
    }
}
