// Uses CloudProviders as a caller would, against the stand-ins named in the README:
//   dotnet run --project example -- SERVER_URL FTP_PORT FTP_USER FTP_PASSWORD UPLOAD_FOLDER DOWNLOAD_FOLDER
using CloudProviders;
using CloudProviders.FTP;
using CloudProviders.FTP.Model;
using CloudProviders.FTP.Sessions;
using CloudProviders.GoogleDrive;
using CloudProviders.Interfaces;
using CloudProviders.OneDrive;
using CloudProviders.Stubs;

// Any other argument count prints the usage line and exits with code 1 before anything is
// configured or signed in.
if (args.Length != 6)
{
    Console.WriteLine("Usage: SERVER_URL FTP_PORT FTP_USER FTP_PASSWORD UPLOAD_FOLDER DOWNLOAD_FOLDER");
    return 1;
}
// The trailing slash comes off the URL because Google Drive's base appends "/drive/v3/"; the
// folders become absolute, so "docs" run from /home/u gives /home/u/docs.
string serverUrl = args[0].TrimEnd('/'), uploadFolder = Path.GetFullPath(args[4]), downloadFolder = Path.GetFullPath(args[5]);

// Set before any provider is created: remote paths are kept under "/Apps/Example", and
// RemoteToLocal takes that prefix off again.
GlobalCloudConfig.AppName = "Example";
// The trailing separator makes ".cache" itself the folder that holds the caches and stored
// sign-ins.
GlobalCloudConfig.CacheContainer = Path.Combine(downloadFolder, ".cache") + Path.DirectorySeparatorChar;

// The stand-ins' earlier sign-ins take the place of the browser prompts.
var oneDriveConfig = new OneDriveProviderConfig
{
    BaseUrl = serverUrl,
    AuthConfig = { AppID = "00000000-0000-0000-0000-000000000000", RedirectUrl = "http://localhost", Scopes = new[] { "Files.ReadWrite.AppFolder" } }
};
EarlierSignIn.Microsoft(oneDriveConfig.AuthConfig, "example-token");
// Both run before the Auth calls below, since GoogleDriveProvider.Auth skips the browser prompt
// only when a token is already kept in its data store.
EarlierSignIn.Google("example-token");
var oneDrive = new OneDriveProvider(oneDriveConfig);
var googleDrive = new GoogleDriveProvider(new GoogleDriveProviderConfig
{
    BaseUrl = serverUrl + "/drive/v3/",
    AuthConfig = { Resource = "CloudProviders.GoogleDrive.Resources.client_secret.json", AppName = "Example" }
});
// With directory "/", server paths equal remote paths: "/Apps/Example/docs" stays
// "/Apps/Example/docs".
var ftpParameters = new FTPParameters { ftpProtocol = FTPType.FTP, server = "127.0.0.1", port = int.Parse(args[1]), username = args[2], password = args[3], directory = "/" };
// An FTP connection carries one transfer at a time: the polling gets a connection of its own.
var ftp = new FTPProvider(ftpParameters);
var ftpForPolling = new FTPProvider(ftpParameters);
// Every provider connects before any session is created; a refused FTP login throws
// CloudAuthException out of the program.
await oneDrive.Auth();
await googleDrive.Auth();
await ftp.Auth();
await ftpForPolling.Auth();

// Google Drive's /Apps/Example/docs is OneDrive's app folder "docs" too: both stand-ins serve one folder.
Console.WriteLine($"== Google Drive: {uploadFolder} up to /Apps/Example/docs, then back down into {downloadFolder}/googledrive");
await WatchUpload(googleDrive.CreateUploadSession(), "Google Drive upload").Upload(uploadFolder, "/Apps/Example/docs");
// Runs only after the awaited upload finishes, so the listing sees the uploaded files; a missing
// remote folder throws DirectoryNotFoundException.
await DownloadEach(WatchDownload(googleDrive.CreateDownloadSession(), "Google Drive download"), "/Apps/Example/docs", Path.Combine(downloadFolder, "googledrive"));
Console.WriteLine($"== FTP: {uploadFolder} up to /Apps/Example/docs, then back down into {downloadFolder}/ftp");
await WatchUpload(ftp.CreateUploadSession(), "FTP upload").Upload(uploadFolder, "/Apps/Example/docs");
await DownloadEach(WatchDownload(ftp.CreateDownloadSession(), "FTP download"), "/Apps/Example/docs", Path.Combine(downloadFolder, "ftp"));
Console.WriteLine($"== OneDrive: the app folder's docs down into {downloadFolder}/onedrive");
// One call takes the whole folder; as in DownloadEach, the local target ends with a separator.
await WatchDownload(oneDrive.CreateDownloadSession(), "OneDrive folder download").Download("docs", Path.Combine(downloadFolder, "onedrive") + Path.DirectorySeparatorChar);

// Polls the FTP app folder "docs", and adds a file there for it to report.
var polling = new FTPPollingSession(ftpForPolling) { PollingInterval = 3000 };
// The handler runs on the polling thread; this lets the main flow wait for its first report, and
// TrySetResult ignores any later ones.
var reported = new TaskCompletionSource();
polling.OnFilesUpdated += (changes, locale_changes, deletedFiles) =>
{
    Console.WriteLine($"[FTP polling] changed: {string.Join(", ", changes)}; new: {string.Join(", ", locale_changes)}; deleted: {string.Join(", ", deletedFiles)}");
    reported.TrySetResult();
    // True moves the baseline on, so the same change is not reported at the next poll.
    return true;
};
Console.WriteLine("== FTP polling: /Apps/Example/docs, while the example adds note.txt there");
await polling.Start(Path.Combine(downloadFolder, "ftp"), "docs");
// The note is written in downloadFolder itself, outside the ftp folder handed to Start.
string note = Path.Combine(downloadFolder, "note.txt");
File.WriteAllText(note, $"Written by the example at {DateTime.Now}.");
// The upload uses the first connection, leaving ftpForPolling's to the checker.
await ftp.CreateUploadSession().UploadFile(note, "/Apps/Example/docs");
// If the 30 s delay ends first, WhenAny returns the delay task rather than reported.Task.
if (await Task.WhenAny(reported.Task, Task.Delay(TimeSpan.FromSeconds(30))) != reported.Task)
    Console.WriteLine("[FTP polling] no change reported within 30 s.");
await polling.Stop();
return 0;

// Google Drive and FTP download file by file: every file below a remote folder goes into the same
// tree below localFolder.
static async Task DownloadEach(IMAMPDownloadSession session, string remoteFolder, string localFolder)
{
    // Recursive listing: each item is a file with its full remote path.
    foreach (var item in await session.Provider.ListFiles(remoteFolder, true))
    {
        // E.g. "/Apps/Example/docs/sub/a.txt" gives directory "/Apps/Example/docs/sub", minus the
        // remote folder "sub", so localFolder/sub; a top-level file gives localFolder.
        string folder = Path.Combine(localFolder, item.Path.GetDirectoryFromRemoteFilepath().TrimStart(remoteFolder).TrimStart('/'));
        Directory.CreateDirectory(folder);
        await session.Download(item.Path, folder + Path.DirectorySeparatorChar);
    }
}

// Handlers are attached before returning, so a chained Upload reports from its start.
static IMAMPUploadSession WatchUpload(IMAMPUploadSession session, string name)
{
    session.OnUploadStarted += _ => Console.WriteLine($"[{name}] started");
    session.OnUploadProgressed += (_, progress) => Console.WriteLine($"[{name}] {progress:0.##}%");
    session.OnUploadCompleted += (_, meta) => Console.WriteLine($"[{name}] completed: {Describe(meta)}");
    session.OnUploadFailed += (_, error) => Console.WriteLine($"[{name}] failed: {error.Message}");
    return session;
}

static IMAMPDownloadSession WatchDownload(IMAMPDownloadSession session, string name)
{
    session.OnDownloadStarted += _ => Console.WriteLine($"[{name}] started");
    session.OnDownloadProgressed += (_, progress) => Console.WriteLine($"[{name}] {progress:0.##}%");
    session.OnDownloadCompleted += (_, meta) => Console.WriteLine($"[{name}] completed: {Describe(meta)}");
    session.OnDownloadFailed += (_, error) => Console.WriteLine($"[{name}] failed: {error.Message}");
    return session;
}

// An empty list prints "nothing new"; otherwise each entry reads like "/docs/a.txt (12 bytes)",
// with a null Size left blank.
static string Describe(List<CloudMeta> meta) => meta.Count == 0 ? "nothing new"
    : string.Join(", ", meta.Select(m => $"{m.Path}/{m.FileName} ({m.Size} bytes)"));
