using CloudProviders.OneDrive.Core;
using CloudProviders.OneDrive.Sessions;
using Microsoft.Graph;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CloudProviders.OneDrive
{
    /// <summary>
    /// OneDrive through Microsoft Graph, signed in by OneDriveAuth on every request.
    /// </summary>
    public class OneDriveProvider : IMAMPCloudProvider
    {
        public OneDriveAuth Authentication { get; private set; }
        public GraphServiceClient Client { get; private set; }
        public bool AuthOnError { get; set; } = false;

        /// <summary>
        /// The config's BaseUrl, when set, takes the place of the public Graph endpoint.
        /// </summary>
        public OneDriveProvider(OneDriveProviderConfig config)
        {
            Authentication = new OneDriveAuth(config);
            Client = new GraphServiceClient(config.BaseUrl ?? "https://graph.microsoft.com/v1.0", Authentication);
        }

        public async Task Auth() => await Authentication.Authorize();
        public async Task<bool> IsLoggedIn() => Authentication.IsValidToken();
        public object GetCloudService() => Client;
        public IMAMPDownloadSession CreateDownloadSession() => new OneDriveDownloadSession(this);

        /// <summary>The drive's root for "", else the item at the remote path.</summary>
        private DriveItemRequestBuilder Item(string remotePath)
        {
            remotePath = remotePath.FormatRemotePath();
            return remotePath == "" ? Client.Me.Drive.Root : Client.Me.Drive.Root.ItemWithPath(remotePath);
        }

        /// <summary>The item at a remote path, or null when there is none.</summary>
        private async Task<DriveItem> GetItem(string remotePath)
        {
            try
            {
                return await Item(remotePath).Request().GetAsync();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                return null;
            }
        }

        public async Task<string> GetFileIDRemote(string remotePath) => (await GetItem(remotePath))?.Id;

        public async Task<bool> FileExistRemote(string remotePath) => (await GetItem(remotePath))?.File != null;

        public async Task<bool> IsSameFile(string localFile, string remoteFile)
        {
            var item = await GetItem(remoteFile);
            return item?.File?.Hashes != null && GoogleDriveHash.IsSameFile(localFile, item.File.Hashes);
        }

        public async Task CreateFolder(string remotePath)
        {
            string parent = "";
            foreach (string name in remotePath.FormatRemotePath().Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (await GetItem(parent + "/" + name) == null)
                    await Item(parent).Children.Request().AddAsync(new DriveItem { Name = name, Folder = new Folder() });
                parent += "/" + name;
            }
        }

        /// <summary>
        /// Read from the folder's delta, which lists every item below it with its parent's path.
        /// A folder that does not exist throws.
        /// </summary>
        public async Task<List<CloudItem>> ListFiles(string remotePath, bool recursive)
        {
            remotePath = remotePath.FormatRemotePath();
            var items = new List<CloudItem>();
            var page = await Item(remotePath).Delta().Request().GetAsync();
            while (true)
            {
                foreach (var i in page)
                {
                    if (i.File == null || i.ParentReference?.Path == null) continue;
                    // "/drive/root:/Apps/docs" becomes "/Apps/docs".
                    string folder = Regex.Replace(i.ParentReference.Path, @"^.+:", "").FormatRemotePath();
                    if (!recursive && folder != remotePath) continue;
                    items.Add(new CloudItem { Path = folder + "/" + i.Name, Hash = i.File.Hashes?.GetFirstValidHash(), Size = (ulong?)i.Size });
                }
                if (page.NextPageRequest == null) break;
                page = await page.NextPageRequest.GetAsync();
            }
            return items;
        }
    }
}
