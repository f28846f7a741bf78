namespace CloudProviders.Interfaces
{
    /// <summary>
    /// A cloud storage provider that the sessions work through. Remote paths use '/' and start at
    /// the provider's root.
    /// </summary>
    public interface IMAMPCloudProvider
    {
        /// <summary>When set, a session that finds the provider logged out tries Auth once.</summary>
        bool AuthOnError { get; set; }
        Task Auth();
        Task<bool> IsLoggedIn();
        /// <summary>The provider's own client (GraphServiceClient, DriveService, FtpClient).</summary>
        object GetCloudService();
        /// <summary>The ID of a remote file or folder, or null when there is none.</summary>
        Task<string> GetFileIDRemote(string remotePath);
        /// <summary>True for a file only; a folder or a missing path gives false.</summary>
        Task<bool> FileExistRemote(string remotePath);
        Task<bool> IsSameFile(string localFile, string remoteFile);
        /// <summary>Creates the remote folder and any missing parent of it.</summary>
        Task CreateFolder(string remotePath);
        /// <summary>The files below a remote folder, with their full remote paths.</summary>
        Task<List<CloudItem>> ListFiles(string remotePath, bool recursive);
    }
}
