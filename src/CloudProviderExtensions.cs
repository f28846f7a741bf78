using System.Security.Cryptography;
using System.Text;

namespace CloudProviders
{
    /// <summary>
    /// Path and string rules shared by the providers. A remote path is formatted as "/a/b": '/'
    /// only, one leading slash, none at the end, and the root is "".
    /// </summary>
    public static class CloudProviderExtensions
    {
        /// <summary>
        /// E.g. "\docs\\a.txt/" becomes "/docs/a.txt"; "/" and "" become "".
        /// </summary>
        public static string FormatRemotePath(this string path)
        {
            var parts = (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? "" : "/" + string.Join("/", parts);
        }

        /// <summary>"/docs/a.txt" gives "a.txt".</summary>
        public static string GetRemoteFilename(this string path)
        {
            path = path.FormatRemotePath();
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>"/docs/a.txt" gives "/docs"; a file in the root gives "".</summary>
        public static string GetDirectoryFromRemoteFilepath(this string path)
        {
            path = path.FormatRemotePath();
            return path.Substring(0, Math.Max(path.LastIndexOf('/'), 0));
        }

        /// <summary>
        /// The remote path of a local one, relative to localOrigin: "/src/sub\" below "/src" gives
        /// "/sub". '\' and '/' count alike.
        /// </summary>
        public static string LocalToRemote(this string localPath, string localOrigin)
        {
            return (localPath.FormatRemotePath() + "/").TrimStart(localOrigin.FormatRemotePath() + "/").FormatRemotePath();
        }

        /// <summary>
        /// The local path of a remote one below localFolder. The app folder "/Apps/&lt;AppName&gt;"
        /// that ToBRIDATIAFolder puts on is taken off, so "/Apps/App/docs/a.txt" and "/docs/a.txt"
        /// both land at localFolder/docs/a.txt.
        /// </summary>
        public static string RemoteToLocal(string remotePath, string localFolder)
        {
            string appFolder = "".ToBRIDATIAFolder();
            remotePath = (remotePath.FormatRemotePath() + "/").TrimStart(appFolder).FormatRemotePath();
            return Path.Combine(localFolder, remotePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>Lowercase hex of the MD5 of the UTF-8 text.</summary>
        public static string ToMD5(this string text)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>Takes the whole prefix off the start once, if it is there.</summary>
        public static string TrimStart(this string text, string prefix)
        {
            return !string.IsNullOrEmpty(prefix) && text.StartsWith(prefix, StringComparison.Ordinal) ? text.Substring(prefix.Length) : text;
        }

        /// <summary>Takes the whole suffix off the end once, if it is there.</summary>
        public static string TrimEnd(this string text, string suffix)
        {
            return !string.IsNullOrEmpty(suffix) && text.EndsWith(suffix, StringComparison.Ordinal) ? text.Substring(0, text.Length - suffix.Length) : text;
        }
    }
}
