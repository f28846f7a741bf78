/*
 * Provider settings for Google Drive, with sign-in settings present by default.
 */
namespace CloudProviders.GoogleDrive
{
    public class GoogleDriveProviderConfig : MITATORCloudProviderConfig
    {
        public GoogleDriveAuthConfig AuthConfig { get; set; } = new GoogleDriveAuthConfig();
    }
}
