// STAND-IN: the Microsoft Graph v4 models that CloudProviders reads (see GraphServiceClient.cs).
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    public class DriveItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long? Size { get; set; }
        public File File { get; set; }
        public Folder Folder { get; set; }
        public Deleted Deleted { get; set; }
        public ItemReference ParentReference { get; set; }
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    public class File
    {
        public string MimeType { get; set; }
        public Hashes Hashes { get; set; }
    }

    public class Folder
    {
        public int? ChildCount { get; set; }
    }

    public class Deleted
    {
        public string State { get; set; }
    }

    public class ItemReference
    {
        public string Id { get; set; }
        public string Path { get; set; }
    }

    public class Hashes
    {
        public string Crc32Hash { get; set; }
        public string QuickXorHash { get; set; }
        public string Sha1Hash { get; set; }
        public string Sha256Hash { get; set; }
    }
}
