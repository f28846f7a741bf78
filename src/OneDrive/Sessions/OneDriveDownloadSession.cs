/*
 * Downloads a remote OneDrive file or folder tree to a local directory on a background task, and
 * reports progress and outcome through the session's events. Download checks login and inputs,
 * then runs a task. The task either fetches one file, or lists the remote folder recursively and
 * fetches each item whose local copy differs, collecting metadata for the completion event.
 * DownloadFile resolves one remote item through Graph and streams its download URL to disk.
 * CancelDownload signals the shared token source and waits until Download has cleared it, so a
 * cancel's event comes before Download's own completion handling.
 */
using CloudProviders.OneDrive.Misc;
using Microsoft.Graph;
using System.Diagnostics;
using System.IO;
using System.Net;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace CloudProviders.OneDrive.Sessions
{
    #region Download Session
    /// <summary>
    /// The class that that manages downloading a specific remote OneDrive folderpath && any registered subfolders.
    /// </summary>
    internal class OneDriveDownloadSession : IMAMPDownloadSession
    {
        /// <summary>
        /// Created for each Download run and set back to null when the run ends; CancelDownload
        /// polls for that null to know the run has stopped.
        /// </summary>
        CancellationTokenSource? downloadStopper = null;
        /// <summary>
        /// Non-null while a run is active; IsDownloading is derived from it, so a second Download
        /// call is refused until it is cleared.
        /// </summary>
        Task? downloader = null;

        public Guid SessionID { get; } = Guid.NewGuid();

        //INTERFACE EVENTS
        public event CloudProviderDownloadStartedHandler? OnDownloadStarted;
        public event CloudProviderDownloadCompletedHandler? OnDownloadCompleted;
        public event CloudProviderDownloadCancelledHandler? OnDownloadCancelled;
        public event CloudProviderDownloadProgressUpdatedHandler? OnDownloadProgressed;
        public event CloudProviderDownloadErrorHandler? OnDownloadFailed;
        //INTERFACE PROPERTIES
        /// <summary>The parent CloudProvider that this Session is attached to.</summary>
        public IMAMPCloudProvider Provider { get; private set; }
        public bool IsDownloading { get => downloader != null; }
        /// <summary>
        /// Percentage from 0 to 100: reset at the start of a run and on cancel, and forced to 100
        /// when a run ends.
        /// </summary>
        public double DownloadProgress { get; private set; } = 0;
        //OTHERS
        GraphServiceClient Client { get => ((OneDriveProvider)Provider).Client; }
        /// <summary>
        /// Guards against overlapping cancels and is also polled by Download, which holds back its
        /// final events until a cancel has finished.
        /// </summary>
        bool isCancellingDownload = false;
        /// <summary>
        /// Size threshold in bytes: files up to this size take the single stream copy, and larger
        /// ones are read in buffers of this size so progress can be reported.
        /// </summary>
        long DefaultChunkSize = GlobalCloudConfig.DownloadChunkSize;

        /// <summary>
        /// Constructor.
        /// </summary>
        public OneDriveDownloadSession(OneDriveProvider Provider)
        {
            this.Provider = Provider;
        }

        /// <summary>
        /// Cancels the active download and waits until it has stopped.
        /// </summary>
        public async Task CancelDownload()
        {
            // A second cancel while one is running, or a cancel with no active run, returns at
            // once without raising OnDownloadCancelled.
            if (isCancellingDownload) return;
            if (!IsDownloading) return;

            isCancellingDownload = true;

            // SIGNAL CANCELLATION
            if (downloadStopper != null)
            {
                // Cancellation is cooperative: the worker sees it only at its
                // ThrowIfCancellationRequested checks, so a file already being written finishes
                // first.
                downloadStopper.Cancel();
                // Busy-waits on a pool thread until Download clears downloadStopper after its task
                // ends.
                var waiter = new Task(() =>
                {
                    while (downloadStopper != null) Thread.Sleep(10);
                });
                waiter.Start();
                await waiter;
            }

            DownloadProgress = 0;
            // Raised after the wait; Download meanwhile blocks on isCancellingDownload, so it
            // continues only after this event.
            OnDownloadCancelled?.Invoke(this);

            isCancellingDownload = false;
        }

        /// <summary>
        /// Performs a Download on a single remote file.
        /// </summary>
        /// <param name="origin">The Remote file to Download.</param>
        /// <param name="destination">The Local path to Download it to.</param>
        /// <returns>The metadata of the downloaded file, or null if the item is no file with a size and a download URL. A transfer that fails throws.</returns>
        public async Task<CloudMeta?> DownloadFile(string origin, string destination, bool singularDownload)
        {
            // An empty origin or destination gives null without touching the network.
            if (string.IsNullOrEmpty(origin)) return null;
            if (string.IsNullOrEmpty(destination)) return null;
            destination = Helpers.FixPath(destination);
            destination = Helpers.Utf8ToUtf16(destination);
            DriveItem? item = null;
            CloudMeta? result = null;

            try
            {
                // Lookup failures are only logged; item stays null and the method returns null
                // below.
                item = await Client.Me.Drive.Root.ItemWithPath(origin).Request().GetAsync();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }
            
            if (item == null) return null;
            // Folders have no File facet and are rejected, as are items with no reported size.
            if (item.File == null) return null;
            if (item.Size == null) return null;

            // If any of these reads throws, result stays null; the download below still runs, and
            // the method then returns null.
            try
            {
                CloudMeta info = new();
                info.ID = item.Id;
                info.Hash = item.File.Hashes.GetFirstValidHash();
                info.Path = origin.GetDirectoryFromRemoteFilepath();
                info.FileName = origin.GetRemoteFilename();
                info.Size = (ulong?)item.Size;
                result = info;
            }
            catch
            {
            }

            try
            {
                //Get DownloadURL
                var downloadUrl = "";
                object dlUrl;
                // The pre-authenticated download URL comes in the item's additional data rather
                // than as a typed property; without it nothing is written.
                item.AdditionalData.TryGetValue("@microsoft.graph.downloadUrl", out dlUrl);
                if (dlUrl == null) return null;
                downloadUrl = dlUrl.ToString();
                if (string.IsNullOrEmpty(downloadUrl)) return null;

                //Handle destination
                if (File.Exists(destination)) destination = Path.GetDirectoryName(destination);
                // Together with the check above, destination is treated as a directory. An
                // existing file path is swapped for its folder, the folder is created, and the
                // item's name is appended, e.g. C:\dl\old.txt with item a.txt becomes C:\dl\a.txt.
                if (!Directory.Exists(destination)) Directory.CreateDirectory(destination);
                if (!destination.EndsWith(Path.DirectorySeparatorChar)) destination += Path.DirectorySeparatorChar;
                destination += item.Name;

                // Small files are copied in one stream with no progress events; an existing file
                // is deleted first because FileMode.CreateNew fails if the path exists.
                if (item.Size <= DefaultChunkSize)
                {
                    using var client = new HttpClient();
                    if (File.Exists(destination)) File.Delete(destination);
                    using Stream s = await client.GetStreamAsync(downloadUrl);
                    using var fs = new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite, 4096);
                    await s.CopyToAsync(fs);
                }
                else
                {
                    // Large files use a blocking HttpWebRequest read loop inside the async method,
                    // so progress can be reported after each buffer.
                    if (File.Exists(destination)) File.Delete(destination);

                    var httpRequest = (HttpWebRequest)WebRequest.Create(downloadUrl);
                    httpRequest.Method = "GET";
                    using (var httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                    using (var responseStream = httpResponse.GetResponseStream())
                    using (var localFileStream = new FileStream(destination, FileMode.Create))
                    {
                        var buffer = new byte[DefaultChunkSize];
                        long totalBytesRead = 0;
                        int bytesRead;

                        while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            totalBytesRead += bytesRead;
                            localFileStream.Write(buffer, 0, bytesRead);
                            if (singularDownload)
                            {
                                // Percentage of bytes written, e.g. 250 of 1000 bytes gives
                                // 100/1000*250 = 25; reported only for a single-file download,
                                // since a folder run reports per item instead.
                                DownloadProgress = 100d / item.Size.Value * totalBytesRead;
                                OnDownloadProgressed?.Invoke(this, (decimal)DownloadProgress);
                            }
                        }
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                // Transfer errors are logged and rethrown, so in a folder run one failing file
                // ends the whole run through the worker's catch.
                throw;
            }
        }

        /// <summary>
        /// Starts the Download Task on a remote filepath.
        /// </summary>
        /// <param name="remoteOrigin">File or folder to download.</param>
        /// <param name="localDestination">Local directory to download to.</param>
        public async Task<bool> Download(string remoteOrigin, string localDestination)
        {
            // Check validity for download
            if (IsDownloading)
            {
                OnDownloadFailed?.Invoke(this, new CloudDownloadException("There is already a download active."));
                return false;
            }
            // When not logged in, a provider with AuthOnError gets one Auth attempt and is checked
            // again; otherwise the run fails at once.
            if (!await Provider.IsLoggedIn())
            {
                if (Provider.AuthOnError)
                {
                    await Provider.Auth();
                    if (!await Provider.IsLoggedIn())
                    {
                        OnDownloadFailed?.Invoke(this, new CloudDownloadException("User is not authenticated in."));
                        return false;
                    }
                }
                else
                {
                    OnDownloadFailed?.Invoke(this, new CloudDownloadException("User is not authenticated in."));
                    return false;
                }
            }
            // Only localDestination is checked here; a null remoteOrigin is turned into an empty
            // path inside the task.
            if (string.IsNullOrEmpty(localDestination))
            {
                OnDownloadFailed?.Invoke(this, new CloudDownloadException("The Local Destination cannot be null or Empty."));
                return false;
            }

            // Each check above fails through OnDownloadFailed before this point, so
            // OnDownloadStarted is raised only for runs that actually begin.
            OnDownloadStarted?.Invoke(this);

            DownloadProgress = 0;
            Exception? lastError = null;
            List<CloudMeta> meta = new();
            // Start Download Task
            downloadStopper = new();
            // The worker blocks on provider calls with .Result and checks the token between steps
            // and between items.
            downloader = new Task(() =>
            {
                try
                {
                    downloadStopper.Token.ThrowIfCancellationRequested();

                    //Fix Directories
                    remoteOrigin = remoteOrigin ?? "";
                    remoteOrigin = CloudProviderExtensions.FormatRemotePath(remoteOrigin);
                    remoteOrigin = remoteOrigin.ToBRIDATIAFolder();

                    // Whether the path names a remote file decides between the single-file branch
                    // and the recursive folder branch.
                    bool singleFile = Provider.FileExistRemote(remoteOrigin).Result;
                    downloadStopper.Token.ThrowIfCancellationRequested();
                    if (singleFile)
                    {
                        // The same local path that DownloadFile writes, with or without a separator
                        // at the end of localDestination.
                        if (!Provider.IsSameFile(Path.Combine(localDestination, remoteOrigin.GetRemoteFilename()), remoteOrigin).Result)
                        {
                            var r = DownloadFile(remoteOrigin, localDestination, true).Result;
                            if (r.HasValue) meta.Add(r.Value);
                            Debug.WriteLine($"File Downloaded. ({remoteOrigin})");
                        }
                        else Debug.WriteLine($"File '{remoteOrigin}' already exists locally.");
                        // A single file ends at 100 even when it was skipped as already identical.
                        DownloadProgress = 100;
                        OnDownloadProgressed?.Invoke(this, (decimal)DownloadProgress);
                    }
                    else
                    {
                        // Items are processed in list order, and each counts once toward progress,
                        // whether it is downloaded or not.
                        List<CloudItem> items = Provider.ListFiles(remoteOrigin, recursive: true).Result;
                        int completed = 0;
                        int max = items.Count;
                        foreach (CloudItem item in items)
                        {
                            downloadStopper.Token.ThrowIfCancellationRequested();

                            bool downloaded = false;
                            // Strips remoteOrigin from the item's path and maps the rest under
                            // localDestination, so the local tree mirrors the remote one below the
                            // origin.
                            string localpath = CloudProviderExtensions.RemoteToLocal(Helpers.TrimStart(item.Path, remoteOrigin).FormatRemotePath(), localDestination);
                            //Identify whether file should be re-downloaded.
                            if (!Provider.IsSameFile(localpath, item.Path).Result)
                            {
                                Debug.WriteLine($"{localpath} || {item.Path}");
                                // A directory or stale file at the target path is removed so the
                                // file can be written there; DownloadFile gets the parent folder
                                // and appends the item's own name.
                                if (Directory.Exists(localpath)) Directory.Delete(localpath, true);
                                if (File.Exists(localpath)) File.Delete(localpath);
                                //Download file.
                                var r = DownloadFile(item.Path, Path.GetDirectoryName(localpath), false).Result;
                                if (r.HasValue) meta.Add(r.Value);
                                downloaded = true;
                            }

                            // Progress by item count, rounded to two decimals, e.g. 1 of 3 done
                            // gives 100/3*1 = 33.33.
                            DownloadProgress = (double)Decimal.Round((decimal)(100d / max * (++completed)), 2);
                            OnDownloadProgressed?.Invoke(this, (decimal)DownloadProgress);
                            if (downloaded) Debug.WriteLine($"Downloaded || Progress: {DownloadProgress}% || {completed}/{max} items.\n");
                            else Debug.WriteLine($"File '{item.Path}' is the same Locally.");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions, cancellation included, end the task here; only a cancel that
                    // comes before the task runs is thrown by awaiting it.
                    lastError = e;
                    Debug.WriteLine(e);
                }

            }, downloadStopper.Token);
            // Start is needed because the task was built with new Task rather than Task.Run.
            downloader.Start();
            try
            {
                await downloader;
            }
            catch (OperationCanceledException e)
            {
                lastError = e;
            }
            // Clearing these ends CancelDownload's wait and lets IsDownloading report false again.
            downloader = null;
            downloadStopper = null;
            DownloadProgress = 100;

            // Wait for cancellation to finish if it's done.
            await Task.Run(() =>
            {
                while (isCancellingDownload) Thread.Sleep(100);
            });

            // Cancellation is not treated as a failure: a cancelled run still reaches
            // OnDownloadCompleted with the metadata gathered so far and returns true.
            if (lastError != null)
            {
                if (!(lastError is OperationCanceledException) && !(lastError is TaskCanceledException))
                {
                    OnDownloadFailed?.Invoke(this, new CloudDownloadException(lastError.Message));
                    Debug.WriteLine(lastError);
                    return false;
                }
            }

            Debug.WriteLine("Done Downloading.");
            OnDownloadCompleted?.Invoke(this, meta);
            return true;
        }
    }
    #endregion
}
