/*
 * Checks the Google Drive provider against the local HTTP server that Services runs. It covers
 * sign-in from a stored token, downloads in ranges, uploads, skipping unchanged files, folder
 * uploads, cancels and failures mid-transfer, missing files, and change polling. Each test signs
 * in through SignedIn, which stores an earlier sign-in for Services.Token, the one token the
 * server accepts. Test files are written straight into services.CloudFolder, which the server
 * serves, and results are read back from it, so each test uses a subfolder name of its own.
 */
using CloudProviders.GoogleDrive;
using CloudProviders.GoogleDrive.Core;
using CloudProviders.GoogleDrive.Sessions;
using CloudProviders.Stubs;

namespace CloudProviders.Tests;

[Collection("services")]
public class GoogleDriveTests(Services services)
{
    /// <summary>
    /// BaseUrl points at the server's drive/v3 path. The resource names the client-secret file to
    /// load; one test passes a name with no file behind it.
    /// </summary>
    private GoogleDriveProvider Provider(string resource = "CloudProviders.GoogleDrive.Resources.client_secret.json") => new(new GoogleDriveProviderConfig
    {
        BaseUrl = services.Url + "/drive/v3/",
        AuthConfig = { Resource = resource, AppName = "TestApp" }
    });

    /// <summary>A provider signed in through the stored earlier sign-in.</summary>
    private async Task<GoogleDriveProvider> SignedIn()
    {
        // Must come before Auth, so that Auth finds the stored sign-in for the token.
        EarlierSignIn.Google(Services.Token);
        var provider = Provider();
        await provider.Auth();
        return provider;
    }

    [Fact]
    public async Task SignsInFromTheStoredTokenAndNotWithoutItsClient()
    {
        // Written into the served folder before sign-in, so the existence check below can only
        // pass if requests carry the accepted token.
        Services.Write(services.CloudFolder, "gsignin/a.txt", new byte[] { 1 });
        var provider = await SignedIn();
        Assert.True(await provider.IsLoggedIn());
        // The server answers 401 to any other token.
        Assert.True(await provider.FileExistRemote("/gsignin/a.txt"));

        // A resource name with nothing behind it makes Auth throw CloudAuthException and leaves
        // the provider signed out.
        var unknown = Provider("CloudProviders.NoSuchResource.json");
        await Assert.ThrowsAsync<CloudAuthException>(unknown.Auth);
        Assert.False(await unknown.IsLoggedIn());
        // A session from a signed-out provider doesn't throw: Download gives false and reports the
        // reason through OnDownloadFailed.
        var session = unknown.CreateDownloadSession();
        string error = null;
        session.OnDownloadFailed += (_, e) => error = e.Message;
        Assert.False(await session.Download("/gsignin/a.txt", Services.NewLocalFolder()));
        Assert.Equal("User is not authenticated in.", error);
    }

    [Fact]
    public async Task DownloadsAFileInRangesAndSkipsItWhenUnchanged()
    {
        // The bytes are random, so the comparison proves every range landed in place; four
        // progress reports are expected, the last at 100.
        byte[] data = Services.RandomBytes(600_000);
        Services.Write(services.CloudFolder, "gdown/big.bin", data);
        var session = (await SignedIn()).CreateDownloadSession();
        var progress = new List<decimal>();
        session.OnDownloadProgressed += (_, p) => progress.Add(p);
        string local = Services.NewLocalFolder();

        Assert.True(await session.Download("/gdown/big.bin", local));
        Assert.Equal(data, File.ReadAllBytes(local + "big.bin"));
        Assert.Equal(4, progress.Count);
        Assert.Equal(100, progress.Last());

        progress.Clear();
        // The second download of the unchanged file is skipped and reports progress once, at 100.
        Assert.True(await session.Download("/gdown/big.bin", local));
        Assert.Equal(new decimal[] { 100 }, progress);
    }

    [Fact]
    public async Task UploadsAFileIntoItsFolderAndSkipsItWhenUnchanged()
    {
        byte[] data = Services.RandomBytes(300_000);
        string file = Services.Write(Services.NewLocalFolder(), "report.bin", data);
        var session = (await SignedIn()).CreateUploadSession();
        // Each finished upload hands over a list of CloudMeta. The first holds one entry whose
        // Path is the destination folder; the second is empty because the unchanged file was
        // skipped.
        var uploaded = new List<List<CloudMeta>>();
        session.OnUploadCompleted += (_, meta) => uploaded.Add(meta);

        // The remote folder "/backup" lands directly below the served folder.
        Assert.True(await session.Upload(file, "/backup"));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(services.CloudFolder, "backup", "report.bin")));
        Assert.True(await session.Upload(file, "/backup"));
        Assert.Equal("/backup", Assert.Single(uploaded[0]).Path);
        Assert.Empty(uploaded[1]);
    }

    [Fact]
    public async Task UploadsAFolderWithItsSubfolders()
    {
        string local = Services.NewLocalFolder();
        Services.Write(local, "a.txt", new byte[] { 1 });
        Services.Write(local, "sub/b.txt", new byte[] { 2 });
        Services.Write(local, "empty.txt", new byte[0]);
        var session = (await SignedIn()).CreateUploadSession();

        // A folder upload recreates its relative tree under the remote folder, subfolders and the
        // zero-length file included.
        Assert.True(await session.Upload(local, "/gtree"));
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(services.CloudFolder, "gtree", "a.txt")));
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(services.CloudFolder, "gtree", "sub", "b.txt")));
        Assert.Empty(File.ReadAllBytes(Path.Combine(services.CloudFolder, "gtree", "empty.txt")));
    }

    [Fact]
    public async Task ATransferCancelledOrFailingMidwayIsReportedSo()
    {
        var provider = await SignedIn();
        string path = Services.Write(services.CloudFolder, "gstop/big.bin", Services.RandomBytes(600_000));
        var download = provider.CreateDownloadSession();
        var events = new List<string>();
        download.OnDownloadCancelled += _ => events.Add("cancelled");
        download.OnDownloadCompleted += (_, _) => events.Add("completed");
        download.OnDownloadFailed += (_, e) => events.Add("failed: " + e.Message);
        Task cancel = null;
        // ??= makes only the first progress event start the cancel, and its task is awaited below.
        // The cancelled download still returns true and raises cancelled, then completed, but not
        // failed.
        download.OnDownloadProgressed += (_, _) => cancel ??= download.CancelDownload();
        Assert.True(await download.Download("/gstop/big.bin", Services.NewLocalFolder()));
        await cancel;
        Assert.Equal(new[] { "cancelled", "completed" }, events);

        // The remote file goes away after the first chunk.
        var failing = provider.CreateDownloadSession();
        // Deleting the remote file on the first progress makes the rest of the download fail, so
        // Download returns false.
        failing.OnDownloadProgressed += (_, _) => File.Delete(path);
        Assert.False(await failing.Download("/gstop/big.bin", Services.NewLocalFolder()));

        // A folder upload cancelled after its first file sends no more.
        string local = Services.NewLocalFolder();
        foreach (string name in new[] { "a.txt", "b.txt", "c.txt" })
            Services.Write(local, name, new byte[] { 1 });
        var upload = provider.CreateUploadSession();
        Task cancelUpload = null;
        // Cancelling on the first progress of a three-file folder leaves only one file on the
        // server, while Upload still returns true.
        upload.OnUploadProgressed += (_, _) => cancelUpload ??= upload.CancelUpload();
        Assert.True(await upload.Upload(local, "/gcancelled"));
        await cancelUpload;
        Assert.Single(Directory.GetFiles(Path.Combine(services.CloudFolder, "gcancelled")));

        // The destination folder goes away while the file is sent.
        string file = Services.Write(Services.NewLocalFolder(), "big.bin", Services.RandomBytes(600_000));
        var failingUpload = provider.CreateUploadSession();
        string gone = Path.Combine(services.CloudFolder, "ggone");
        // The Exists guard keeps later progress events from throwing once the folder is gone. With
        // the destination deleted mid-send, Upload returns false and reports a failure message.
        failingUpload.OnUploadProgressed += (_, _) => { if (Directory.Exists(gone)) Directory.Delete(gone, true); };
        string error = null;
        failingUpload.OnUploadFailed += (_, e) => error = e.Message;
        Assert.False(await failingUpload.Upload(file, "/ggone"));
        Assert.NotNull(error);
    }

    [Fact]
    public async Task AMissingLocalOrRemoteFileFails()
    {
        var provider = await SignedIn();
        var upload = provider.CreateUploadSession();
        string uploadError = null;
        upload.OnUploadFailed += (_, e) => uploadError = e.Message;
        // A missing local source and a missing remote file each fail with a message of their own.
        Assert.False(await upload.Upload("/no/such/local/file.txt", "/backup"));
        Assert.Equal("The local file/folder doesn't exist.", uploadError);

        var download = provider.CreateDownloadSession();
        string downloadError = null;
        download.OnDownloadFailed += (_, e) => downloadError = e.Message;
        Assert.False(await download.Download("/no/such/remote.txt", Services.NewLocalFolder()));
        Assert.Equal("File missing on cloud provider directory.", downloadError);
    }

    [Fact]
    public async Task PollingReportsAddedChangedAndDeletedFiles()
    {
        // The polled folder sits below Apps/TestApp in the served folder, and reported paths carry
        // that prefix.
        string remote = Path.Combine(services.CloudFolder, "Apps", "TestApp", "gdocs");
        var session = new GoogleDrivePollingSession(await SignedIn());
        // Clearing the cached delta links before the session starts keeps it from taking up a
        // baseline left by another test.
        GoogleDriveDeltaLinkCache.Clear();
        // Gives the first update that holds the added, changed and deleted files together; the
        // handler refused earlier partial updates so they were reported again.
        var update = await Services.ChangeWhilePolling(session, remote, "gdocs");

        Assert.Equal(new[] { "/Apps/TestApp/gdocs/changed.txt" }, update.Changes);
        Assert.Equal(new[] { "/Apps/TestApp/gdocs/added.txt" }, update.Added);
        Assert.Equal(new[] { "/Apps/TestApp/gdocs/deleted.txt" }, update.Deleted);

        // Reports counted before the pause; a write while paused must add none within four
        // seconds.
        int reports = update.All.Count;
        await session.Pause();
        Services.Write(remote, "later.txt", new byte[] { 5 });
        Thread.Sleep(4000);
        Assert.Equal(reports, update.All.Count);

        await session.Resume();
        await session.Stop();
        Assert.Equal(PollingSessionStatus.Stopped, session.Status);
    }
}
