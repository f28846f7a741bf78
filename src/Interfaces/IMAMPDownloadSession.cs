/*
 * Declares the download session contract and the handler types of its events. Every handler
 * receives the session that raised it as its first argument, so one handler can serve several
 * sessions and tell them apart by SessionID.
 */
namespace CloudProviders.Interfaces
{
    public delegate void CloudProviderDownloadStartedHandler(IMAMPDownloadSession session);
    /// <summary>
    /// Completion carries a list of CloudMeta because one Download may cover a whole remote folder.
    /// </summary>
    public delegate void CloudProviderDownloadCompletedHandler(IMAMPDownloadSession session, List<CloudMeta> meta);
    public delegate void CloudProviderDownloadCancelledHandler(IMAMPDownloadSession session);
    public delegate void CloudProviderDownloadProgressUpdatedHandler(IMAMPDownloadSession session, decimal progress);
    public delegate void CloudProviderDownloadErrorHandler(IMAMPDownloadSession session, CloudDownloadException error);

    /// <summary>
    /// Downloads a remote file, or a remote folder where the provider offers it, into a local folder.
    /// </summary>
    public interface IMAMPDownloadSession
    {
        event CloudProviderDownloadStartedHandler OnDownloadStarted;
        event CloudProviderDownloadCompletedHandler OnDownloadCompleted;
        event CloudProviderDownloadCancelledHandler OnDownloadCancelled;
        /// <summary>
        /// Progress events pass a decimal, while the DownloadProgress property is a double.
        /// </summary>
        event CloudProviderDownloadProgressUpdatedHandler OnDownloadProgressed;
        event CloudProviderDownloadErrorHandler OnDownloadFailed;

        Guid SessionID { get; }
        IMAMPCloudProvider Provider { get; }
        bool IsDownloading { get; }
        double DownloadProgress { get; }

        Task CancelDownload();
        Task<CloudMeta?> DownloadFile(string origin, string destination, bool singularDownload);
        Task<bool> Download(string remoteOrigin, string localDestination);
    }
}
