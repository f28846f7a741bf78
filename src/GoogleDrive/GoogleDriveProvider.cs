using CloudProviders.CloudHelpers;
using CloudProviders.GoogleDrive.Sessions;
using CloudProviders.OneDrive.Core;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Graph;
using System.Text;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace CloudProviders.GoogleDrive
{
    /// <summary>
    /// Google Drive through the DriveService. Remote paths are resolved to file IDs one folder at a
    /// time from the drive's root.
    /// </summary>
    public class GoogleDriveProvider : IMAMPCloudProvider
    {
        private const string FolderMimeType = "application/vnd.google-apps.folder";
        private const string FileFields = "id, name, mimeType, size, modifiedTime, sha1Checksum, sha256Checksum";
        private DriveService service = null;

        public GoogleDriveProviderConfig Config { get; private set; }
        public bool AuthOnError { get; set; } = false;

        /// <summary>
        /// The folder of the file data store that keeps the signed-in user's token, beside the
        /// other caches.
        /// </summary>
        public static string TokenStorePath { get => OneDriveDeltaLinkCache.CacheFilePath + "GoogleDriveToken"; }

        public GoogleDriveProvider(GoogleDriveProviderConfig config)
        {
            Config = config;
        }

        /// <summary>
        /// Signs in with the OAuth client JSON embedded under AuthConfig.Resource. A token kept in
        /// the data store signs in without a prompt; otherwise the browser asks the user. The
        /// config's BaseUrl, when set, takes the place of Google's endpoint.
        /// </summary>
        public async Task Auth()
        {
            string json = Config.AuthConfig.Resource == null ? null : ResourceManager.GetResourceText(Config.AuthConfig.Resource);
            if (json == null)
                throw new CloudAuthException($"No OAuth client resource named '{Config.AuthConfig.Resource}'.");

            var secrets = GoogleClientSecrets.FromStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Secrets;
            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, new[] { DriveService.Scope.Drive },
                "user", CancellationToken.None, new FileDataStore(TokenStorePath, true));
            service = new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = Config.AuthConfig.AppName,
                BaseUri = Config.BaseUrl
            });
        }

        public async Task<bool> IsLoggedIn() => service != null;
        public object GetCloudService() => service;
        public IMAMPDownloadSession CreateDownloadSession() => new GoogleDriveDownloadSession(this);
        public IMAMPUploadSession CreateUploadSession() => new GoogleDriveUploadSession(this);

        /// <summary>The files, or with a name only the ones of that name, in a folder.</summary>
        private async Task<List<DriveFile>> ListChildren(string folderId, string name = null)
        {
            var request = service.Files.List();
            request.Q = $"'{folderId}' in parents and trashed = false";
            if (name != null)
                request.Q += $" and name = '{name.Replace("\\", "\\\\").Replace("'", "\\'")}'";
            request.Fields = $"nextPageToken, files({FileFields})";
            var files = new List<DriveFile>();
            do
            {
                var page = await request.ExecuteAsync();
                files.AddRange(page.Files);
                request.PageToken = page.NextPageToken;
            } while (request.PageToken != null);
            return files;
        }

        /// <summary>The file or folder at a remote path ("" is the root), or null when there is none.</summary>
        private async Task<DriveFile> GetFile(string remotePath)
        {
            DriveFile file = new() { Id = "root", MimeType = FolderMimeType };
            foreach (string name in remotePath.FormatRemotePath().Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                file = (await ListChildren(file.Id, name)).FirstOrDefault();
                if (file == null) return null;
            }
            return file;
        }

        public async Task<string> GetFileIDRemote(string remotePath) => (await GetFile(remotePath))?.Id;

        public async Task<bool> FileExistRemote(string remotePath)
        {
            var file = await GetFile(remotePath);
            return file != null && file.MimeType != FolderMimeType;
        }

        public async Task<bool> IsSameFile(string localFile, string remoteFile)
        {
            var file = await GetFile(remoteFile);
            return file != null && GoogleDriveHash.IsSameFile(localFile, new Hashes { Sha1Hash = file.Sha1Checksum, Sha256Hash = file.Sha256Checksum });
        }

        public async Task CreateFolder(string remotePath)
        {
            string parentId = "root";
            foreach (string name in remotePath.FormatRemotePath().Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var folder = (await ListChildren(parentId, name)).FirstOrDefault(f => f.MimeType == FolderMimeType)
                    ?? await service.Files.Create(new DriveFile { Name = name, MimeType = FolderMimeType, Parents = new List<string> { parentId } }).ExecuteAsync();
                parentId = folder.Id;
            }
        }

        /// <summary>A folder that does not exist throws DirectoryNotFoundException.</summary>
        public async Task<List<CloudItem>> ListFiles(string remotePath, bool recursive)
        {
            remotePath = remotePath.FormatRemotePath();
            var folder = await GetFile(remotePath);
            if (folder == null || folder.MimeType != FolderMimeType)
                throw new DirectoryNotFoundException($"The remote folder '{remotePath}' doesn't exist.");
            var items = new List<CloudItem>();
            await AddFiles(folder.Id, remotePath, recursive, items);
            return items;
        }

        private async Task AddFiles(string folderId, string folderPath, bool recursive, List<CloudItem> items)
        {
            foreach (var file in await ListChildren(folderId))
            {
                if (file.MimeType != FolderMimeType)
                    items.Add(new CloudItem { Path = folderPath + "/" + file.Name, Hash = file.Sha256Checksum, Size = (ulong?)file.Size, Modified = file.ModifiedTimeDateTimeOffset?.UtcDateTime });
                else if (recursive)
                    await AddFiles(file.Id, folderPath + "/" + file.Name, true, items);
            }
        }
    }
}
