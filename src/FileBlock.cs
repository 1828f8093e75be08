namespace DalnoVan.Known.Objects
{
    /// <summary>
    /// A block of a file: its bytes and the file's name.
    /// </summary>
    public class FileBlock
    {
        public byte[] Data;
        public string fullName;
    }
}
