/*
 * Uploads a local file, or every file under a local folder, to an FTP folder on a background task,
 * with started, progress, cancelled, completed and failed events. Upload checks that no upload is
 * active and that the provider is logged in. It then runs a worker that skips each file IsSameFile
 * reports unchanged and passes the rest to UploadFile. UploadFile streams the file to its server
 * path with overwrite, reads the new item back and builds CloudMeta with the file's SHA-256.
 * CancelUpload cancels uploadStopper and waits until Upload clears it; Upload then waits for the
 * cancel to finish before raising completion or failure, and a cancel counts as completion.
 */
using CloudProviders.Interfaces;
using FluentFTP;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;

namespace CloudProviders.FTP.Sessions
{
    internal class FTPUploadSession : IMAMPUploadSession
    {
        #region Upload Progress

        /// <summary>
        /// Both are set only while Upload runs; IsUploading tests uploader, and CancelUpload polls
        /// until uploadStopper is null again.
        /// </summary>
        private System.Threading.CancellationTokenSource uploadStopper = null;
        private Task uploader = null;
        public Guid SessionID { get; } = Guid.NewGuid();
        public double UploadProgress { get; private set; } = 0;
        private bool withFolders = false;
        /// <summary>
        /// Set during CancelUpload, which makes a repeated cancel return at once and holds back
        /// Upload's final events until OnUploadCancelled has been raised.
        /// </summary>
        private bool isCancellingUpload = false;
        #endregion

        public FTPUploadSession(FTPProvider Provider)
        {
            this.Provider = Provider;
        }

        public event CloudProviderUploadStartedHandler OnUploadStarted;
        public event CloudProviderUploadCompletedHandler OnUploadCompleted;
        public event CloudProviderUploadCancelledHandler OnUploadCancelled;
        public event CloudProviderUploadProgressUpdatedHandler OnUploadProgressed;
        public event CloudProviderUploadErrorHandler OnUploadFailed;

        public IMAMPCloudProvider Provider { get; private set; }

        public bool IsUploading => uploader != null;

        public async Task CancelUpload()
        {
            if (isCancellingUpload) return;
            if (!IsUploading) return;
            isCancellingUpload = true;
            if (uploadStopper != null)
            {
                uploadStopper.Cancel();
                // Polls every 10 ms until Upload clears uploadStopper after the worker ends.
                Task waiter = new Task(() =>
                {
                    while (uploadStopper != null) Thread.Sleep(10);
                });
                waiter.Start();
                await waiter;
            }
            UploadProgress = 0;
            OnUploadCancelled?.Invoke(this);
            isCancellingUpload = false;
        }

        #region Upload

        /// <summary>
        /// Uploads a File.
        /// </summary>
        public async Task<CloudMeta?> UploadFile(string localOrigin, string remoteDestination, Action<decimal> progressCallback = null)
        {
            long sizefile = new FileInfo(localOrigin).Length;
            string filename = Path.GetFileName(localOrigin);
            // The file's path on the server, below the base directory; missing folders are made.
            string remoteFile = Provider.GetFileIDRemote(remoteDestination + "/" + filename).Result;
            // The provider's service object is cast to FluentFTP's FtpClient; the cast throws if
            // the provider returns another type.
            FtpClient client = (FtpClient)Provider.GetCloudService();

            using System.IO.FileStream stream = new System.IO.FileStream(localOrigin, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            // File size is read once before the upload, so progress is measured against the length
            // at the start. A transfer that the server or the network fails ends with an error.
            if (client.UploadStream(stream, remoteFile, FtpRemoteExists.Overwrite, true, (FtpProgress progress) => Upload_ProgressChanged(progress, sizefile, progressCallback)) == FtpStatus.Failed)
                throw new CloudUploadException("The upload of '" + localOrigin + "' failed.");
            // Reading the item back after the upload gives the server's full name and size for the
            // metadata.
            FtpListItem res = client.GetObjectInfo(remoteFile);

            try
            {

                CloudMeta meta = new CloudMeta();
                // ID is the server's full path of the item, while Path is the requested
                // destination in normalized form.
                meta.ID = res.FullName;
                meta.FileName = res.Name;
                meta.Path = remoteDestination.FormatRemotePath();
                // The SHA-256 of the bytes sent, in lowercase hex.
                stream.Position = 0;
                meta.Hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
                meta.Size = (ulong?)res.Size;

                return meta;
            }
            catch { }
            return null;

        }
        /// <summary>
        /// percentage = TransferredBytes / size * 100. For example, 524288 of 1,048,576 bytes gives 50. A
        /// zero-length file counts as wholly sent.
        /// </summary>
        private void Upload_ProgressChanged(FtpProgress obj, long sizefile, Action<decimal> progressCallback = null)
        {
            decimal fraction = sizefile == 0 ? 1 : (decimal)obj.TransferredBytes / sizefile;
            decimal percentage = fraction * 100;
            double sentBytesTimes100 = obj.TransferredBytes * 100;
            System.Diagnostics.Debug.WriteLine("d:\\date.txt", DateTime.Now.ToString("hh:mm:ss.fff") + obj.Progress.ToString() + " - " + obj.TransferredBytes.ToString() + "____" + sentBytesTimes100.ToString("0.00") + Environment.NewLine);
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + obj.Progress.ToString() + " - " + obj.TransferredBytes.ToString() + "____" + sentBytesTimes100.ToString() + "<br>");
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + obj.Progress.ToString() + " - " + obj.TransferredBytes.ToString() + "____" + sentBytesTimes100.ToString() + "<br>");
            // The callback is optional; without one, progress is only written to debug output.
            if (progressCallback != null)
            {
                progressCallback(percentage);
            }
        }


        /// <summary>
        /// Uploads a local file or all files of a local folder to remote.
        /// </summary>
        public async Task<bool> Upload(string localOrigin, string remoteDestination)
        {
            #region Check Upload Validity/
            if (IsUploading)
            {
                OnUploadFailed?.Invoke(this, new CloudUploadException("There is already an upload active."));
                return false;
            }

            // Auth is tried once, and only when AuthOnError is true.
            if (await Provider.IsLoggedIn() == false)
            {
                if (Provider.AuthOnError == true)
                {
                    await Provider.Auth();
                    if (await Provider.IsLoggedIn() == false)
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

            OnUploadStarted?.Invoke(this);
            #endregion
            // With folders on, the destination is normalized and created before the worker starts
            // and outside its try, so an error here reaches the caller instead of OnUploadFailed.
            if (withFolders == true)
            {
                remoteDestination = remoteDestination.FormatRemotePath();
                remoteDestination = remoteDestination.ToBRIDATIAFolder();
                await Provider.CreateFolder(remoteDestination);
            }



            
            Exception lastError = null;
            List<CloudMeta> meta = new List<CloudMeta>();
            uploadStopper = new CancellationTokenSource();
            uploader = new Task(() =>
            {
                UploadProgress = 0;

                try
                {
                    uploadStopper.Token.ThrowIfCancellationRequested();
                    
                    if (File.Exists(localOrigin))
                    {
                        // For a single file the remote path is the destination, a slash and the
                        // file name, the same path UploadFile builds before asking for its server
                        // path.
                        if (Provider.IsSameFile(localOrigin, remoteDestination + "/" + Path.GetFileName(localOrigin)).Result == false)
                        {
                            Debug.WriteLine("Uploading '" + localOrigin + "'...");
                            CloudMeta? result = UploadFile(localOrigin, remoteDestination, (prog) =>
                            {
                                // Each progress report from the transfer first checks the cancel
                                // token, and the percentage is rounded to two places, so 33.3333
                                // becomes 33.33.
                                uploadStopper.Token.ThrowIfCancellationRequested();
                                UploadProgress = System.Convert.ToDouble(Decimal.Round(prog, 2));
                                OnUploadProgressed?.Invoke(this, (decimal)UploadProgress);
                            }).Result;
                            Debug.WriteLine("Uploaded '" + localOrigin + "'.");
                            if (result != null)
                                meta.Add(result.Value);

                            // Raised even when the callback has already reported 100, so listeners
                            // see 100 at the end of a single-file transfer.
                            OnUploadProgressed?.Invoke(this, 100);
                        }
                        else
                            Debug.WriteLine("File '" + localOrigin + " already exists remotely.'");
                    }
                    else if (Directory.Exists(localOrigin))
                    {
                        DirectoryInfo directory = new DirectoryInfo(localOrigin);
                        // The list is taken once with all subfolders, so a file removed before its
                        // turn is skipped by the Exists check.
                        FileInfo[] FilesInDir = directory.GetFiles("*", System.IO.SearchOption.AllDirectories);
                        var i = 0;
                        foreach (FileInfo file in FilesInDir)
                        {
                            // A cancel takes effect between files.
                            uploadStopper.Token.ThrowIfCancellationRequested();
                            if (!file.Exists)
                            {
                                continue;

                            }
                            // The file's own local folder, with a trailing backslash, goes through
                            // LocalToRemote with localOrigin, and the result is appended to the
                            // remote destination.
                            var newDestination = remoteDestination + $"{Path.GetDirectoryName(file.FullName)}\\".LocalToRemote(localOrigin);
                            var newRemotePath = $@"{newDestination}/{file.Name}".FormatRemotePath();
                            // Each file is compared with its computed remote path; only files that
                            // IsSameFile reports as different are sent, and their per-byte
                            // progress is dropped by the empty callback.
                            if (Provider.IsSameFile(file.FullName, newRemotePath).Result == false)
                            {
                                Debug.WriteLine($"{file.FullName} || '{newRemotePath}'");
                                Debug.WriteLine("Uploading '" + file.FullName + "'...");
                                CloudMeta? result = UploadFile(file.FullName, newDestination.FormatRemotePath(), (prog) =>
                                {
                                }).Result;
                                if (result != null)
                                    meta.Add(result.Value);
                                Debug.WriteLine("Uploaded '" + file.FullName + "'.");
                            }
                            else
                                Debug.WriteLine("File '" + file.FullName + " already exists remotely.'");

                            // Progress counts files, skipped unchanged ones included: 3 files
                            // report 33.33, 66.67 and 100; files that vanished before their turn
                            // do not advance i.
                            UploadProgress = Convert.ToDouble(Decimal.Round(100m / FilesInDir.Length * ++i, 2));
                            OnUploadProgressed?.Invoke(this, (decimal)UploadProgress);
                        }
                    }
                    else
                    {
                        throw new CloudUploadException("The local file/folder doesn't exist.");
                    }

                    // Reached only when the worker ends without error; no progress event is raised
                    // for this value.
                    UploadProgress = 100;
                }
                catch (Exception e)
                {
                    lastError = e;
                }
            }, uploadStopper.Token);
            uploader.Start();
            try
            {
                await uploader;
            }
            catch (OperationCanceledException e)
            {
                // A cancel that comes before the task runs cancels the task itself.
                lastError = e;
            }
            // Clearing uploadStopper is what ends the wait in CancelUpload.
            uploader = null;
            uploadStopper = null;

            //Wait for locking.
            await Task.Run(() =>
            {
                while (isCancellingUpload) Thread.Sleep(100);
            });

            // Cancellation errors are not failures: Upload returns true and raises
            // OnUploadCompleted with the metadata of files sent before the cancel.
            if (lastError != null)
            {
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
        #endregion

    }

}
