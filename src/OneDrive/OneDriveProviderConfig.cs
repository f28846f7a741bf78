/*
 * OneDrive settings: the inherited BaseUrl plus an AuthConfig that starts as a fresh
 * OneDriveAuthConfig rather than null.
 */
namespace CloudProviders.OneDrive
{
    public class OneDriveProviderConfig : MITATORCloudProviderConfig
    {
        public OneDriveAuthConfig AuthConfig { get; set; } = new OneDriveAuthConfig();
    }
}
