using Microsoft.Identity.Client;

namespace CloudProviders.OneDrive.Core
{
    /// <summary>
    /// The MSAL app shared by OneDriveAuth, with its user token cache kept by TokenCacheHelper.
    /// </summary>
    public static class ODTokenCache
    {
        public static IPublicClientApplication ClientApp { get; private set; } = null;

        /// <summary>
        /// Built with the AppID and RedirectUrl only: OneDriveAuth puts the tenant on the
        /// interactive request, and a tenant on the app would send a silent sign-in online.
        /// </summary>
        public static void Initialize(OneDriveProviderConfig config)
        {
            ClientApp = PublicClientApplicationBuilder.Create(config.AuthConfig.AppID)
                .WithRedirectUri(config.AuthConfig.RedirectUrl)
                .Build();
            TokenCacheHelper.EnableSerialization(ClientApp.UserTokenCache);
        }
    }
}
