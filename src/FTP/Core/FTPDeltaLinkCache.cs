using CloudProviders.CloudHelpers;

namespace CloudProviders.FTP.Core
{
    /// <summary>
    /// The baselines of the FTP folders being polled.
    /// </summary>
    public class FTPDeltaLinkCache : ListingCache<FTPDeltaLinkCache> { }
}
