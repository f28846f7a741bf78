using System.IO;

namespace CloudProviders.CloudHelpers
{
    /// <summary>
    /// The baseline listing of each polled remote folder, kept in memory. Each provider's cache
    /// derives from this with its own type as TCache, so each has a store of its own.
    /// </summary>
    public class ListingCache<TCache> where TCache : ListingCache<TCache>
    {
        private static readonly Dictionary<string, List<CloudItem>> listings = new();

        public static void Save(string remoteDirectory, List<CloudItem> items)
        {
            lock (listings)
                listings[remoteDirectory.FormatRemotePath()] = items;
        }

        /// <summary>The baseline of a remote folder, or null when none is kept.</summary>
        public static List<CloudItem> Load(string remoteDirectory)
        {
            lock (listings)
                return listings.GetValueOrDefault(remoteDirectory.FormatRemotePath());
        }

        /// <summary>Clears the baseline of one remote folder, or with no folder given every one.</summary>
        public static void Clear(string remoteDirectory = "")
        {
            lock (listings)
            {
                if (string.IsNullOrEmpty(remoteDirectory)) listings.Clear();
                else listings.Remove(remoteDirectory.FormatRemotePath());
            }
        }
    }

    /// <summary>
    /// Change polling for providers with no change feed (Google Drive, FTP): a new listing of the
    /// remote folder is compared with the baseline kept in TCache.
    /// </summary>
    internal static class ListingPoller
    {
        /// <summary>
        /// Keeps a new listing as the baseline. A listing that fails leaves the baseline as it was.
        /// </summary>
        public static void Rebuild<TCache>(IMAMPCloudProvider provider, string remoteDirectory) where TCache : ListingCache<TCache>
        {
            try
            {
                ListingCache<TCache>.Save(remoteDirectory, provider.ListFiles(remoteDirectory, true).Result);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e);
            }
        }

        /// <summary>Gives the flag's value and clears it.</summary>
        public static bool Take(ref bool flag)
        {
            bool value = flag;
            flag = false;
            return value;
        }

        /// <summary>
        /// Starts a polling session's background checker, which runs as OneDrivePollingSession's
        /// does: every max(PollingInterval, 3000) ms, unless paused, a new listing is compared with
        /// the baseline. The session hands in its own state: whether to go on checking, its status,
        /// its reset and ignore requests (each taken once) and its OnFilesUpdated handler.
        /// </summary>
        public static Thread StartChecker<TCache>(IMAMPChangePollingSession session, Func<bool> isChecking, Action<PollingSessionStatus> setStatus,
            Func<bool> takeResetRequest, Func<bool> takeIgnoreRequest, Func<CloudProviderFilesUpdateHandler> filesUpdated) where TCache : ListingCache<TCache>
        {
            // A baseline already kept for this folder is reused.
            if (ListingCache<TCache>.Load(session.RemoteDirectory) == null)
                Rebuild<TCache>(session.Provider, session.RemoteDirectory);
            DateTime timeout = DateTime.MinValue;

            var checker = new Thread(() =>
            {
                setStatus(PollingSessionStatus.Running);
                while (isChecking())
                {
                    try
                    {
                        if (takeResetRequest())
                            Rebuild<TCache>(session.Provider, session.RemoteDirectory);
                        if (DateTime.Now < timeout)
                        {
                            Thread.Sleep(200);
                            continue;
                        }
                        timeout = DateTime.Now + TimeSpan.FromMilliseconds(Math.Max(session.PollingInterval, 3000));
                        if (session.Status == PollingSessionStatus.Paused)
                            continue;

                        // An ignored update moves the baseline on unreported; with no handler it moves on too.
                        Poll<TCache>(session.Provider, session.RemoteDirectory, session.LocalDirectory, (changes, locale_changes, deletedFiles) =>
                            takeIgnoreRequest() || (filesUpdated()?.Invoke(changes, locale_changes, deletedFiles) ?? true));
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine(e);
                        Thread.Sleep(1000);
                    }
                }
                if (session.Status == PollingSessionStatus.Stopping)
                    setStatus(PollingSessionStatus.Stopped);
            });
            checker.IsBackground = true;
            checker.Start();
            return checker;
        }

        /// <summary>
        /// Files added or changed since the baseline go to changes when they have a local copy
        /// below localDirectory, else to locale_changes; files gone go to deletedFiles. When any
        /// list is filled, report's true makes the new listing the baseline. With no baseline, the
        /// new listing becomes it and nothing is reported.
        /// </summary>
        public static void Poll<TCache>(IMAMPCloudProvider provider, string remoteDirectory, string localDirectory,
            Func<List<string>, List<string>, List<string>, bool> report) where TCache : ListingCache<TCache>
        {
            var current = provider.ListFiles(remoteDirectory, true).Result;
            var baseline = ListingCache<TCache>.Load(remoteDirectory);
            if (baseline == null)
            {
                ListingCache<TCache>.Save(remoteDirectory, current);
                return;
            }

            var changes = new List<string>();
            var locale_changes = new List<string>();
            foreach (var item in current)
            {
                var known = baseline.Find(b => b.Path == item.Path);
                if (known != null && known.Hash == item.Hash && known.Size == item.Size && known.Modified == item.Modified) continue;
                if (File.Exists(CloudProviderExtensions.RemoteToLocal(item.Path, localDirectory))) changes.Add(item.Path);
                else locale_changes.Add(item.Path);
            }
            var deletedFiles = baseline.Where(b => !current.Exists(c => c.Path == b.Path)).Select(b => b.Path).ToList();

            if (changes.Count + locale_changes.Count + deletedFiles.Count > 0 && report(changes, locale_changes, deletedFiles))
                ListingCache<TCache>.Save(remoteDirectory, current);
        }
    }
}
