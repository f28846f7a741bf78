namespace CloudProviders
{
    /// <summary>
    /// Base class of the provider configurations.
    /// </summary>
    public class MITATORCloudProviderConfig
    {
        /// <summary>The service's base URL; null keeps the provider's public endpoint.</summary>
        public string BaseUrl { get; set; } = null;
    }
}
