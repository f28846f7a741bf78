using CloudProviders.FTP.Model;
using CloudProviders.FTP.Sessions;
using FluentFTP;
using System.Diagnostics;

namespace CloudProviders.FTP
{
    /// <summary>
    /// A file server reached through FluentFTP. Every remote path lies below
    /// FTPParameters.directory, and a file's ID is its path on the server.
    /// </summary>
    public class FTPProvider : IMAMPCloudProvider
    {
        private readonly FtpClient client;

        public FTPParameters Parameters { get; private set; }
        public bool AuthOnError { get; set; } = false;

        public FTPProvider(FTPParameters parameters)
        {
            Parameters = parameters;
            client = new FtpClient(parameters.server, parameters.username, parameters.password, parameters.port);
            if (parameters.ftpProtocol == FTPType.FTPS)
                client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
        }

        /// <summary>Connects and logs in; a refused login throws CloudAuthException.</summary>
        public async Task Auth()
        {
            try
            {
                client.Connect();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                throw new CloudAuthException(e.Message);
            }
        }

        public async Task<bool> IsLoggedIn() => client.IsAuthenticated;
        public object GetCloudService() => client;
        public IMAMPDownloadSession CreateDownloadSession() => new FTPDownloadSession(this);
        public IMAMPUploadSession CreateUploadSession() => new FTPUploadSession(this);

        /// <summary>"/docs" below the directory "/base" is "/base/docs"; the root is "/".</summary>
        private string ServerPath(string remotePath)
        {
            string path = ((Parameters.directory ?? "") + "/" + remotePath).FormatRemotePath();
            return path == "" ? "/" : path;
        }

        public async Task<string> GetFileIDRemote(string remotePath) => ServerPath(remotePath);

        public async Task<bool> FileExistRemote(string remotePath) => client.FileExists(ServerPath(remotePath));

        /// <summary>
        /// Compares sizes and the server's checksum; where the server has no checksum command,
        /// files of the same size are compared byte for byte.
        /// </summary>
        public async Task<bool> IsSameFile(string localFile, string remoteFile)
        {
            var result = client.CompareFile(localFile, ServerPath(remoteFile));
            if (result == FtpCompareResult.ChecksumNotSupported)
                return client.DownloadBytes(out byte[] remoteBytes, ServerPath(remoteFile)) && remoteBytes.AsSpan().SequenceEqual(System.IO.File.ReadAllBytes(localFile));
            return result == FtpCompareResult.Equal;
        }

        public async Task CreateFolder(string remotePath) => client.CreateDirectory(ServerPath(remotePath), true);

        public async Task<List<CloudItem>> ListFiles(string remotePath, bool recursive)
        {
            string baseDirectory = ServerPath("").FormatRemotePath();
            var listing = client.GetListing(ServerPath(remotePath), recursive ? FtpListOption.Recursive : FtpListOption.Auto);
            return listing.Where(i => i.Type == FtpObjectType.File)
                .Select(i => new CloudItem { Path = i.FullName.FormatRemotePath().TrimStart(baseDirectory), Size = (ulong)i.Size, Modified = i.Modified })
                .ToList();
        }
    }
}
