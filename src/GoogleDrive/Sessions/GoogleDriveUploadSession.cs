/*
 * Uploads a local file, or every file under a local folder, to the provider one upload at a time
 * and reports through events. Upload checks the login, then runs a background task that skips
 * items whose remote copy has the same hash. For the rest it calls UploadFile, which ensures the
 * destination folder exists, creates a Drive file under it and sends the content in resumable
 * chunks. uploader and uploadStopper follow the same handshake with CancelUpload as in downloads:
 * Upload nulls both when the task ends, CancelUpload waits for that, and Upload waits for
 * isCancellingUpload to clear before its final event.
 */
using CloudProviders.CloudHelpers;
using CloudProviders.Interfaces;
using CloudProviders.GoogleDrive.Misc;
using Google.Apis.Drive.v3;
using System.Diagnostics;
using File = Google.Apis.Drive.v3.Data.File;
using Google.Apis.Upload;
using System.Threading.Tasks;

namespace CloudProviders.GoogleDrive.Sessions
{
    internal class GoogleDriveUploadSession : IMAMPUploadSession
    {
        /// <summary>
        /// Created by Upload before the task is built and nulled after it ends; CancelUpload polls
        /// for that null.
        /// </summary>
        private CancellationTokenSource uploadStopper = null;
        /// <summary>
        /// Non-null only while an upload task exists, backing IsUploading and the one-at-a-time
        /// check.
        /// </summary>
        private Task uploader = null;

        public Guid SessionID { get; } = Guid.NewGuid();
        public IMAMPCloudProvider Provider { get; private set; }

        public double UploadProgress { get; private set; } = 0;

        public bool IsUploading { get => uploader != null; }

        /// <summary>
        /// Never set to true in this class, so Upload uses remoteDestination as given and leaves
        /// folder creation to UploadFile.
        /// </summary>
        private bool withFolders = false;
        private bool isCancellingUpload = false;

        public GoogleDriveUploadSession(GoogleDriveProvider Provider)
        {
            this.Provider = Provider;
        }

        public event CloudProviderUploadStartedHandler OnUploadStarted;
        public event CloudProviderUploadCompletedHandler OnUploadCompleted;
        public event CloudProviderUploadCancelledHandler OnUploadCancelled;
        public event CloudProviderUploadProgressUpdatedHandler OnUploadProgressed;
        public event CloudProviderUploadErrorHandler OnUploadFailed;

        /// <summary>
        /// A cancel takes effect at the next progress callback of a single-file upload, or before
        /// the next file of a folder upload.
        /// </summary>
        public async Task CancelUpload()
        {
            if (isCancellingUpload)
                return;

            if (!IsUploading)
                return;

            isCancellingUpload = true;

            if (uploadStopper != null)
            {
                //Cancel the current upload task.
                uploadStopper.Cancel();

                // Polls every 10 ms on a pool thread until Upload has nulled uploadStopper after
                // its task finished.
                Task waiter = new Task(() =>
                {
                    while (uploadStopper != null) Thread.Sleep(10);
                });

                waiter.Start();
                await waiter;
            }

            UploadProgress = 0;

            OnUploadCancelled?.Invoke(this);

            // Cleared last, because Upload waits for this flag before reporting its result.
            isCancellingUpload = false;
        }

        /// <summary>
        /// Upload a file from your local pc to google drive(create a file)
        /// </summary>
        /// <param name="localOrigin"> your file path</param>
        /// <param name="remoteDestination"> your path in google drive</param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public async Task<CloudMeta?> UploadFile(string localOrigin, string remoteDestination, Action<decimal> progressCallback = null)
        {
            // Read first so each progress event can be turned into a fraction; a missing file
            // throws here.
            long sizefile = new System.IO.FileInfo(localOrigin).Length;

            // Here we upload Drive metadata of the file.
            string filename = System.IO.Path.GetFileName(localOrigin);

            // The file goes into the remote destination folder, which is made first if missing.
            await Provider.CreateFolder(remoteDestination);
            // Every file gets the app's zip MIME type and a fixed description, whatever its
            // content. The parent is the folder ID looked up after CreateFolder.
            File fileMetadata = new File()
            {
                Name = filename,
                Description = "Cloudhost file",
                MimeType = Constants.AppZipMimeType,
                Parents = new List<string> { await Provider.GetFileIDRemote(remoteDestination) },
            };

            // Next we establish the media stream
            using var stream = new System.IO.FileStream(localOrigin, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            // Last we create the Files command with its parameters and upload the file
            var request = ((DriveService)Provider.GetCloudService()).Files.Create(fileMetadata, stream, Constants.AppZipMimeType);

            // "*" makes the response body carry Id, Name, Size and Sha256Checksum for the metadata
            // below.
            request.Fields = "*";
            // The smallest allowed chunk gives the most progress events, and each event is a point
            // where progressCallback can act.
            request.ChunkSize = ResumableUpload.MinimumChunkSize;
            // The file size is captured in the handler so each event can be turned into a
            // percentage.
            request.ProgressChanged += (progress) => Request_ProgressChanged(progress, sizefile, progressCallback);

            var upload = await Task.Run(() => request.UploadAsync());
            // A failed upload ends with its error, so Upload reports it.
            if (upload.Status == UploadStatus.Failed)
                throw upload.Exception;

            // Holds the created file's metadata once the upload has succeeded.
            var res = request.ResponseBody;

            try
            {
                return new CloudMeta()
                {
                    ID = res.Id,
                    FileName = res.Name,
                    Path = remoteDestination.FormatRemotePath(),
                    Hash = res.Sha256Checksum,
                    Size = (ulong?)res.Size
                };
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Example: 131072 bytes sent of 524288 gives 0.25, reported as 25. A zero-byte file counts
        /// as wholly sent.
        /// </summary>
        private void Request_ProgressChanged(Google.Apis.Upload.IUploadProgress obj, long sizefile, Action<decimal> progressCallback = null)
        {
            decimal fraction = sizefile == 0 ? 1 : (decimal)obj.BytesSent / sizefile;

            decimal percentage = fraction * 100;


            // Used only in the debug lines below; the reported percentage comes from fraction.
            double sentBytesTimes100 = obj.BytesSent * 100;


            Debug.WriteLine("d:\\date.txt", System.DateTime.Now.ToString("hh:mm:ss.fff") + obj.Status + " - " + obj.BytesSent + "____" + sentBytesTimes100.ToString("0.00") + Environment.NewLine);

            Debug.WriteLine(System.DateTime.Now.ToString("hh:mm:ss.fff")  + obj.Status + " - " + obj.BytesSent + "____" + sentBytesTimes100 + "<br>");
            Debug.WriteLine(System.DateTime.Now.ToString("hh:mm:ss.fff")  + obj.Status + " - " + obj.BytesSent + "____" + sentBytesTimes100 + "<br>");

            if (progressCallback != null)
            {
                //optional delegate call to let the remote service be cancellable
                progressCallback(percentage);
            }
        }

        /// <summary>
        /// Returns false after raising OnUploadFailed when an upload is active or the login fails.
        /// Unlike Download it has no empty-path check, so a missing local path fails inside the
        /// task instead.
        /// </summary>
        public async Task<bool> Upload(string localOrigin, string remoteDestination)
        {
            if (IsUploading)
            {
                OnUploadFailed?.Invoke(this, new CloudUploadException("There is already an upload active."));
                return false;
            }

            if (!await Provider.IsLoggedIn())
            {
                if (Provider.AuthOnError)
                {
                    await Provider.Auth();

                    if (!(await Provider.IsLoggedIn()))
                    {
                        OnUploadFailed?.Invoke(this, new CloudUploadException("User is not authenticated."));
                        return false;
                    }
                }
                else
                {
                    OnUploadFailed?.Invoke(this, new CloudUploadException("User is not authenticated."));
                    return false;
                }
            }

            // Raised before the task exists, so a handler sees IsUploading as false.
            OnUploadStarted?.Invoke(this);

            if (withFolders)
            {
                remoteDestination = remoteDestination.FormatRemotePath();
                remoteDestination = remoteDestination.ToBRIDATIAFolder();

                await Provider.CreateFolder(remoteDestination);
            }

            Exception? lastError = null;
            List<CloudMeta> meta = new List<CloudMeta>();

            uploadStopper = new CancellationTokenSource();

            // Passing the token means a cancel issued before the task starts makes the await below
            // throw.
            uploader = new Task(() =>
            {
                // Reset inside the task, so it only changes once the upload actually runs.
                UploadProgress = 0;
                try
                {
                    uploadStopper.Token.ThrowIfCancellationRequested();

                    if (System.IO.File.Exists(localOrigin))
                    {
                        // The remote path compared is the destination joined with "/" and the
                        // local file name, which is where UploadFile puts it.
                        if (!Provider.IsSameFile(localOrigin, remoteDestination + "/" + System.IO.Path.GetFileName(localOrigin)).Result)
                        {
                            Debug.WriteLine("Uploading '" + localOrigin + "'...");

                            // GetResult, unlike Result, gives a cancel as the
                            // OperationCanceledException itself, not wrapped in an AggregateException.
                            var result = UploadFile(localOrigin, remoteDestination, (prog) =>
                            {
                                //Cancel the upload operation when needed.
                                uploadStopper.Token.ThrowIfCancellationRequested();

                                // Rounded to two places, so 33.3333 becomes 33.33.
                                UploadProgress = (double)Decimal.Round(prog, 2);
                                OnUploadProgressed?.Invoke(this, (decimal)UploadProgress);
                            }).GetAwaiter().GetResult();

                            Debug.WriteLine("Uploaded '" + localOrigin + "'.");

                            if (result != null)
                                meta.Add((CloudMeta)result);

                            // Raises 100 directly; UploadProgress itself is only set to 100 after
                            // the branch.
                            OnUploadProgressed?.Invoke(this, 100);
                        }
                        else
                        {
                            Debug.WriteLine("File '" + localOrigin + " already exists remotely.'");
                        }
                    }
                    else if (System.IO.Directory.Exists(localOrigin))
                    {
                        var info = new System.IO.DirectoryInfo(localOrigin);

                        // The list is taken once, so files added during the upload are not seen.
                        var files = info.GetFiles("", System.IO.SearchOption.AllDirectories);
                        int done = 0;
                        foreach (var file in files)
                        {
                            // A cancel takes effect between files.
                            uploadStopper.Token.ThrowIfCancellationRequested();

                            // A file reported missing is skipped without counting toward done, so
                            // the loop's progress can stop below 100 until it is set after the
                            // loop.
                            if (!file.Exists)
                            {
                                continue;
                            }

                            // Built from remoteDestination, then the file's folder, given a
                            // trailing backslash and passed through LocalToRemote against
                            // localOrigin, then the file name.
                            string newRemotePath = (remoteDestination + (System.IO.Path.GetDirectoryName(file.FullName) + "\\").LocalToRemote(localOrigin) + "/" + file.Name).FormatRemotePath();
                            if (!Provider.IsSameFile(file.FullName, newRemotePath).Result)
                            {
                                Debug.WriteLine(file.FullName + " || '" + newRemotePath + "'");
                                Debug.WriteLine("Uploading '" + file.FullName + "'...");

                                // The same path without the file name, since UploadFile adds the
                                // name itself.
                                string newDestination = (remoteDestination + (System.IO.Path.GetDirectoryName(file.FullName) + "\\").LocalToRemote(localOrigin)).FormatRemotePath();
                                // The empty callback leaves the cancel check to the start of each
                                // file. Result wraps any error in an AggregateException, unlike
                                // GetResult in the single-file branch.
                                var result = UploadFile(file.FullName, newDestination, (prog) => {
                                }).Result;

                                if (result != null)
                                    meta.Add((CloudMeta)result);

                                Debug.WriteLine("Uploaded '" + file.FullName + "'.");
                            }
                            else
                            {
                                Debug.WriteLine("File '" + file.FullName + " already exists remotely.'");
                            }

                            // Example: the second of 4 files gives 100 / 4 * 2 = 50.00, and the
                            // first of 3 gives 33.33.
                            UploadProgress = (double)Decimal.Round(100m / files.Length * ++done, 2);
                            OnUploadProgressed?.Invoke(this, (decimal)UploadProgress);
                        }
                    }
                    else
                    {
                        throw new CloudUploadException("The local file/folder doesn't exist.");
                    }
                    // Reached only without an error, so a failed upload keeps its last progress
                    // value.
                    UploadProgress = 100;
                }
                catch (Exception ex)
                {
                    // Errors, cancels included, are kept for the code after the await to sort out.
                    lastError = ex;
                }
            }, uploadStopper.Token);
            
            uploader.Start();
            try
            {
                await uploader;
            }
            catch (OperationCanceledException ex)
            {
                // A cancel that comes before the task runs cancels the task itself.
                lastError = ex;
            }

            // Nulled before waiting on isCancellingUpload, since CancelUpload holds that flag
            // until it sees uploadStopper null.
            uploader = null;
            uploadStopper = null;

            await Task.Run(() => { while (isCancellingUpload) Thread.Sleep(100); });

            if (lastError != null)
            {
                // Cancels count as success and fall through to OnUploadCompleted with the metadata
                // gathered so far.
                if (!(lastError is OperationCanceledException) && !(lastError is TaskCanceledException))
                {
                    OnUploadFailed?.Invoke(this, new CloudUploadException(lastError.Message));
                    Debug.WriteLine(lastError);
                    return false;
                }
            }

            OnUploadCompleted?.Invoke(this, meta);
            return true;
        }
    }
}
