/*
 * Declares the upload session contract and its event handler types. Each handler is called with
 * the raising session first, so a handler shared by several sessions can sort events by SessionID.
 */
namespace CloudProviders.Interfaces
{
    public delegate void CloudProviderUploadStartedHandler(IMAMPUploadSession session);
    /// <summary>
    /// Completion carries a list of CloudMeta, since one Upload may send every file below a local
    /// folder.
    /// </summary>
    public delegate void CloudProviderUploadCompletedHandler(IMAMPUploadSession session, List<CloudMeta> meta);
    public delegate void CloudProviderUploadCancelledHandler(IMAMPUploadSession session);
    public delegate void CloudProviderUploadProgressUpdatedHandler(IMAMPUploadSession session, decimal progress);
    public delegate void CloudProviderUploadErrorHandler(IMAMPUploadSession session, CloudUploadException error);

    /// <summary>
    /// Uploads a local file, or every file below a local folder, to a remote folder.
    /// </summary>
    public interface IMAMPUploadSession
    {
        event CloudProviderUploadStartedHandler OnUploadStarted;
        event CloudProviderUploadCompletedHandler OnUploadCompleted;
        event CloudProviderUploadCancelledHandler OnUploadCancelled;
        event CloudProviderUploadProgressUpdatedHandler OnUploadProgressed;
        event CloudProviderUploadErrorHandler OnUploadFailed;

        Guid SessionID { get; }
        IMAMPCloudProvider Provider { get; }
        bool IsUploading { get; }
        double UploadProgress { get; }

        Task CancelUpload();
        /// <summary>
        /// UploadFile can report progress through its own callback as well, and the null default
        /// lets a caller pass none.
        /// </summary>
        Task<CloudMeta?> UploadFile(string localOrigin, string remoteDestination, Action<decimal> progressCallback = null);
        Task<bool> Upload(string localOrigin, string remoteDestination);
    }
}
