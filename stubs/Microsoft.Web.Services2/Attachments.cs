// Stand-in for WSE 2.0's attachments, which no package registry serves. Attachments travel as
// base64 in an Attachments SOAP header instead of DIME.
using System.Collections.ObjectModel;
using System.IO;

namespace Microsoft.Web.Services2.Attachments
{
    public class Attachment
    {
        private readonly string id;
        private readonly string type;
        private readonly Stream stream;

        public Attachment(string id, string type, Stream stream)
        {
            this.id = id;
            this.type = type;
            this.stream = stream;
        }

        public string Id
        {
            get { return id; }
        }

        public string Type
        {
            get { return type; }
        }

        public Stream Stream
        {
            get { return stream; }
        }
    }

    /// <summary>
    /// Attachments by id; Add refuses a second attachment with an id already held.
    /// </summary>
    public class AttachmentCollection : KeyedCollection<string, Attachment>
    {
        protected override string GetKeyForItem(Attachment item)
        {
            return item.Id;
        }
    }
}
