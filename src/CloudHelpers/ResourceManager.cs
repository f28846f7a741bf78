/*
 * Reads an embedded resource of the running assembly as text, returning null when no resource has
 * that name.
 */
using System.IO;
using System.Reflection;

namespace CloudProviders.CloudHelpers
{
    public class ResourceManager
    {
        public static string GetResourceText(string resourceName)
        {
            Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (resource != null)
            {
                // Disposing the reader also closes the resource stream.
                using (StreamReader reader = new StreamReader(resource))
                {
                    return reader.ReadToEnd();
                }
            }
            else
                return null;
        }
    }
}
