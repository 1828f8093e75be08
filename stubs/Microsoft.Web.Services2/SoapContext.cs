// Stand-in for WSE 2.0's SoapContext and SoapEnvelope, which no package registry serves.
using System.Xml;
using Microsoft.Web.Services2.Attachments;
using Microsoft.Web.Services2.Security;

namespace Microsoft.Web.Services2
{
    /// <summary>
    /// The security header, attachments and envelope of one side of a SOAP exchange.
    /// </summary>
    public class SoapContext
    {
        private readonly SecurityHeader security = new SecurityHeader();
        private readonly AttachmentCollection attachments = new AttachmentCollection();
        private readonly SoapEnvelope envelope = new SoapEnvelope();

        public SecurityHeader Security
        {
            get { return security; }
        }

        public AttachmentCollection Attachments
        {
            get { return attachments; }
        }

        public SoapEnvelope Envelope
        {
            get { return envelope; }
        }
    }

    public class SoapEnvelope : XmlDocument
    {
    }
}
