using CloudProviders.CloudHelpers;

namespace CloudProviders.GoogleDrive.Core
{
    /// <summary>
    /// The baselines of the Google Drive folders being polled.
    /// </summary>
    public class GoogleDriveDeltaLinkCache : ListingCache<GoogleDriveDeltaLinkCache> { }
}
