/*
 * Keeps a polling loop that watches a remote folder and raises OnFilesUpdated when changes are
 * found. Start places the folder under the app folder and hands ListingPoller.StartChecker a set
 * of delegates over this object's fields. These delegates read isChecking, write Status, and pass
 * the reset and ignore flags by ref through ListingPoller.Take, so the poller and this class share
 * that state. Reset clears the cached delta link for the folder before flagging the poller.
 */
using CloudProviders.CloudHelpers;
using CloudProviders.GoogleDrive.Core;
using CloudProviders.GoogleDrive.Misc;
using CloudProviders.Interfaces;

namespace CloudProviders.GoogleDrive.Sessions;
/// <summary>
/// Pause, Resume and Stop each act only from their own states: Running to Paused, Paused to
/// Running, and Running or Paused to Stopping. From any other state they do nothing.
/// </summary>
public class GoogleDrivePollingSession
    : IMAMPChangePollingSession
{
    public event CloudProviderFilesUpdateHandler OnFilesUpdated;


    public Guid SessionID { get; } = Guid.NewGuid();
    public int PollingInterval { get; set; } = 180000;
    public PollingSessionStatus Status { get; private set; } = PollingSessionStatus.Unstarted;
    public IMAMPCloudProvider Provider { get; private set; }

    public string LocalDirectory { get; private set; }
    public string RemoteDirectory { get; private set; }

    private bool isChecking = false;
    private Thread updateChecker = null;
    private bool isResetRequested = false;
    private bool ignoreNextUpdate = false;

    public GoogleDrivePollingSession(IMAMPCloudProvider provider)
    {
        Provider = provider;
    }

    public void IgnoreNextUpdate()
        => ignoreNextUpdate = true;

    public async Task Pause()
    {
        if (Status != PollingSessionStatus.Running)
            return;

        Status = PollingSessionStatus.Paused;
    }
    public async Task Resume()
    {
        if (Status != PollingSessionStatus.Paused)
            return;

        Status = PollingSessionStatus.Running;
    }
    /// <summary>
    /// isChecking is cleared before Status changes, so the poller's running check already fails
    /// when Stopping is seen. The wait spins without sleeping and also ends as soon as Status is
    /// changed away from Stopping, for example through the status callback given to the poller.
    /// </summary>
    public async Task Stop()
    {
        if (Status != PollingSessionStatus.Running && Status != PollingSessionStatus.Paused)
            return;

        isChecking = false;
        Status = PollingSessionStatus.Stopping;

        await Task.Run(() =>
        {
            while (updateChecker != null)
                if (Status != PollingSessionStatus.Stopping)
                    return;
        });
    }
    /// <summary>
    /// Does nothing before Start has created the checker; otherwise the cached link is dropped
    /// first so the poller's next pass cannot reuse it.
    /// </summary>
    public async Task Reset()
    {
        if (updateChecker == null)
            return;

        GoogleDriveDeltaLinkCache.Clear(RemoteDirectory);
        isResetRequested = true;
    }

    public async Task Start(string localDirectory, string remoteDirectory = "")
    {
        LocalDirectory = localDirectory;
        RemoteDirectory = remoteDirectory;

        RemoteDirectory = RemoteDirectory.FormatRemotePath();
        // The same normalized path is the key Reset later clears in the delta link cache.
        RemoteDirectory = RemoteDirectory.ToBRIDATIAFolder();

        isChecking = true;
        isResetRequested = false;
        ignoreNextUpdate = false;
        // Lambdas over the fields let the poller see later changes made by Stop, Reset and
        // IgnoreNextUpdate.
        updateChecker = ListingPoller.StartChecker<GoogleDriveDeltaLinkCache>(this, () => isChecking, status => Status = status,
            () => ListingPoller.Take(ref isResetRequested), () => ListingPoller.Take(ref ignoreNextUpdate), () => OnFilesUpdated);
    }
}
