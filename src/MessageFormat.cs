/*
 * Formats through string.Format, which throws FormatException when a placeholder has no argument.
 */
namespace DalnoVan.Utils.Text
{
    public static class MessageFormat
    {
        public static string DoFormat(string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
