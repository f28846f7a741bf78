// STAND-IN: an earlier sign-in with Microsoft's and Google's sign-in services, which are not here (their
// browser prompts are not run). Each method writes what such a sign-in leaves where CloudProviders keeps
// it, so the project's own sign-in code finds it and signs in without a prompt: MSAL's token cache in
// TokenCacheHelper's protected file, and Google's token in GoogleDriveProvider's file data store.
using CloudProviders.GoogleDrive;
using CloudProviders.OneDrive;
using CloudProviders.OneDrive.Core;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudProviders.Stubs
{
    public static class EarlierSignIn
    {
        const string Environment = "login.microsoftonline.com";
        /// <summary>The tenant of personal Microsoft accounts.</summary>
        const string TenantId = "9188040d-6c67-4c5b-b112-36a304b66dad";

        /// <summary>
        /// Writes MSAL's cache (its v3 JSON) as a Microsoft sign-in of userName for the AppID and
        /// Scopes would leave it, with accessToken valid for an hour.
        /// </summary>
        public static void Microsoft(OneDriveAuthConfig config, string accessToken, string userName = "user@example.com")
        {
            string userId = Guid.NewGuid().ToString();
            string homeAccountId = userId + "." + TenantId;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string Part(object o) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(o));
            string idToken = Part(new { alg = "none", typ = "JWT" }) + "." + Part(new
            {
                aud = config.AppID, iss = $"https://{Environment}/{TenantId}/v2.0", iat = now, nbf = now, exp = now + 3600,
                name = userName, oid = userId, sub = userId, tid = TenantId, preferred_username = userName, ver = "2.0"
            }) + ".";
            var credential = (string type, string secret) => new Dictionary<string, string>
            {
                ["home_account_id"] = homeAccountId, ["environment"] = Environment, ["client_id"] = config.AppID,
                ["credential_type"] = type, ["secret"] = secret, ["realm"] = TenantId
            };
            var accessTokenItem = credential("AccessToken", accessToken);
            accessTokenItem["target"] = string.Join(" ", config.Scopes);
            accessTokenItem["token_type"] = "Bearer";
            accessTokenItem["cached_at"] = now.ToString();
            accessTokenItem["expires_on"] = accessTokenItem["extended_expires_on"] = (now + 3600).ToString();
            var refreshToken = credential("RefreshToken", Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
            refreshToken.Remove("realm");
            string prefix = $"{homeAccountId}-{Environment}".ToLowerInvariant();
            var cache = new Dictionary<string, object>
            {
                ["Account"] = new Dictionary<string, object>
                {
                    [$"{prefix}-{TenantId}"] = new Dictionary<string, string>
                    {
                        ["home_account_id"] = homeAccountId, ["environment"] = Environment, ["realm"] = TenantId,
                        ["local_account_id"] = userId, ["username"] = userName, ["name"] = userName, ["authority_type"] = "MSSTS"
                    }
                },
                ["IdToken"] = new Dictionary<string, object> { [$"{prefix}-idtoken-{config.AppID}-{TenantId}-".ToLowerInvariant()] = credential("IdToken", idToken) },
                ["AccessToken"] = new Dictionary<string, object> { [$"{prefix}-accesstoken-{config.AppID}-{TenantId}-{accessTokenItem["target"]}".ToLowerInvariant()] = accessTokenItem },
                ["RefreshToken"] = new Dictionary<string, object> { [$"{prefix}-refreshtoken-{config.AppID}--".ToLowerInvariant()] = refreshToken },
                ["AppMetadata"] = new Dictionary<string, object> { [$"appmetadata-{Environment}-{config.AppID}".ToLowerInvariant()] = new { environment = Environment, client_id = config.AppID } }
            };
            File.WriteAllBytes(TokenCacheHelper.CacheFilePath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(cache), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Stores the token a Google sign-in leaves, valid for an hour, under the user key that
        /// GoogleDriveProvider signs in with.
        /// </summary>
        public static void Google(string accessToken)
        {
            new FileDataStore(GoogleDriveProvider.TokenStorePath, true).StoreAsync("user", new TokenResponse
            {
                AccessToken = accessToken,
                TokenType = "Bearer",
                ExpiresInSeconds = 3600,
                IssuedUtc = DateTime.UtcNow,
                Scope = global::Google.Apis.Drive.v3.DriveService.Scope.Drive
            }).Wait();
        }
    }
}
