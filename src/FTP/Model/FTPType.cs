namespace CloudProviders.FTP.Model
{
    /// <summary>
    /// The protocol of an FTPParameters server.
    /// </summary>
    public enum FTPType
    {
        /// <summary>Plain FTP.</summary>
        FTP,
        /// <summary>FTP over explicit TLS.</summary>
        FTPS
    }
}
