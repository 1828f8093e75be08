/*
 * Looks up user-facing texts by name in this assembly's Strings resources through one shared
 * ResourceManager.
 */
using System.Resources;

namespace DalnoVan.Resources.Constants.Language
{
    /// <summary>
    /// The user-facing texts of Strings.resx.
    /// </summary>
    public static class ResourceStrings
    {
        private static readonly ResourceManager resourceManager =
            new ResourceManager("DalnoVan.Service.Communication.Strings", typeof(ResourceStrings).Assembly);

        public static string GetString(string name)
        {
            // The lookup uses the current UI culture and returns null for a name with no entry.
            return resourceManager.GetString(name);
        }
    }
}
