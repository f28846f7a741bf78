/*
 * Watches a remote OneDrive folder for changes by polling Microsoft Graph delta queries on a
 * background thread, and reports them through OnFilesUpdated. Start normalizes the folders and
 * loads or rebuilds the cached delta link and known file list through OneDriveDeltaLinkCache. It
 * then starts a thread that polls at most once per interval. Each poll sorts changed files into
 * those present locally, those missing locally, and deletions matched against the known file list;
 * afterwards the cache is usually rebuilt, so the next poll starts from a fresh delta link. Pause,
 * Resume, Stop, Reset and IgnoreNextUpdate talk to the thread through flags and Status that it
 * reads on its next pass.
 */
using CloudProviders;
using CloudProviders.Interfaces;
using CloudProviders.OneDrive.Core;
using CloudProviders.OneDrive.Misc;
using Microsoft.Graph;
using System.Text.RegularExpressions;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace CloudProviders.OneDrive.Sessions
{

    #region Change Polling Session
    /// <summary>
    /// The class that that manages the polling of a specific OneDrive subscription.
    /// </summary>
    public class OneDrivePollingSession : IMAMPChangePollingSession
    {
        //INTERFACE EVENTS
        public event CloudProviderFilesUpdateHandler? OnFilesUpdated;

        //OTHERS
        public Guid SessionID { get; } = Guid.NewGuid();

        // Interval to poll for changes. (Listed in milliseconds.)(default: 3 minutes)
        public int PollingInterval { get; set; } = 180000;
        /// <summary>
        /// Moves from Unstarted to Running when the thread starts; Pause and Resume toggle Running
        /// and Paused, Stop sets Stopping, and the thread sets Stopped when its loop ends.
        /// </summary>
        public PollingSessionStatus Status { get; private set; } = PollingSessionStatus.Unstarted;

        /// <summary>
        /// Loop condition of the polling thread; Stop clears it so the thread exits after its
        /// current pass.
        /// </summary>
        bool isChecking = false;
        /// <summary>
        /// The polling thread; Reset does nothing until Start has created it.
        /// </summary>
        Thread? updateChecker = null;
        /// <summary>
        /// Makes the thread rebuild the delta cache with reset at the start of its next pass.
        /// </summary>
        bool isResetRequested = false;
        /// <summary>
        /// Makes the thread discard the next non-empty batch of changes and rebuild the cache
        /// instead of raising OnFilesUpdated.
        /// </summary>
        bool ignoreNextUpdate = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider"></param>
        public OneDrivePollingSession(IMAMPCloudProvider provider)
        {
            Provider = provider;
        }

        /// <summary>The parent CloudProvider that this Session is attached to.</summary>
        public IMAMPCloudProvider Provider { get; private set; }

        public string LocalDirectory { get; private set; }
        public string RemoteDirectory { get; private set; }
        GraphServiceClient Client { get => ((OneDriveProvider)Provider).Client; }

        /// <summary>
        /// Sets a variable to signal the UpdateChecker to ignore the next Update that it gets.
        /// </summary>
        public void IgnoreNextUpdate() => ignoreNextUpdate = true;

        /// <summary>
        /// Pauses the UpdateChecker, keeping it's state.
        /// </summary>
        public async Task Pause()
        {
            // Only a Running session can pause; the thread keeps looping but skips polling while
            // Paused.
            if (Status != PollingSessionStatus.Running) return;
            Status = PollingSessionStatus.Paused;
        }

        /// <summary>
        /// Resumes the polling of the UpdateChecker, keeping it's state.
        /// </summary>
        public async Task Resume()
        {
            if (Status != PollingSessionStatus.Paused) return;
            Status = PollingSessionStatus.Running;
        }

        /// <summary>
        /// Stops the UpdateChecker
        /// </summary>
        public async Task Stop()
        {
            // Stop acts on a Running or Paused session; the thread sets Stopped once its loop ends.
            if (Status != PollingSessionStatus.Running && Status != PollingSessionStatus.Paused) return;
            // The thread notices these only between passes, so the wait can last one full poll, or
            // about 200 ms while the thread is idle between polls.
            isChecking = false;
            Status = PollingSessionStatus.Stopping;
            // Busy-waits until the thread moves Status off Stopping.
            await Task.Run(() =>
            {
                while (updateChecker != null) if (Status != PollingSessionStatus.Stopping) return;
            });
        }

        /// <summary>
        /// Clears the Delta-Link Cache && signals the UpdateChecker to reset.
        /// </summary>
        public async Task Reset()
        {
            if (updateChecker == null) return;

            // The cached link and file list are dropped at once; the thread rebuilds them on its
            // next pass.
            OneDriveDeltaLinkCache.Clear(RemoteDirectory);
            isResetRequested = true;
        }

        /// <summary>
        /// Starts the UpdateChecker.
        /// </summary>
        /// <param name="localDirectory"></param>
        /// <param name="remoteDirectory"></param>
        public async Task Start(string localDirectory, string remoteDirectory = "")
        {
            // Only the local folder must exist; an empty remoteDirectory targets the drive root.
            if (string.IsNullOrEmpty(localDirectory) || !Directory.Exists(localDirectory)) throw new DirectoryNotFoundException($"The Directory '{localDirectory}' doesn't exist.");
            LocalDirectory = localDirectory;
            RemoteDirectory = remoteDirectory;
            RemoteDirectory = CloudProviderExtensions.FormatRemotePath(RemoteDirectory);
            RemoteDirectory = RemoteDirectory.ToBRIDATIAFolder();
            // Known remote file paths, shared by the lambdas and the thread; changed items with no
            // parent path are matched against this list.
            List<string> initialFilePoll = new();

            // ------------ SPECIAL METHODS ------------
            Func<string, Task<bool>> IsValidDeltaLink = async (string deltaLink) =>
            {
                // A link counts as valid if a request for its next page succeeds; empty links and
                // any failure count as invalid. The page fetched here is discarded.
                if (!string.IsNullOrEmpty(deltaLink))
                {
                    try
                    {
                        var collectionPage = new DriveItemDeltaCollectionPage();
                        collectionPage.InitializeNextPageRequest(Client, deltaLink);
                        await collectionPage.NextPageRequest.GetAsync();
                        return true;
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine($"Invalid Delta-Link: {deltaLink}");
                    }
                }
                return false;
            };
            // Starts a fresh delta enumeration at the drive root or at the given folder, and
            // returns null if the request fails.
            Func<string, Task<IDriveItemDeltaCollectionPage?>> GetInitialDeltaCollection = async (string remoteDir) =>
            {
                remoteDir = CloudProviderExtensions.FormatRemotePath(remoteDir);
                IDriveItemDeltaCollectionPage? delta = null;
                try
                {
                    if (string.IsNullOrEmpty(remoteDir)) delta = await Client.Me.Drive.Root.Delta().Request().GetAsync();
                    else delta = await Client.Me.Drive.Root.ItemWithPath(remoteDir).Delta().Request().GetAsync();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine($"Failed getting initial Delta Collection for: {remoteDir}");
                }

                return delta;
            };
            // Returns the known file list for remoteDir, reusing the cache when its link still
            // works and reset is false; otherwise it enumerates the whole folder again and saves
            // the new link with the list.
            Func<string, bool, Task<List<string>>> SetupDeltaLinkFileCaches = async (string remoteDir, bool reset) =>
            {
                remoteDir = CloudProviderExtensions.FormatRemotePath(remoteDir);
                var storedDelta = OneDriveDeltaLinkCache.Load(remoteDir) ?? new Tuple<string?, List<string>?>(null, null);
                var deltaLink = storedDelta.Item1 ?? "";
                //Stores and/or Loads up the previous files from the storedDelta/Manually.
                var result = storedDelta.Item2 ?? new List<string>();
                //(re)Populate the FilePollingCache.
                if (reset || !await IsValidDeltaLink(deltaLink))
                {
                    // A rebuild starts empty, so files deleted since the cache was saved drop out.
                    result = new List<string>();
                    var delta = await GetInitialDeltaCollection(remoteDir);
                    if (delta == null)
                    {
                        // On failure the cache is cleared and an empty list is returned, so the
                        // next poll finds no valid link and tries a rebuild again.
                        OneDriveDeltaLinkCache.Clear(remoteDir);
                        return new List<string>();
                    }
                    Action<IDriveItemDeltaCollectionPage> AddItems = (IDriveItemDeltaCollectionPage collection) =>
                    {
                        foreach (var i in collection.CurrentPage)
                        {
                            if (i.Folder != null) continue;
                            // The regex removes everything up to the last colon, e.g.
                            // '/drive/root:/Docs' + '/a.txt' becomes '/Docs/a.txt'; an item with
                            // no parent path and the name root yields '/root', which is skipped.
                            var path = i.ParentReference.Path + "/" + i.Name;
                            path = Regex.Replace(path, @"^.+:", "");
                            if (path == "/root")
                            {
                                continue;
                            }
                            result.Add(path);
                        }
                    };
                    AddItems(delta);
                    try
                    {
                        // Delta results are paged, and only the final page carries
                        // @odata.deltaLink, so paging must finish before the link can be saved.
                        while (delta.NextPageRequest != null)
                        {
                            delta = await delta.NextPageRequest.GetAsync();
                            AddItems(delta);
                        }
                        //Get Next Delta Link and save to file.
                        object dl;
                        // Without a delta link nothing is saved, but the built list is still
                        // returned.
                        if (delta.AdditionalData.TryGetValue("@odata.deltaLink", out dl))
                            if (dl != null)
                                if (!string.IsNullOrEmpty(dl.ToString()))
                                    OneDriveDeltaLinkCache.Save(remoteDir, dl.ToString(), result);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine(e);
                        OneDriveDeltaLinkCache.Clear(remoteDir);
                        return new List<string>();
                    }
                }

                return result;
            };
            // Returns the file items changed since the stored link; an unusable link triggers a
            // rebuild and returns no changes, so that pass reports nothing.
            Func<string, Task<List<DriveItem>>> PollForChanges = async (string remoteDir) =>
            {
                remoteDir = CloudProviderExtensions.FormatRemotePath(remoteDir);
                var storedDelta = OneDriveDeltaLinkCache.Load(remoteDir) ?? new Tuple<string?, List<string>?>(null, null);
                var deltaLink = storedDelta.Item1 ?? "";
                if (!await IsValidDeltaLink(deltaLink))
                {
                    initialFilePoll = await SetupDeltaLinkFileCaches(remoteDir, true);
                    return new List<DriveItem>();
                }

                //Get Changes
                var collectionPage = new DriveItemDeltaCollectionPage();
                // The stored link is used as a next-page request, so the loop fetches it first and
                // follows pages until none remain. The new link returned by the last page is not
                // stored here; a later rebuild stores a fresh one.
                collectionPage.InitializeNextPageRequest(Client, deltaLink);
                var result = new List<DriveItem>();
                IDriveItemDeltaCollectionPage page = collectionPage;
                while (page.NextPageRequest != null)
                {
                    page = await page.NextPageRequest.GetAsync();
                    foreach (var item in page)
                    {
                        if (item.Folder != null) continue;
                        // Folders and the root entry are skipped, so only file changes are
                        // returned.
                        if (item.Name == "root")
                        {
                            continue;
                        }
                        result.Add(item);
                    }
                }
                return result;
            };

            // ------------ DELTA-LINK SETUP ------------
            System.Diagnostics.Debug.WriteLine("Initializing Delta-Link File Caches...");
            // Reuses the saved cache when its link still works, so changes made while the session
            // was stopped are reported by the first poll.
            initialFilePoll = await SetupDeltaLinkFileCaches(RemoteDirectory, false);

            //Start the UpdateChecker
            isChecking = true;
            // Flags left over from an earlier run are cleared so they do not act on the new
            // thread.
            isResetRequested = false;
            ignoreNextUpdate = false;
            //Timeout for sleeping
            DateTime timeout = DateTime.MinValue;

            // timeout starts at DateTime.MinValue, so the first pass polls at once.
            updateChecker = new Thread(() =>
            {
                Status = PollingSessionStatus.Running;

                while (isChecking)
                {
                    try
                    {
                        //Reset 
                        if (isResetRequested)
                        {
                            // A Reset request is handled before the interval check, so it takes
                            // effect within about 200 ms.
                            initialFilePoll = SetupDeltaLinkFileCaches(RemoteDirectory, true).Result;
                            isResetRequested = false;
                            System.Diagnostics.Debug.WriteLine("UpdateChecker has been reset.");
                        }

                        //Timeout between intervals
                        if (DateTime.Now < timeout)
                        {
                            // Idles in 200 ms steps so Stop, Reset and Pause are seen quickly
                            // between polls.
                            Thread.Sleep(200);
                            continue;
                        }
                        // The next poll comes no sooner than PollingInterval, with 3 seconds as
                        // the floor, e.g. an interval of 1000 still waits 3000 ms. It is set
                        // before the pause check, so a paused session wakes once per interval only
                        // to skip.
                        timeout = DateTime.Now + TimeSpan.FromMilliseconds(Math.Max(PollingInterval, 3000));

                        //If paused, skip
                        if (Status == PollingSessionStatus.Paused)
                        {
                            System.Diagnostics.Debug.WriteLine("Updatechecker is paused.");
                            continue;
                        }

                        System.Diagnostics.Debug.WriteLine("Polling for changes... (OneDrive)");
                        // With no changes, or with no listeners, the cache is rebuilt anyway, so
                        // each such poll begins from a new delta link.
                        var driveItems = PollForChanges(RemoteDirectory).Result;

                        //If updated
                        if (driveItems.Count > 0)
                        {
                            //If ignoreresult is toggled, ignore the detected events.
                            if (ignoreNextUpdate)
                            {
                                // The ignored changes are absorbed by rebuilding the cache, which
                                // moves the delta link past them.
                                initialFilePoll = SetupDeltaLinkFileCaches(RemoteDirectory, true).Result;
                                ignoreNextUpdate = false;
                                System.Diagnostics.Debug.WriteLine("Update has been ignored.");
                                continue;
                            }

                            //Differentiate changes between Remote and Local
                            var changes = new List<string>();
                            var locale_changes = new List<string>();
                            var deletedFiles = new List<string>();
                            foreach (var change in driveItems)
                            {
                                //More info on whether this update was added, removed or updated can be found in the change.DeletedFile/change.AdditionalData. (see https://stackoverflow.com/questions/46863233/how-to-use-onedrive-api-to-check-for-changes)
                                if (!string.IsNullOrEmpty(change.ParentReference.Path))
                                {
                                    var item = change.ParentReference.Path + "/" + change.Name;
                                    item = Regex.Replace(item, @"^.+:", "");
                                    var local_change = CloudProviderExtensions.RemoteToLocal(item, localDirectory);
                                    if (File.Exists(local_change)) changes.Add(item);
                                    else locale_changes.Add(item);
                                }
                                else
                                {
                                    //handle intial_items
                                    foreach (var initialItem in initialFilePoll)
                                    {
                                        // Items without a parent path are treated as deletions.
                                        // Known files whose path ends with the item's name are
                                        // checked remotely and listed once if gone; matching is by
                                        // name suffix, so several known files can match one item.
                                        if (!initialItem.EndsWith(change.Name)) continue;
                                        if (deletedFiles.Contains(initialItem)) continue;
                                        if (!Provider.FileExistRemote(initialItem).Result)
                                            deletedFiles.Add(initialItem);
                                    }
                                }
                            }


                            //Run Update event, and reset initial download cache.
                            if (OnFilesUpdated != null && OnFilesUpdated.GetInvocationList().Length > 0)// Only initialize changes if the event is listening..
                            {
                                // The handler's return value decides whether the cache is rebuilt;
                                // when it returns false the stored link is kept, and the next poll
                                // starts again from it.
                                bool resetInitialPoll = OnFilesUpdated?.Invoke(changes, locale_changes, deletedFiles) ?? false;
                                if (resetInitialPoll)
                                    initialFilePoll = SetupDeltaLinkFileCaches(RemoteDirectory, true).Result;
                            }
                            else
                                initialFilePoll = SetupDeltaLinkFileCaches(RemoteDirectory, true).Result;
                        }
                        else initialFilePoll = SetupDeltaLinkFileCaches(RemoteDirectory, true).Result;
                    }
                    catch (Exception e)
                    {
                        // An error in a pass is logged, the cache is rebuilt if possible, and the
                        // loop waits a second before continuing; the interval timeout already set
                        // still applies.
                        System.Diagnostics.Debug.WriteLine(e);
                        try
                        {
                            initialFilePoll = SetupDeltaLinkFileCaches(RemoteDirectory, true).Result;
                        }
                        catch { }
                        Thread.Sleep(1000);
                    }
                    // Checked here so that a Stop during the pass exits without Status being set
                    // back.
                    if (!isChecking) { break; }
                    // A Pause or Stop that came during this iteration keeps its status.
                    if (Status != PollingSessionStatus.Paused && Status != PollingSessionStatus.Stopping) Status = PollingSessionStatus.Running;
                }
                // Only a Stop that set Stopping ends as Stopped; Stop's wait depends on this
                // change.
                isChecking = false;
                if (Status == PollingSessionStatus.Stopping)
                {
                    Status = PollingSessionStatus.Stopped;
                    System.Diagnostics.Debug.WriteLine("Updatechecker has been stopped.");
                }
            });
            // Background thread, so it does not keep the process alive.
            updateChecker.IsBackground = true;
            updateChecker.Start();
        }
    }
    #endregion
}
