/*
 * Downloads one remote FTP file into a local folder on a background task, with started, progress,
 * cancelled, completed and failed events. Download checks that no download is active, that the
 * provider is logged in and that a destination is given. It then runs a worker that confirms the
 * remote file exists and calls DownloadFile only when IsSameFile reports that the local copy
 * differs. DownloadFile resolves the FTP path, checks that the local target stays in the
 * destination folder, sizes the file and copies the remote stream into it chunk by chunk.
 * CancelDownload and Download coordinate through downloader, downloadStopper and
 * isCancellingDownload: a cancel waits until Download clears the token source, and Download waits
 * for the cancel to finish before raising its final events.
 */
using CloudProviders.FTP.Core;
using CloudProviders.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using System.Web;

namespace CloudProviders.FTP.Sessions
{

    internal class FTPDownloadSession : IMAMPDownloadSession
    {
        #region Download Progress/         
        /// <summary>
        /// Both are set only while Download runs and are cleared after its worker ends;
        /// IsDownloading tests downloader, and CancelDownload waits for downloadStopper to become
        /// null.
        /// </summary>
        private System.Threading.CancellationTokenSource downloadStopper = null;
        private Task downloader = null;
        public Guid SessionID { get; } = Guid.NewGuid();

        public double DownloadProgress { get; private set; } = 0;
        private long DefaultChunkSize = GlobalCloudConfig.DownloadChunkSize;
        /// <summary>
        /// Set for the length of CancelDownload; a second cancel returns at once, and Download
        /// holds back its final events while this flag is set.
        /// </summary>
        private bool isCancellingDownload = false;
        private bool withFolders = false;
        #endregion

        public FTPDownloadSession(FTPProvider Provider)
        {
            this.Provider = Provider;
        }

        public event CloudProviderDownloadStartedHandler OnDownloadStarted;
        public event CloudProviderDownloadCompletedHandler OnDownloadCompleted;
        public event CloudProviderDownloadCancelledHandler OnDownloadCancelled;
        public event CloudProviderDownloadProgressUpdatedHandler OnDownloadProgressed;
        public event CloudProviderDownloadErrorHandler OnDownloadFailed;

        public IMAMPCloudProvider Provider { get; private set; }

        public bool IsDownloading => downloader != null;

        #region Download/

        public async Task CancelDownload()
        {
            if (isCancellingDownload) return;
            if (!IsDownloading) return;
            isCancellingDownload = true;
            if (downloadStopper != null)
            {
                downloadStopper.Cancel();
                // Polls every 10 ms until Download clears downloadStopper after its worker has
                // stopped, so the cancelled event follows the end of the transfer.
                Task waiter = new Task(() =>
                {
                    while (downloadStopper != null) Thread.Sleep(10);
                });
                waiter.Start();
                await waiter;
            }
            DownloadProgress = 0;
            OnDownloadCancelled?.Invoke(this);
            // Download's last wait loop ends once this flag drops, so OnDownloadCancelled is
            // raised before OnDownloadCompleted.
            isCancellingDownload = false;
        }

        public async Task<CloudMeta?> DownloadFile(string origin, string destination, bool singularDownload)
        {
            int chunkSize = 1024 * 1024 / 4;

            // The value returned for the remote path is what FluentFTP is given as the file's
            // path, both for GetObjectInfo and for OpenRead.
            string fileResponseId = Provider.GetFileIDRemote(origin).Result;
            FtpClient service = (FtpClient)Provider.GetCloudService();

            FtpListItem fileResponse = service.GetObjectInfo(fileResponseId);



            string fileSave = destination + fileResponse.Name;
            // Appending "_" makes a destination that ends in a separator resolve to that folder
            // itself: "C:\dl\" becomes "C:\dl\_", whose directory is "C:\dl".
            string destinationFolder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(destination + "_"));
            string fullFileSave = System.IO.Path.GetFullPath(fileSave);
            // The remote name is refused when it is empty, "." or "..", or when the resolved save
            // path lands in any folder other than the destination, as a name like "..\x.txt" or
            // "sub/x.txt" would; the folder comparison ignores case.
            if (string.IsNullOrEmpty(fileResponse.Name)
                || fileResponse.Name == "." || fileResponse.Name == ".."
                || !string.Equals(System.IO.Path.GetDirectoryName(fullFileSave), destinationFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new CloudDownloadException("The remote file name is not a valid local file name.");
            }
            fileSave = fullFileSave;
            // OpenOrCreate keeps an existing file, and SetLength then cuts or extends it to the
            // remote size, so no old bytes remain past the end.
            await using (System.IO.FileStream file = new System.IO.FileStream(fileSave, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
            {
                file.SetLength(fileResponse.Size);
                // This is one chunk more than the count of whole chunks. For example, 600,000
                // bytes at 262,144 bytes per chunk gives 2 + 1 = 3 chunks, and the last chunk
                // reads the 75,712 remaining bytes. A size of exactly 524,288 also gives 3, with
                // the last chunk reading nothing, and an empty file gives 1.
                long? chunks = fileResponse.Size / chunkSize + 1;
                long index = 0;
                // The file comes over one FTP data stream, read one chunk at a time.
                using System.IO.Stream remote = service.OpenRead(fileResponseId);
                byte[] buffer = new byte[chunkSize];
                while (index < chunks)
                {
                    // Checked once per chunk, so a cancel stops the copy between chunks with an
                    // OperationCanceledException that reaches the worker's catch in Download.
                    downloadStopper.Token.ThrowIfCancellationRequested();

                    Debug.WriteLine("Chunk: " + index + "/" + chunks);
                    long from = index * chunkSize;
                    long to = from + chunkSize - 1;

                    // The stream is positioned first because the chunk is written at the stream's
                    // current position.
                    file.Seek(from, System.IO.SeekOrigin.Begin);
                    // ReadAtLeast asks for a full chunk but, with throwOnEndOfStream off, returns
                    // fewer bytes at the end of the stream, and only the bytes read are written.
                    file.Write(buffer, 0, remote.ReadAtLeast(buffer, (int)(to - from + 1), throwOnEndOfStream: false));

                    // Computed before index grows, so 3 chunks report 0, 33.3 and 66.7; Download
                    // sets 100 once the file is done.
                    DownloadProgress = 100d / chunks.Value * index;

                    OnDownloadProgressed?.Invoke(this, (decimal)DownloadProgress);
                    ++index;
                }
                try
                {
                    // The metadata is built from the requested remote path and the listed size; no
                    // hash is set here.
                    CloudMeta meta = new CloudMeta();
                    meta.ID = fileResponseId;
                    meta.Path = origin.GetDirectoryFromRemoteFilepath();
                    meta.FileName = origin.GetRemoteFilename();
                    meta.Size = (ulong?)fileResponse.Size;
                    return meta;
                }
                catch { }

                return null;

            }

        }

        public async Task<bool> Download(string remoteOrigin, string localDestination)
        {
            #region Check Download Validity/     
            if (IsDownloading)
            {
                OnDownloadFailed?.Invoke(this, new CloudDownloadException("There is already a download active."));
                return false;
            }

            // When the provider is not logged in, Auth is tried only if AuthOnError is true, and
            // the login is checked once more after it.
            if (await Provider.IsLoggedIn() == false)
            {
                if (Provider.AuthOnError == true)
                {
                    await Provider.Auth();
                    if (await Provider.IsLoggedIn() == false)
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

            if (string.IsNullOrEmpty(localDestination))
            {
                OnDownloadFailed?.Invoke(this, new CloudDownloadException($"The Local Destination cannot be null or Empty."));
                return false;
            }
            OnDownloadStarted?.Invoke(this);
            #endregion


            DownloadProgress = 0;

            Exception lastError = null;
            List<CloudMeta> meta = new List<CloudMeta>();
            downloadStopper = new CancellationTokenSource();
            downloader = new Task(() =>
            {
                try
                {
                    downloadStopper.Token.ThrowIfCancellationRequested();
                    if (withFolders == true)
                    {
                        remoteOrigin = remoteOrigin ?? "";
                        remoteOrigin = remoteOrigin.FormatRemotePath();
                        remoteOrigin = remoteOrigin.ToBRIDATIAFolder();
                    }
                    bool fileExists = Provider.FileExistRemote(remoteOrigin).Result;
                    downloadStopper.Token.ThrowIfCancellationRequested();
                    if (fileExists)
                    {
                        // The local copy checked is the destination plus the remote file name;
                        // when IsSameFile reports a match nothing is transferred, yet progress
                        // still jumps to 100.
                        if (Provider.IsSameFile(localDestination + remoteOrigin.GetRemoteFilename(), remoteOrigin).Result == false)
                        {

                            // GetResult, unlike Result, gives a cancel as the
                            // OperationCanceledException itself, not wrapped in an AggregateException.
                            CloudMeta? result = DownloadFile(remoteOrigin, localDestination, true).GetAwaiter().GetResult();
                            if (result != null)
                                meta.Add(result.Value);
                            Debug.WriteLine("File Downloaded. (" + remoteOrigin + ")");
                        }
                        else
                            Debug.WriteLine("File '" + remoteOrigin + "' already exists locally.");

                        DownloadProgress = 100;

                        OnDownloadProgressed?.Invoke(this, (decimal)DownloadProgress);
                    }
                    else
                    {
                        throw new Exception("File missing on cloud provider directory.");
                    }
                }
                catch (Exception e)
                {
                    // Errors inside the worker, cancellation included, are kept in lastError and
                    // written to debug output here.
                    lastError = e;
                    Debug.WriteLine(e);
                }
            }, downloadStopper.Token);
            downloader.Start();
            try
            {
                await downloader;
            }
            catch (OperationCanceledException e)
            {
                // A cancel that comes before the task runs cancels the task itself.
                lastError = e;
            }
            downloader = null;
            downloadStopper = null;
            DownloadProgress = 100;

            //Wait for locking.
            await Task.Run(() =>
            {
                while (isCancellingDownload) Thread.Sleep(100);
            });

            // A cancel, whether caught in the worker or by the await, is not a failure: Download
            // returns true and raises OnDownloadCompleted with whatever metadata was gathered.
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
        #endregion
    }

}
