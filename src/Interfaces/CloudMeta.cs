namespace CloudProviders.Interfaces
{
    /// <summary>
    /// What a session reports of a file it downloaded or uploaded.
    /// </summary>
    public struct CloudMeta
    {
        public string ID { get; set; }
        public string Hash { get; set; }
        /// <summary>The remote folder of the file.</summary>
        public string Path { get; set; }
        public string FileName { get; set; }
        public ulong? Size { get; set; }
    }

    /// <summary>
    /// A remote file as a listing gives it; Hash, Size and Modified tell a change apart.
    /// </summary>
    public class CloudItem
    {
        /// <summary>The full remote path of the file.</summary>
        public string Path { get; set; }
        public string Hash { get; set; }
        public ulong? Size { get; set; }
        public DateTime? Modified { get; set; }
    }
}
