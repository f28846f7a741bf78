/*
 * Runs one download at a time from the provider into a local folder and reports through events.
 * Download checks the login, re-authenticating when AuthOnError is set. It then starts a
 * background task that skips the file when the local copy already has the same hash, and otherwise
 * calls DownloadFile to fetch it in ranged chunks. downloader and downloadStopper are shared with
 * CancelDownload. Download clears both when the task ends, and CancelDownload waits for
 * downloadStopper to become null. In turn, Download waits for isCancellingDownload to clear before
 * raising its final event.
 */
using CloudProviders.Interfaces;
using CloudProviders.GoogleDrive.Misc;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using System.Diagnostics;
using System.Net.Http.Headers;

namespace CloudProviders.GoogleDrive.Sessions
{
    internal class GoogleDriveDownloadSession : IMAMPDownloadSession
    {
        /// <summary>
        /// Created by Download just before the task is built and set back to null after the task
        /// ends. CancelDownload polls for that null to know the task has finished.
        /// </summary>
        private CancellationTokenSource downloadStopper = null;
        /// <summary>
        /// Non-null only while a download task exists, which is what IsDownloading and the
        /// one-at-a-time check in Download rely on.
        /// </summary>
        private Task downloader = null;

        public Guid SessionID { get; } = Guid.NewGuid();
        public IMAMPCloudProvider Provider { get; private set; }

        public double DownloadProgress { get; private set; } = 0;

        public bool IsDownloading { get => downloader != null; }

        private long DefaultChunkSize = GlobalCloudConfig.DownloadChunkSize;
        private bool isCancellingDownload = false;
        /// <summary>
        /// Never set to true in this class, so Download uses remoteOrigin exactly as given instead
        /// of moving it under the app folder.
        /// </summary>
        private bool withFolders = false;

        public GoogleDriveDownloadSession(GoogleDriveProvider Provider)
        {
            this.Provider = Provider;
        }


        public event CloudProviderDownloadStartedHandler OnDownloadStarted;
        public event CloudProviderDownloadCompletedHandler OnDownloadCompleted;
        public event CloudProviderDownloadCancelledHandler OnDownloadCancelled;
        public event CloudProviderDownloadProgressUpdatedHandler OnDownloadProgressed;
        public event CloudProviderDownloadErrorHandler OnDownloadFailed;

        /// <summary>
        /// The two guards make repeated or idle cancels return at once without raising
        /// OnDownloadCancelled a second time.
        /// </summary>
        public async Task CancelDownload()
        {
            if (isCancellingDownload)
                return;

            if (!IsDownloading)
                return;

            isCancellingDownload = true;

            if (downloadStopper != null)
            {
                //Cancel the current download task.
                downloadStopper.Cancel();

                // Polls every 10 ms on a pool thread so the caller's await does not block;
                // downloadStopper becomes null only after Download's task has finished.
                Task waiter = new Task(() =>
                {
                    while (downloadStopper != null) Thread.Sleep(10);
                });

                waiter.Start();
                await waiter;
            }

            DownloadProgress = 0.00;

            OnDownloadCancelled?.Invoke(this);

            // Cleared last, because Download waits for this flag before it raises its own
            // completion or failure event.
            isCancellingDownload = false;
        }
        
        /// <summary>
        /// Resolves the remote path to an ID, reads the file's metadata, and writes the content to
        /// destination plus the remote name in 256 KiB range requests. It returns metadata
        /// describing the file, or null if building that fails.
        /// </summary>
        public async Task<CloudMeta?> DownloadFile(string origin, string destination, bool singularDownload)
        {
            int chunkSize = 262144;

            // Blocks on Result to turn the remote path into a file ID before any request is made.
            var fileResponseId = Provider.GetFileIDRemote(origin).Result;

            var service = (DriveService)Provider.GetCloudService();
            var fileRequest = service.Files.Get(fileResponseId);
            // "*" asks for every field, so Size, Name and Sha256Checksum are filled in the
            // response.
            fileRequest.Fields = "*";
            var fileResponse = fileRequest.Execute();

            long? size = fileResponse.Size;
            var rangeRequest = service.Files.Get(fileResponseId);
            string remoteName = fileResponse.Name;
            // GetFileName of a name that holds a path separator differs from the name itself. So
            // this rejects names that would leave the destination folder or name no file, such as
            // "", "." or "..".
            if (string.IsNullOrEmpty(remoteName) || remoteName == "." || remoteName == ".." || remoteName != System.IO.Path.GetFileName(remoteName))
                throw new CloudDownloadException("The remote file name is not a valid local file name.");

            // Joined by plain concatenation, so destination must end with its own separator.
            string fileSave = destination + remoteName;

            await using (var file = new System.IO.FileStream(fileSave, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
            {
                // Presizing lets every chunk be written at its own offset, and it also cuts off
                // any longer old content when the file already existed. A missing Size makes
                // size.Value throw here.
                file.SetLength(size.Value);

                // Example: 600000 bytes gives 600000 / 262144 = 2, plus 1, so 3 chunks. An exact
                // multiple such as 524288 also gives 3, the last of which starts at the end.
                long? chunks = size / chunkSize + 1;

                for (long index = 0; index < chunks; index++)
                {
                    // A cancel throws OperationCanceledException out to Download's task, which
                    // treats it as a cancel rather than a failure.
                    downloadStopper.Token.ThrowIfCancellationRequested();

                    Debug.WriteLine("Chunk: " + index + "/" + chunks);

                    long from = index * chunkSize;
                    // Range ends are inclusive, so chunk 1 covers bytes 262144 to 524287.
                    long to = from + chunkSize - 1;

                    // DownloadRange writes at the stream's current position, so the stream must
                    // sit at the chunk's start.
                    file.Seek(from, System.IO.SeekOrigin.Begin);
                    // A chunk that fails ends the download with its error, so no zeroed range is
                    // left in the file. A chunk that starts at the end has nothing to fetch.
                    var chunk = rangeRequest.DownloadRange(file, new RangeHeaderValue(from, to));
                    if (chunk.Status == DownloadStatus.Failed && from < size)
                        throw chunk.Exception;

                    // Measured before the current chunk is counted: with 3 chunks, index 2 reports
                    // 66.67, and Download raises 100 after the file is done.
                    DownloadProgress = 100d / chunks.Value * index;
                    OnDownloadProgressed?.Invoke(this, (decimal)DownloadProgress);
                }

                // Any failure while building the metadata yields null, which Download leaves out
                // of the list it reports.
                try
                {
                    return new CloudMeta()
                    {
                        ID = fileResponseId,
                        Hash = fileResponse.Sha256Checksum,
                        Path = origin.GetDirectoryFromRemoteFilepath(),
                        FileName = origin.GetRemoteFilename(),
                        Size = (ulong?)size
                    };
                }
                catch
                {
                }

                return null;
            }
        }


        /// <summary>
        /// Returns false after raising OnDownloadFailed when a download is active, the login fails
        /// or the destination is empty. Otherwise it runs the task and returns true, also when the
        /// download was cancelled.
        /// </summary>
        public async Task<bool> Download(string remoteOrigin, string localDestination)
        {
            if (IsDownloading)
            {
                OnDownloadFailed?.Invoke(this, new CloudDownloadException("There is already a download active."));
                return false;
            }

            if (!await Provider.IsLoggedIn())
            {
                if (Provider.AuthOnError)
                {
                    await Provider.Auth();

                    if (!(await Provider.IsLoggedIn()))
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

            if (String.IsNullOrEmpty(localDestination))
            {

                OnDownloadFailed?.Invoke(this, new CloudDownloadException("The Local Destination cannot be null or Empty."));
                return false;
            }

            // Raised before the task exists, so a handler sees IsDownloading as false.
            OnDownloadStarted?.Invoke(this);
            DownloadProgress = 0;

            Exception? lastError = null;
            List<CloudMeta> meta = new List<CloudMeta>();

            downloadStopper = new CancellationTokenSource();

            // Passing the token means a cancel issued before the task starts makes the await below
            // throw.
            downloader = new Task(() =>
            {

                #region Download Task
                try
                {
                    downloadStopper.Token.ThrowIfCancellationRequested();

                    if (withFolders)
                    {
                        remoteOrigin = remoteOrigin ?? "";
                        remoteOrigin = remoteOrigin.FormatRemotePath();
                        remoteOrigin = remoteOrigin.ToBRIDATIAFolder();
                    }

                    // Existence is checked first so a missing remote file fails with the message
                    // thrown below instead of an error from the hash lookup.
                    bool fileExists = Provider.FileExistRemote(remoteOrigin).Result;

                    downloadStopper.Token.ThrowIfCancellationRequested();

                    if (fileExists)
                    {
                        // Compares the same local path DownloadFile writes to: destination plus
                        // the remote file name.
                        if (!Provider.IsSameFile(localDestination + remoteOrigin.GetRemoteFilename(), remoteOrigin).Result)
                        {

                            // GetResult, unlike Result, gives a cancel as the
                            // OperationCanceledException itself, not wrapped in an AggregateException.
                            var result = DownloadFile(remoteOrigin, localDestination, true).GetAwaiter().GetResult();
                            if (result != null) meta.Add((CloudMeta)result);

                            Debug.WriteLine("File Downloaded. (" + remoteOrigin + ")");
                        }
                        else
                        {
                            Debug.WriteLine("File '" + remoteOrigin + "' already exists locally.");
                        }

                        // Set to 100 whether the file was fetched or skipped as already present.
                        DownloadProgress = 100;
                        OnDownloadProgressed?.Invoke(this, (decimal)DownloadProgress);
                    }
                    else
                    {
                        throw (new Exception("File missing on cloud provider directory."));
                    }
                }
                catch (Exception ex)
                {
                    // Every error, including a cancel thrown inside, is kept rather than rethrown
                    // so the code after the await decides how to report it.
                    lastError = ex;
                    Debug.WriteLine(ex);
                }
                #endregion Download Task
            }, downloadStopper.Token);
            
            downloader.Start();
            try
            {
                await downloader;
            }
            catch (OperationCanceledException ex)
            {
                // A cancel that comes before the task runs cancels the task itself.
                lastError = ex;
            }

            // Cleared before waiting on isCancellingDownload. CancelDownload keeps that flag set
            // until it sees downloadStopper null, so waiting first would never end.
            downloader = null;
            downloadStopper = null;

            DownloadProgress = 100;
            await Task.Run(() => { while (isCancellingDownload) Thread.Sleep(100); });

            if (lastError != null)
            {
                // Cancels count as success: they fall through to OnDownloadCompleted with whatever
                // metadata was gathered so far.
                if (!(lastError is OperationCanceledException) && !(lastError is TaskCanceledException))
                {
                    // Only the message is carried into the new exception; the original is written
                    // to the debug output.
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
}
