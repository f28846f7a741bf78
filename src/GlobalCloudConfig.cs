namespace CloudProviders
{
    /// <summary>
    /// Settings shared by every provider; set them before a provider or session is created.
    /// </summary>
    public static class GlobalCloudConfig
    {
        /// <summary>The app's name: remote paths are kept under "/Apps/&lt;AppName&gt;".</summary>
        public static string AppName { get; set; }
        /// <summary>Files larger than this many bytes are downloaded in chunks of this size.</summary>
        public static long DownloadChunkSize { get; set; } = 1024 * 1024;
        /// <summary>
        /// A path whose folder holds the caches and stored sign-ins; null keeps them beside this
        /// assembly.
        /// </summary>
        public static string CacheContainer { get; set; } = null;
    }
}
