// Stand-in for WSE 2.0's endpoint reference, which no package registry serves.
using System;
using Microsoft.Web.Services2.Xml;

namespace Microsoft.Web.Services2.Messaging
{
    public class EndpointReference
    {
        private readonly OpenAttributeUriElement address;
        private readonly Uri transportAddress;

        public EndpointReference(Uri address)
        {
            this.address = new OpenAttributeUriElement(address);
            transportAddress = address;
        }

        public OpenAttributeUriElement Address
        {
            get { return address; }
        }

        public Uri TransportAddress
        {
            get { return transportAddress; }
        }
    }
}

namespace Microsoft.Web.Services2.Xml
{
    public class OpenAttributeUriElement
    {
        private readonly Uri value;

        public OpenAttributeUriElement(Uri value)
        {
            this.value = value;
        }

        public Uri Value
        {
            get { return value; }
        }
    }
}
