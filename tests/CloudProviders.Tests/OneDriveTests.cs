/*
 * Checks the OneDrive provider against the same local server. It covers sign-in from a stored
 * account and log-out, config checks, chunked and folder downloads with unchanged files skipped,
 * download failures, polling with its delta-link cache, a pause taken inside a poll, and how that
 * cache is stored. Relative remote paths such as "single/big.bin" resolve below Apps/<AppName>, so
 * test files are written through AppPath and reported paths start with /Apps/TestApp. SignedIn
 * keeps the order: config, stored sign-in, provider, Auth.
 */
using CloudProviders.OneDrive;
using CloudProviders.OneDrive.Core;
using CloudProviders.OneDrive.Sessions;
using CloudProviders.Stubs;

namespace CloudProviders.Tests;

[Collection("services")]
public class OneDriveTests(Services services)
{
    /// <summary>
    /// Built anew on each call because tests change it, as the AppID test does. BaseUrl is the
    /// server root here, unlike the drive/v3 path used for Google.
    /// </summary>
    private OneDriveProviderConfig Config() => new()
    {
        BaseUrl = services.Url,
        AuthConfig = { AppID = "11111111-2222-3333-4444-555555555555", RedirectUrl = "http://localhost", Scopes = new[] { "Files.ReadWrite.AppFolder" } }
    };

    /// <summary>A provider signed in through the stored earlier sign-in.</summary>
    private async Task<OneDriveProvider> SignedIn()
    {
        var config = Config();
        // The stored sign-in is made from this config's AuthConfig with Services.Token, before the
        // provider is built from the same config.
        EarlierSignIn.Microsoft(config.AuthConfig, Services.Token);
        var provider = new OneDriveProvider(config);
        await provider.Auth();
        return provider;
    }

    private string AppPath(string relativePath) => Path.Combine(services.CloudFolder, "Apps", GlobalCloudConfig.AppName, relativePath);

    [Fact]
    public async Task SignInUsesTheStoredAccountAndLogOutRemovesIt()
    {
        Services.Write(AppPath("signin"), "a.txt", new byte[] { 1 });
        var provider = await SignedIn();

        Assert.True(await provider.IsLoggedIn());
        // The server answers 401 to any other token.
        Assert.True(await provider.FileExistRemote("/Apps/TestApp/signin/a.txt"));

        await provider.Authentication.LogOutUser();
        Assert.False(await provider.IsLoggedIn());
        // The next request signs in anew and, with no account to take, fails with the sign-in's own error.
        var signInError = await Assert.ThrowsAnyAsync<Exception>(() => provider.Authentication.Authorize());
        var requestError = await Assert.ThrowsAnyAsync<Exception>(provider.Client.Me.Drive.Root.Request().GetAsync);
        Assert.Equal(signInError.GetType(), requestError.GetType());
        // A fresh OneDriveAuth is built from the same config before the account list is read;
        // after LogOutUser no account is left.
        new OneDriveAuth(Config());
        Assert.Empty(await ODTokenCache.ClientApp.GetAccountsAsync());
    }

    [Fact]
    public void AConfigWithoutAppIdIsRefused()
    {
        var config = Config();
        config.AuthConfig.AppID = null;
        // The constructor refuses a null AppID, with ParamName naming AppID.
        var e = Assert.Throws<ArgumentNullException>(() => new OneDriveProvider(config));
        Assert.Contains("AppID", e.ParamName);
    }

    [Fact]
    public async Task DownloadsAFileInChunksAndSkipsItWhenUnchanged()
    {
        byte[] data = Services.RandomBytes(300_000);
        Services.Write(AppPath("single"), "big.bin", data);
        // 64 KiB is set only while the session is made and 1 MiB is put back at once; the download
        // runs later, so the test relies on the session keeping the size it had when created.
        // 300,000 bytes at 65,536 per chunk make five chunks, hence more than two progress
        // reports.
        GlobalCloudConfig.DownloadChunkSize = 64 * 1024;
        var session = (await SignedIn()).CreateDownloadSession();
        GlobalCloudConfig.DownloadChunkSize = 1024 * 1024;
        var progress = new List<decimal>();
        List<CloudMeta> completed = null;
        session.OnDownloadProgressed += (_, p) => progress.Add(p);
        session.OnDownloadCompleted += (_, meta) => completed = meta;
        string local = Services.NewLocalFolder();

        Assert.True(await session.Download("single/big.bin", local));
        Assert.Equal(data, File.ReadAllBytes(local + "big.bin"));
        // Path holds the remote folder, FileName the name, and Size the byte count as ulong.
        Assert.Equal(("/Apps/TestApp/single", "big.bin", 300_000ul), (completed[0].Path, completed[0].FileName, completed[0].Size));
        Assert.True(progress.Count > 2, "the chunked path reports progress per chunk");
        Assert.Equal(100, progress.Last());

        progress.Clear();
        Assert.True(await session.Download("single/big.bin", local));
        Assert.Equal(new decimal[] { 100 }, progress);
    }

    [Fact]
    public async Task DownloadsAFolderWithItsSubfolders()
    {
        Services.Write(AppPath("tree"), "a.txt", new byte[] { 1, 2 });
        Services.Write(AppPath("tree"), "sub/b.txt", new byte[] { 3 });
        var session = (await SignedIn()).CreateDownloadSession();
        string local = Services.NewLocalFolder();

        // The folder's contents go straight into the local folder, with sub kept as a subfolder.
        Assert.True(await session.Download("tree", local));
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(local, "a.txt")));
        Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(local, "sub", "b.txt")));
    }

    [Fact]
    public async Task AMissingRemotePathOrAnEmptyDestinationFails()
    {
        var session = (await SignedIn()).CreateDownloadSession();
        var errors = new List<string>();
        session.OnDownloadFailed += (_, e) => errors.Add(e.Message);

        Assert.False(await session.Download("nothing/here.txt", Services.NewLocalFolder()));
        // The empty destination gives the second recorded error and its own message; the missing
        // remote path gave the first.
        Assert.False(await session.Download("single", ""));
        Assert.Equal(2, errors.Count);
        Assert.Equal("The Local Destination cannot be null or Empty.", errors[1]);

        // A destination below a file cannot be written.
        Services.Write(AppPath("unwritable"), "a.txt", new byte[] { 1 });
        string file = Services.Write(Services.NewLocalFolder(), "file.txt", new byte[] { 2 });
        // The trailing slash asks for a folder at the path of an existing file, which can't be
        // made, so Download fails and records a third error.
        Assert.False(await session.Download("unwritable/a.txt", file + "/"));
        Assert.Equal(3, errors.Count);
    }

    [Fact]
    public async Task PollingReportsAddedChangedAndDeletedFiles()
    {
        var session = new OneDrivePollingSession(await SignedIn());
        OneDriveDeltaLinkCache.Clear();
        var update = await Services.ChangeWhilePolling(session, AppPath("docs"), "docs");

        Assert.Equal(new[] { "/Apps/TestApp/docs/changed.txt" }, update.Changes);
        Assert.Equal(new[] { "/Apps/TestApp/docs/added.txt" }, update.Added);
        Assert.Equal(new[] { "/Apps/TestApp/docs/deleted.txt" }, update.Deleted);
        // The handler's true moved the baseline: the next polls bring nothing, and the cached list
        // holds each remote file once.
        int reports = update.All.Count;
        Thread.Sleep(4000);
        Assert.Equal(reports, update.All.Count);
        // Load gives the delta link and the list of remote files; the list is sorted before
        // comparing and no longer holds the deleted file.
        var cached = OneDriveDeltaLinkCache.Load(session.RemoteDirectory).Item2;
        Assert.Equal(new[] { "/Apps/TestApp/docs/added.txt", "/Apps/TestApp/docs/changed.txt" }, cached.Order());

        await session.Pause();
        Services.Write(AppPath("docs"), "later.txt", new byte[] { 5 });
        Thread.Sleep(4000);
        Assert.Equal(reports, update.All.Count);

        await session.Resume();
        await session.Stop();
        Assert.Equal(PollingSessionStatus.Stopped, session.Status);
    }

    [Fact]
    public async Task APauseDuringAPollHolds()
    {
        // The interval is set before Start, as ChangeWhilePolling does, so polls follow each other
        // quickly.
        var session = new OneDrivePollingSession(await SignedIn()) { PollingInterval = 0 };
        Services.Write(AppPath("paused"), "a.txt", new byte[] { 1 });
        int updates = 0;
        session.OnFilesUpdated += (changes, locale_changes, deletedFiles) =>
        {
            updates++;
            // Pausing inside the handler and waiting on it there must hold: the later write of
            // c.txt brings no second update, and the status stays Paused.
            session.Pause().Wait();
            return true;
        };

        await session.Start(Services.NewLocalFolder(), "paused");
        // Written until a poll reports it: a poll that finds nothing takes a new baseline.
        byte written = 0;
        Assert.True(Services.WaitFor(() =>
        {
            // Each check that still sees no update rewrites b.txt with a new byte, so the file
            // keeps changing past any baseline a poll has taken.
            if (updates == 0) Services.Write(AppPath("paused"), "b.txt", new[] { ++written });
            return updates == 1;
        }));
        Services.Write(AppPath("paused"), "c.txt", new byte[] { 3 });
        Thread.Sleep(4000);
        Assert.Equal(1, updates);
        Assert.Equal(PollingSessionStatus.Paused, session.Status);
        await session.Resume();
        await session.Stop();
    }

    [Fact]
    public void TheDeltaLinkCacheKeepsTheLinkEncrypted()
    {
        // The marker text in the link must not appear in plain in any cache file on disk.
        const string link = "http://127.0.0.1/delta?token=secret-link";
        OneDriveDeltaLinkCache.Clear();
        Assert.False(OneDriveDeltaLinkCache.Exist("/cached"));

        OneDriveDeltaLinkCache.Save("/cached", link, new List<string> { "/cached/a.txt", "/cached/b.txt" });
        Assert.True(OneDriveDeltaLinkCache.Exist("/cached"));
        var loaded = OneDriveDeltaLinkCache.Load("/cached");
        Assert.Equal(link, loaded.Item1);
        Assert.Equal(new[] { "/cached/a.txt", "/cached/b.txt" }, loaded.Item2);
        foreach (string file in Directory.GetFiles(OneDriveDeltaLinkCache.CacheFilePath, ".oddl.*"))
            Assert.DoesNotContain("secret-link", File.ReadAllText(file));

        // Clear names the file as Save does: the formatted path, the placeholder for the root.
        OneDriveDeltaLinkCache.Save("/", link, new List<string>());
        // "cached/" has no leading slash and still clears the entry saved as "/cached", while the
        // root entry stays until it is cleared with "/".
        OneDriveDeltaLinkCache.Clear("cached/");
        Assert.False(OneDriveDeltaLinkCache.Exist("/cached"));
        Assert.Null(OneDriveDeltaLinkCache.Load("/cached"));
        Assert.True(OneDriveDeltaLinkCache.Exist("/"));
        OneDriveDeltaLinkCache.Clear("/");
        Assert.False(OneDriveDeltaLinkCache.Exist("/"));
    }
}
