namespace CloudProviders.FTP.Model
{

    /// <summary>
    /// Connection settings for a file server. Values are stored exactly as given, with no
    /// validation.
    /// </summary>
    public class FTPParameters
    {
        public FTPType ftpProtocol { get; set; }
        /// <summary>
        /// FTP Server.
        /// </summary>
        public string server { get; set; }
        /// <summary>
        /// FTP Connection Port.
        /// </summary>
        public int port { get; set; }
        /// <summary>
        /// FTP Username.
        /// </summary>
        public string username { get; set; }
        /// <summary>
        /// FTP Password.
        /// </summary>
        public string password { get; set; }
        /// <summary>
        /// FTP Base Directory.
        /// </summary>
        public string directory { get; set; }
    }
}
