using System.IO;
using System.Text;

namespace CloudProviders.OneDrive.Misc
{
    public static class Helpers
    {
        /// <summary>
        /// A local path with this machine's separator in place of every '\' and '/'.
        /// </summary>
        public static string FixPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The text decoded from its UTF-8 bytes into UTF-16; an unpaired surrogate becomes U+FFFD.
        /// </summary>
        public static string Utf8ToUtf16(string text)
        {
            return Encoding.Unicode.GetString(Encoding.Convert(Encoding.UTF8, Encoding.Unicode, Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>Takes the whole prefix off the start once, if it is there.</summary>
        public static string TrimStart(string text, string prefix) => CloudProviderExtensions.TrimStart(text, prefix);
    }
}
