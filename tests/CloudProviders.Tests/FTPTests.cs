using CloudProviders.FTP;
using CloudProviders.FTP.Core;
using CloudProviders.FTP.Model;
using CloudProviders.FTP.Sessions;
using System.Security.Cryptography;

namespace CloudProviders.Tests;

[Collection("services")]
public class FTPTests(Services services)
{
    /// <summary>
    /// The password parameter lets one test build a provider with a wrong password; every other
    /// test uses the fixture's password.
    /// </summary>
    private FTPProvider Provider(string password = Services.FtpPassword) => new(new FTPParameters
    {
        ftpProtocol = FTPType.FTP, server = "127.0.0.1", port = services.FtpPort,
        username = Services.FtpUser, password = password, directory = "/base"
    });

    private async Task<FTPProvider> SignedIn()
    {
        var provider = Provider();
        await provider.Auth();
        return provider;
    }

    private string BasePath(string relativePath) => Path.Combine(services.FtpFolder, "base", relativePath);

    [Fact]
    public async Task ConnectsWithTheRightPasswordOnly()
    {
        Assert.True(await (await SignedIn()).IsLoggedIn());

        var refused = Provider("wrong");
        // A refused login throws CloudAuthException from Auth and leaves IsLoggedIn false.
        await Assert.ThrowsAsync<CloudAuthException>(refused.Auth);
        Assert.False(await refused.IsLoggedIn());
        var session = refused.CreateDownloadSession();
        string error = null;
        session.OnDownloadFailed += (_, e) => error = e.Message;
        // A session of a provider that never signed in does not throw: Download returns false, and
        // OnDownloadFailed carries the message checked below.
        Assert.False(await session.Download("/a.txt", Services.NewLocalFolder()));
        Assert.Equal("User is not authenticated in.", error);
    }

    [Fact]
    public async Task DownloadsAFileAndSkipsItWhenUnchanged()
    {
        // 600,000 random bytes give several progress reports; the test pins exactly four, with the
        // last at 100.
        byte[] data = Services.RandomBytes(600_000);
        Services.Write(BasePath("fdown"), "big.bin", data);
        var session = (await SignedIn()).CreateDownloadSession();
        var progress = new List<decimal>();
        session.OnDownloadProgressed += (_, p) => progress.Add(p);
        string local = Services.NewLocalFolder();

        Assert.True(await session.Download("/fdown/big.bin", local));
        Assert.Equal(data, File.ReadAllBytes(local + "big.bin"));
        Assert.Equal(4, progress.Count);
        Assert.Equal(100, progress.Last());

        progress.Clear();
        // Downloading the unchanged file again reports a single 100, so the transfer is skipped
        // rather than repeated.
        Assert.True(await session.Download("/fdown/big.bin", local));
        Assert.Equal(new decimal[] { 100 }, progress);
    }

    [Fact]
    public async Task UploadsAFileAndAFolderBelowTheBaseDirectory()
    {
        string local = Services.NewLocalFolder();
        string file = Services.Write(local, "a.txt", new byte[] { 1 });
        Services.Write(local, "sub/b.txt", new byte[] { 2, 2 });
        Services.Write(local, "sub/empty.txt", new byte[0]);
        var session = (await SignedIn()).CreateUploadSession();
        var uploaded = new List<List<CloudMeta>>();
        session.OnUploadCompleted += (_, meta) => uploaded.Add(meta);

        // The remote destination names a folder, and the file lands in base/single under its own
        // name.
        Assert.True(await session.Upload(file, "/single"));
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(BasePath("single/a.txt")));
        // The completion meta's Hash is the lowercase hex SHA-256 of the file's bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(new byte[] { 1 })), uploaded[0][0].Hash);
        Assert.True(await session.Upload(local, "/ftree"));
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(BasePath("ftree/a.txt")));
        Assert.Equal(new byte[] { 2, 2 }, File.ReadAllBytes(BasePath("ftree/sub/b.txt")));
        Assert.Empty(File.ReadAllBytes(BasePath("ftree/sub/empty.txt")));
        Assert.True(await session.Upload(local, "/ftree"));
        // There is one completion per Upload: 1 meta for the single file, 3 for the tree, and 0
        // for the repeated tree upload, where nothing changed.
        Assert.Equal(new[] { 1, 3, 0 }, uploaded.Select(m => m.Count));
        // Each meta's Path is the remote folder holding the file, not the file's own path. Order()
        // keeps the check independent of upload order.
        Assert.Equal(new[] { "/ftree", "/ftree/sub", "/ftree/sub" }, uploaded[1].Select(m => m.Path).Order());
    }

    [Fact]
    public async Task AnUploadCancelledOrFailingMidwayIsReportedSo()
    {
        var provider = await SignedIn();
        string local = Services.NewLocalFolder();
        foreach (string name in new[] { "a.txt", "b.txt", "c.txt" })
            Services.Write(local, name, new byte[] { 1 });
        var upload = provider.CreateUploadSession();
        var events = new List<string>();
        upload.OnUploadCancelled += _ => events.Add("cancelled");
        upload.OnUploadCompleted += (_, _) => events.Add("completed");
        Task cancel = null;
        // ??= lets only the first progress event start CancelUpload; later events keep that task,
        // which is awaited after Upload returns.
        upload.OnUploadProgressed += (_, _) => cancel ??= upload.CancelUpload();
        // A cancelled upload still returns true and raises OnUploadCancelled before
        // OnUploadCompleted, leaving only one of the three files on the server.
        Assert.True(await upload.Upload(local, "/fcancelled"));
        await cancel;
        Assert.Equal(new[] { "cancelled", "completed" }, events);
        Assert.Single(Directory.GetFiles(BasePath("fcancelled")));

        // A progress handler whose own writing fails, on a full disk say, breaks the transfer off.
        string file = Services.Write(Services.NewLocalFolder(), "big.bin", Services.RandomBytes(600_000));
        var failing = provider.CreateUploadSession();
        // Throwing on any progress below 100 makes the handler's exception end the upload: Upload
        // returns false and raises OnUploadFailed instead of letting the exception escape.
        failing.OnUploadProgressed += (_, p) => { if (p < 100) throw new IOException("No space left on device"); };
        string error = null;
        failing.OnUploadFailed += (_, e) => error = e.Message;
        Assert.False(await failing.Upload(file, "/ffailed"));
        Assert.NotNull(error);
    }

    [Fact]
    public async Task AMissingRemoteOrLocalFileFails()
    {
        var provider = await SignedIn();
        var download = provider.CreateDownloadSession();
        string downloadError = null;
        download.OnDownloadFailed += (_, e) => downloadError = e.Message;
        Assert.False(await download.Download("/no/such/remote.txt", Services.NewLocalFolder()));
        Assert.Equal("File missing on cloud provider directory.", downloadError);

        var upload = provider.CreateUploadSession();
        string uploadError = null;
        upload.OnUploadFailed += (_, e) => uploadError = e.Message;
        Assert.False(await upload.Upload("/no/such/local/file.txt", "/single"));
        Assert.Equal("The local file/folder doesn't exist.", uploadError);
    }

    [Fact]
    public async Task PollingReportsAddedChangedAndDeletedFiles()
    {
        var session = new FTPPollingSession(await SignedIn());
        // The FTP delta cache is cleared first, so this test does not depend on what an earlier
        // run stored there.
        FTPDeltaLinkCache.Clear();
        var update = await Services.ChangeWhilePolling(session, BasePath("Apps/TestApp/fdocs"), "fdocs");

        Assert.Equal(new[] { "/Apps/TestApp/fdocs/changed.txt" }, update.Changes);
        Assert.Equal(new[] { "/Apps/TestApp/fdocs/added.txt" }, update.Added);
        Assert.Equal(new[] { "/Apps/TestApp/fdocs/deleted.txt" }, update.Deleted);

        await session.Stop();
        Assert.Equal(PollingSessionStatus.Stopped, session.Status);
    }

    [Fact]
    public async Task AnIgnoredUpdateMovesTheBaselineUnreported()
    {
        string remote = BasePath("Apps/TestApp/fignored");
        Services.Write(remote, "a.txt", new byte[] { 1 });
        var session = new FTPPollingSession(await SignedIn()) { PollingInterval = 0 };
        var reported = new List<string>();
        // reported is locked on both sides because the handler adds to it during polling while
        // WaitFor reads it from the test.
        session.OnFilesUpdated += (changes, locale_changes, deletedFiles) =>
        {
            lock (reported) reported.AddRange(locale_changes);
            return true;
        };

        await session.Start(Services.NewLocalFolder(), "fignored");
        // IgnoreNextUpdate is called before ignored.txt is written. The four-second sleep gives a
        // poll time to take that change in silently before reported.txt appears.
        session.IgnoreNextUpdate();
        Services.Write(remote, "ignored.txt", new byte[] { 2 });
        Thread.Sleep(4000);
        Services.Write(remote, "reported.txt", new byte[] { 3 });

        Assert.True(Services.WaitFor(() => { lock (reported) return reported.Count > 0; }));
        // Only reported.txt comes through, so the ignored poll still moved the baseline. The path
        // is rooted at /Apps/TestApp even though Start was given just "fignored".
        Assert.Equal(new[] { "/Apps/TestApp/fignored/reported.txt" }, reported);
        await session.Stop();
    }
}
