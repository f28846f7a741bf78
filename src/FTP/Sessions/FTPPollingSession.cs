/*
 * Keeps the state of a change-polling session whose checking thread is started by ListingPoller,
 * which reads and changes that state only through the delegates passed in Start. Start normalizes
 * the remote folder and clears the flags before the thread starts. The thread reads isChecking,
 * reports status through the setter, takes the reset and ignore flags through ListingPoller.Take,
 * and gets OnFilesUpdated through a delegate. Pause and Resume only switch Status between Running
 * and Paused, Stop clears isChecking and waits, and Reset clears the folder's FTPDeltaLinkCache
 * entry before asking for a reset.
 */
using CloudProviders.CloudHelpers;
using CloudProviders.FTP.Core;
using CloudProviders.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudProviders.FTP.Sessions
{
    public class FTPPollingSession : IMAMPChangePollingSession
    {
        public event CloudProviderFilesUpdateHandler OnFilesUpdated;
        public Guid SessionID { get; } = Guid.NewGuid();
        public int PollingInterval { get; set; } = 60000 * 3;

        private bool isChecking = false;

        private Thread updateChecker = null;
        private bool isResetRequested = false;
        private bool ignoreNextUpdate = false;
        public PollingSessionStatus Status { get; private set; } = PollingSessionStatus.Unstarted;

        /// <summary>
        /// Creates a new FTP Polling Session.
        /// </summary>
        public FTPPollingSession(IMAMPCloudProvider provider)
        {
            Provider = provider;
        }

        public IMAMPCloudProvider Provider { get; private set; }
        public string LocalDirectory { get; private set; }
        public string RemoteDirectory { get; private set; }

        public void IgnoreNextUpdate() => ignoreNextUpdate = true;
        public async Task Pause()
        {
            if (Status != PollingSessionStatus.Running) return;
            Status = PollingSessionStatus.Paused;
        }
        public async Task Resume()
        {
            if (Status != PollingSessionStatus.Paused) return;
            Status = PollingSessionStatus.Running;
        }
        /// <summary>
        /// Stop only acts on a running or paused session. The wait ends when updateChecker is cleared
        /// or the status leaves Stopping.
        /// </summary>
        public async Task Stop()
        {
            if (Status != PollingSessionStatus.Running && Status != PollingSessionStatus.Paused) return;
            isChecking = false;
            Status = PollingSessionStatus.Stopping;
            await Task.Run(() =>
            {
                while (updateChecker != null)
                {
                    if (Status != PollingSessionStatus.Stopping) return;
                }
            });
        }

        public async Task Reset()
        {
            // Reset does nothing until Start has created the checker thread; the cache is cleared
            // first, then the flag is raised for the thread to take.
            if (updateChecker == null) return;
            FTPDeltaLinkCache.Clear(RemoteDirectory);
            isResetRequested = true;
        }

        //Start
        public async Task Start(string localDirectory, string remoteDirectory = "")
        {
            LocalDirectory = localDirectory;
            RemoteDirectory = remoteDirectory;
            RemoteDirectory = RemoteDirectory.FormatRemotePath();
            RemoteDirectory = RemoteDirectory.ToBRIDATIAFolder();

            isChecking = true;
            isResetRequested = false;
            ignoreNextUpdate = false;
            // The flags reach ListingPoller.Take by reference inside lambdas, so the checker works
            // on these very fields, which IgnoreNextUpdate and Reset set from outside.
            updateChecker = ListingPoller.StartChecker<FTPDeltaLinkCache>(this, () => isChecking, status => Status = status,
                () => ListingPoller.Take(ref isResetRequested), () => ListingPoller.Take(ref ignoreNextUpdate), () => OnFilesUpdated);
        }
    }
}
