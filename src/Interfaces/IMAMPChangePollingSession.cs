namespace CloudProviders.Interfaces
{
    /// <summary>
    /// Raised with the remote paths that changed: changes have a local copy, locale_changes have
    /// none yet, deletedFiles are gone remotely. Returning true moves the baseline on; false reports
    /// the same changes again at the next poll.
    /// </summary>
    public delegate bool CloudProviderFilesUpdateHandler(List<string> changes, List<string> locale_changes, List<string> deletedFiles);

    public enum PollingSessionStatus
    {
        Unstarted,
        Running,
        Paused,
        Stopping,
        Stopped
    }

    /// <summary>
    /// Watches a remote folder for changes on a background thread.
    /// </summary>
    public interface IMAMPChangePollingSession
    {
        event CloudProviderFilesUpdateHandler OnFilesUpdated;

        Guid SessionID { get; }
        int PollingInterval { get; set; }
        PollingSessionStatus Status { get; }
        IMAMPCloudProvider Provider { get; }
        string LocalDirectory { get; }
        string RemoteDirectory { get; }

        void IgnoreNextUpdate();
        Task Pause();
        Task Resume();
        Task Stop();
        Task Reset();
        Task Start(string localDirectory, string remoteDirectory = "");
    }
}
