/*
 * Keeps one delta link and a list of directory names per remote directory on disk, so they survive
 * between sessions. Each cache file is named from prefix + ToMD5 of the formatted remote path +
 * suffix. An empty formatted path is replaced by directoryPlaceholder before hashing. File content
 * is the link and directories joined by ';', encrypted with ProtectedData for the current user.
 * Save, Load and Clear share FileLock; Exist reads without it. Load returns null when no file
 * matches, and deletes a file it cannot decrypt or parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CloudProviders.CloudHelpers;

namespace CloudProviders.OneDrive.Core
{
    public static class OneDriveDeltaLinkCache
    {

        /* Why? */
        // Made to be loaded in between sessions - incase sync is called "too soon"
        // We aren't supposed to call delta *too* soon or else we may not get updates on a long polled long url
        // We have to wait some time before calling.
        private const string prefix = ".oddl.";
        private const string suffix = ".bin3";
        /// <summary>
        /// Stands in for an empty formatted path, so the root directory still gets a hashed file
        /// name.
        /// </summary>
        private const string directoryPlaceholder = "hEHgvkpIfOe5GQsVc6B6hta0SmQQPjLlnWFmUIRV";


        /// <summary>
        /// Directory of the cache container if one is set, otherwise the folder of this assembly;
        /// always ends in a directory separator so a file name can be appended directly.
        /// </summary>
        public static string CacheFilePath
        {
            get
            {
                string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (GlobalCloudConfig.CacheContainer != null)
                    path = GlobalCloudConfig.CacheContainer;
                // GetDirectoryName takes the parent of the container as well as of the assembly
                // path; for example, a container "C:\data\cache" yields "C:\data\".
                path = Path.GetDirectoryName(path);
                try
                {
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                }
                catch { /*Ignore*/ }
                if (!path.EndsWith(Path.DirectorySeparatorChar)) path += Path.DirectorySeparatorChar;
                return path;
            }
        }

        /// <summary>
        /// Serializes Save, Load and Clear within this process so that a read never sees a
        /// half-written file.
        /// </summary>
        private static readonly object FileLock = new();

        public static void Save(string remoteDirectory, string deltaLinkString, List<string> directories)
        {
            lock (FileLock)
            {
                try
                {
                    // Formatting before hashing makes differently written forms of one path map to
                    // the same file, as far as FormatRemotePath unifies them.
                    remoteDirectory = CloudProviderExtensions.FormatRemotePath(remoteDirectory);
                    if (string.IsNullOrEmpty(remoteDirectory))
                        remoteDirectory = directoryPlaceholder;
                    string deltaFile = prefix;
                    deltaFile += remoteDirectory.ToMD5();
                    deltaFile = CacheFilePath + deltaFile + suffix;

                    if (!File.Exists(deltaFile))
                        File.Create(deltaFile).Close();

                    // Produces, for example, "L;a;b" for link "L" and directories a and b. Load
                    // splits on ';', so a value that contains ';' comes back as extra entries.
                    string data = deltaLinkString;
                    foreach (string s in directories)
                        data += ";" + s;

                    // Replaces any earlier content. Only the same Windows user can decrypt the
                    // file.
                    File.WriteAllBytes(deltaFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(data), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception e)
                {
                    // Errors are only logged; the caller gets no sign that the save failed.
                    System.Diagnostics.Debug.WriteLine(e);
                }
            }
        }

        public static Tuple<string, List<string>> Load(string remoteDirectory)
        {
            lock (FileLock)
            {
                try
                {
                    remoteDirectory = CloudProviderExtensions.FormatRemotePath(remoteDirectory);
                    if (string.IsNullOrEmpty(remoteDirectory))
                        remoteDirectory = directoryPlaceholder;
                    string path = CacheFilePath;

                    DirectoryInfo dir = new DirectoryInfo(path);
                    
                    // Every file is scanned, and its name is compared with the computed hash,
                    // instead of opening the expected path directly.
                    foreach(FileInfo f in dir.GetFiles())
                    {
                        if(!f.Name.StartsWith(prefix) || !f.Name.EndsWith(suffix))
                        {
                            continue;
                        }

                        string value = f.Name.TrimStart(prefix);
                        value = value.TrimEnd(suffix);
                        if (value == remoteDirectory.ToMD5())
                        {             
                            try
                            {
                                var data = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(f.FullName), null, DataProtectionScope.CurrentUser));
                                // The first entry is the delta link. When there is no ';', the
                                // directory list comes back empty, not null.
                                var items = data.Split(';').ToList();
                                List<string> dirs = new List<string>();
                                if (items.Count > 1)
                                    dirs = items.GetRange(1, items.Count - 1);
                                return new Tuple<string, List<string>>(items[0], dirs);
                            }
                            catch
                            {
                                // A file that cannot be decrypted (for example, one written by
                                // another user) or cannot be parsed is deleted, so the next Save
                                // starts fresh.
                                File.Delete(f.FullName);
                                return null;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e);
                }
            }
            // Reached when no file matches or when an outer error was logged.
            return null;
        }

        // This will check if there's a cache file saved already.
        public static bool Exist(string remoteDirectory = "")
        {
            // Only the presence of a matching file is checked, not whether Load could decrypt it.
            // Any error yields false.
            try
            {
                remoteDirectory = CloudProviderExtensions.FormatRemotePath(remoteDirectory);
                if (string.IsNullOrEmpty(remoteDirectory))
                    remoteDirectory = directoryPlaceholder;
                DirectoryInfo dir = new DirectoryInfo(CacheFilePath);
                foreach (FileInfo f in dir.GetFiles())
                {
                    if (!f.Name.StartsWith(prefix) || !f.Name.EndsWith(suffix))
                    {
                        continue;
                    }

                    string value = f.Name.TrimStart(prefix);
                    value = value.TrimEnd(suffix);
                    if (value == remoteDirectory.ToMD5())
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // use this if only want to clear a specific remote directory cache. If not, this or a specific remote directory will clear all delta caches.
        public static void Clear(string remoteDirectory = "")
        {
            lock (FileLock)
            {
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(CacheFilePath);
                    // An empty or null argument deletes every cache file, including the root
                    // directory's, not just the root entry.
                    if (string.IsNullOrEmpty(remoteDirectory))
                    {
                        foreach (FileInfo f in dir.GetFiles())
                        {
                            if (f.Name.StartsWith(prefix) && f.Name.EndsWith(suffix))
                                File.Delete(f.FullName);
                        }
                    }
                    else
                    {
                        // Named as Save names it: the formatted path, or the placeholder for the root.
                        remoteDirectory = CloudProviderExtensions.FormatRemotePath(remoteDirectory);
                        if (string.IsNullOrEmpty(remoteDirectory))
                            remoteDirectory = directoryPlaceholder;
                        foreach (FileInfo f in dir.GetFiles())
                        {
                            if (!f.Name.StartsWith(prefix) || !f.Name.EndsWith(suffix))
                            {
                                continue;
                            }

                            string value = f.Name.TrimStart(prefix);
                            value = value.TrimEnd(suffix);
                            if (value == remoteDirectory.ToMD5())
                            {
                                File.Delete(f.FullName);
                                // Each name is unique, so the loop stops at the first match.
                                break;
                            }
                        }
                    }
                }
                catch { /*Ignore*/ }
            }
        }
    }
}
