using Microsoft.Identity.Client;
using System.IO;
using System.Security.Cryptography;

namespace CloudProviders.OneDrive.Core
{
    /// <summary>
    /// Keeps MSAL's user token cache in a file encrypted for the current user, beside the delta-link
    /// caches, so a later run finds the signed-in account.
    /// </summary>
    public static class TokenCacheHelper
    {
        public static string CacheFilePath { get => OneDriveDeltaLinkCache.CacheFilePath + ".msalcache.bin3"; }

        private static readonly object FileLock = new();

        public static void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        /// <summary>
        /// Removes the stored cache; MSAL's next access then starts from an empty one.
        /// </summary>
        public static void Clear()
        {
            lock (FileLock)
                File.Delete(CacheFilePath);
        }

        private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                byte[] data = File.Exists(CacheFilePath)
                    ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser)
                    : null;
                args.TokenCache.DeserializeMsalV3(data, shouldClearExistingCache: true);
            }
        }

        private static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (!args.HasStateChanged) return;
            lock (FileLock)
                File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
        }
    }
}
