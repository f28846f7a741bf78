/*
 * Google Drive sign-in settings; both values stay null until set.
 */
namespace CloudProviders.GoogleDrive
{
    public class GoogleDriveAuthConfig
    {
        public string Resource { get; set; } = null;
        public string AppName { get; set; } = null;
    }
}
