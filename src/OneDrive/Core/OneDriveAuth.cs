/*
 * Supplies bearer tokens for Microsoft Graph requests through the shared client app that
 * ODTokenCache holds. The constructor checks the OneDrive settings and initializes that cache, so
 * it must run before Authorize or PromptUser reach ODTokenCache.ClientApp. Before each Graph
 * request, AuthenticateRequestAsync calls Authorize whenever the stored token is missing or
 * expired. Authorize tries a silent acquisition for the chosen account and falls back to an
 * interactive browser prompt. It then copies the result into TokenType, AccessToken and
 * Expiration_Time. LogOutUser removes the first cached account and empties those three values.
 */
using CloudProviders.OneDrive;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using CloudProviders;
using CloudProviders.Translations.Errors;

namespace CloudProviders.OneDrive.Core
{

    /// <summary>
    /// This is called by Microsoft GraphServiceClient during each request.
    /// </summary>
    public class OneDriveAuth : IAuthenticationProvider
    {
        /// <summary>
        /// Assigned only by the constructor, after every check has passed.
        /// </summary>
        public OneDriveProviderConfig Config { get; private set; }

        // Microsoft Graph Helpers
        public string TokenType { get; private set; } = null;
        /// <summary>
        /// Together with TokenType, this forms the Authorization header; only UpdateValues sets it
        /// and only LogOutUser clears it.
        /// </summary>
        public string AccessToken { get; private set; } = null;
        /// <summary>
        /// Local-time expiry of the token, compared with DateTime.Now in IsValidToken.
        /// </summary>
        public DateTime? Expiration_Time { get; private set; } = null;

        public OneDriveAuth(MITATORCloudProviderConfig Config)
        {
            // The type test is also false for a null argument, so null is rejected with this same
            // exception.
            if (!(Config is OneDriveProviderConfig))
                throw new Exception("This type of configuration is not valid for OneDrive. Please make sure you have provided a OneDriveProviderConfig object.");

            OneDriveProviderConfig c = (OneDriveProviderConfig)Config;

            if (c.AuthConfig == null)
                throw new ArgumentNullException("Configuration for OneDrive Auth cannot be null.");

            if (string.IsNullOrEmpty(c.AuthConfig.AppID))
                throw new ArgumentNullException("The AppID has to be defined to use the OneDrive Provider. You can find it in the Azure Dashboard.");

            if (string.IsNullOrEmpty(c.AuthConfig.RedirectUrl))
                throw new ArgumentNullException("The RedirectUrl has to be defined to use the OneDrive Provider.");

            // An empty array is rejected just like null, because the token calls pass Scopes
            // straight to the client app.
            if (c.AuthConfig.Scopes == null || c.AuthConfig.Scopes.Length == 0)
                throw new ArgumentNullException("The Scopes for OneDrive cannot be null. Also, atleast 1 Scope has to be defined.");

            if (string.IsNullOrEmpty(c.AuthConfig.Tenant))
                throw new ArgumentNullException("A valid Tenant for OneDrive has to be defined. Default: 'consumers'.");

            // The cache is initialized before Config is stored, so a failure here leaves no
            // half-built instance.
            ODTokenCache.Initialize(c);
            this.Config = c;
        }

        /// <summary>
        /// Copies one sign-in result into the three fields that IsValidToken checks and that
        /// AuthenticateRequestAsync sends.
        /// </summary>
        private void UpdateValues(AuthenticationResult result)
        {
            this.TokenType = result.TokenType;
            this.AccessToken = result.AccessToken;
            // ExpiresOn is converted to local time so it matches DateTime.Now; for example, 10:00
            // UTC becomes 12:00 at UTC+2.
            this.Expiration_Time = result.ExpiresOn.ToLocalTime().DateTime;
        }

        /// <summary>
        /// Checks if the current stored AccessToken and TokenType is valid and up to date.
        /// </summary>
        /// <returns>If the Authentication is up to date.</returns>
        public bool IsValidToken()
        {
            if (this.AccessToken == null) return false;
            if (this.TokenType == null) return false;
            if (this.Expiration_Time == null) return false;
            // Only a time strictly after the expiry fails, so the token still counts as valid at
            // the exact expiry instant.
            if (DateTime.Now > this.Expiration_Time) return false;
            return true;
        }

        /// <summary>
        /// Runs the interactive sign-in and returns its result, or null when it fails for any
        /// reason other than cancellation. The loopback listener is started first so that, if the
        /// interactive flow throws a FormatException, this code can take the next request on port
        /// 4442 itself.
        /// </summary>
        private async Task<AuthenticationResult> PromptUser(IAccount account)
        {
            AuthenticationResult result = null;
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:4442/");
                // Allows the user up to three minutes before the listener drops a waiting or idle
                // connection.
                listener.TimeoutManager.HeaderWait = TimeSpan.FromMinutes(3);
                listener.TimeoutManager.IdleConnection = TimeSpan.FromMinutes(3);
                listener.Start();
                try
                {
                    // The account may be null, as in NewLogin mode; SelectAccount makes the
                    // browser show the account picker.
                    var builder = ODTokenCache.ClientApp.AcquireTokenInteractive(Config.AuthConfig.Scopes)
                        .WithAccount(account)
                        .WithTenantId(Config.AuthConfig.Tenant)
                        .WithPrompt(Prompt.SelectAccount);

                    // Custom pages apply only when at least one path is non-blank. A path that is
                    // missing or unreadable leaves its page at the default.
                    if (!string.IsNullOrWhiteSpace(Config.AuthConfig.SuccessHtmlPath) ||
                        !string.IsNullOrWhiteSpace(Config.AuthConfig.FailureHtmlPath))
                    {

                        SystemWebViewOptions swvOptions = new SystemWebViewOptions();

                        if (System.IO.File.Exists(Config.AuthConfig.SuccessHtmlPath))
                        {
                            try
                            {
                                swvOptions.HtmlMessageSuccess =
                                    await System.IO.File.ReadAllTextAsync(Config.AuthConfig.SuccessHtmlPath);
                            }
                            catch { /* Ignore, attempt to use defaults */ }
                        }

                        if (System.IO.File.Exists(Config.AuthConfig.FailureHtmlPath))
                        {
                            try
                            {
                                swvOptions.HtmlMessageError =
                                    await System.IO.File.ReadAllTextAsync(Config.AuthConfig.FailureHtmlPath);
                            }
                            catch { /* Ignore, attempt to use defaults */ }
                        }

                        builder.WithSystemWebViewOptions(swvOptions);
                    }

                    // Result stays null when any exception below is caught and swallowed.
                    result = await builder.ExecuteAsync();
                }
                catch (Exception ex) when (ex is System.FormatException)
                {
                    try
                    {
                        // Waits until a request reaches the listener, normally the browser's
                        // redirect after the sign-in page.
                        var context = await listener.GetContextAsync();
                        if (context != null)
                        {
                            bool denied = false;
                            // The request does not change inside the loop. The loop therefore
                            // stops at once when the URL contains access_denied; otherwise it
                            // busy-waits until the three-second deadline and ends with denied
                            // false.
                            DateTime timeout = DateTime.Now + TimeSpan.FromSeconds(3);
                            while (true)
                            {
                                var req = context.Request;
                                if (req.Url.OriginalString.Contains("access_denied"))
                                {
                                    denied = true;
                                    break;
                                }
                                if (DateTime.Now > timeout) { break; }
                            }

                            // When the request was not a denial, nothing is written back, and the
                            // method returns a null result.
                            if (denied)
                            {
                                context.Response.AddHeader("Content-Type", "text/html; charset=UTF-8");

                                // The failure page is sent from FailureHtmlPath when that file
                                // exists; otherwise a built-in message is sent, encoded as UTF-8
                                // to match the header.
                                if (System.IO.File.Exists(Config.AuthConfig.FailureHtmlPath))
                                {
                                    using (var stream = System.IO.File.OpenRead(Config.AuthConfig.FailureHtmlPath))
                                    {
                                        stream.CopyTo(context.Response.OutputStream);
                                    }
                                }
                                else
                                {
                                    string html = "<html><h1>You have decided not to use OneDrive, you may close this window now.</h1></html>";
                                    using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(html)))
                                    {
                                        stream.CopyTo(context.Response.OutputStream);
                                    }
                                }

                                // Closing the output stream sends the page to the browser before
                                // the cancellation is thrown.
                                context.Response.OutputStream.Close();
                                // The cancellation passes through the handlers below to the caller
                                // of Authorize, so declining sign-in does not turn into a null
                                // result.
                                throw new CloudCancelException(Errors.Error_Cancel);
                            }
                        }
                    }
                    catch (CloudCancelException ex2)
                    {
                        throw ex2;
                    }
                }
                catch (CloudCancelException ex)
                {
                    throw ex;
                }
                catch (Exception e)
                {
                    // Any other failure is only logged, so the caller receives null.
                    System.Diagnostics.Debug.WriteLine(e);
                }
            }

            return result;
        }

        /// <summary>
        /// This authenticates the user, either from cache or prompting the user to log in.
        /// </summary>
        /// <returns>The successful authentication result object</returns>
        public async Task<AuthenticationResult> Authorize(LoginMode mode = LoginMode.FirstOfAny)
        {
            AuthenticationResult result = null;

            IAccount account = null;
            // Chooses which cached account the silent attempt and the prompt use. FirstOfAny and
            // unknown modes take the first cached account, or null when none is cached.
            switch (mode)
            {
                case LoginMode.FirstOfAny:
                    account = (await ODTokenCache.ClientApp.GetAccountsAsync()).FirstOrDefault();
                    break;
                case LoginMode.NewLogin:
                    account = null;
                    break;
                case LoginMode.OSAccount:
                    // MSAL's value standing for the account signed in to the operating system.
                    account = PublicClientApplication.OperatingSystemAccount;
                    break;
                default:
                    account = (await ODTokenCache.ClientApp.GetAccountsAsync()).FirstOrDefault();
                    break;
            }

            try
            {
                // Any failure here, including having no cached token for the account, leads to a
                // cache clear and an interactive prompt.
                result = await ODTokenCache.ClientApp
                    .AcquireTokenSilent(Config.AuthConfig.Scopes, account)
                    .ExecuteAsync();
                System.Diagnostics.Debug.WriteLine("Acquired Token silently.");
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e);
                TokenCacheHelper.Clear();
                result = await PromptUser(account);
            }

            try
            {
                // A null result at this point means PromptUser swallowed a failure.
                if (result == null) throw new CloudAuthException("Failed to Authenticate User. Result[1] was null.");
                this.UpdateValues(result);
                // A token that arrives already expired by the local clock triggers a second
                // interactive prompt, with the same account.
                if (!IsValidToken())
                {
                    result = await PromptUser(account);
                    if (result == null) throw new CloudAuthException("Failed to Authenticate User. Result[2] was null.");
                    this.UpdateValues(result);
                }
            }
            catch
            {
                throw;
            }

            if (result == null) throw new CloudAuthException("Failed to Authenticate User. Result[3] was null.");
            return result;
        }


        /// <summary>
        /// This logs out the user from OneDrive. Clears all Authentication Caches.
        /// </summary>
        /// <returns>Nothing</returns>
        public async Task LogOutUser()
        {
            var accounts = await ODTokenCache.ClientApp.GetAccountsAsync();
            // Only the first cached account is removed, and removal errors are only logged.
            if (accounts.Any())
            {
                try
                {
                    await ODTokenCache.ClientApp.RemoveAsync(accounts.FirstOrDefault());
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e);
                }
            }
            // The token held for requests goes too, so IsValidToken is false until the next sign-in.
            this.TokenType = null;
            this.AccessToken = null;
            this.Expiration_Time = null;
        }

        /// <summary>
        /// Called by GraphServiceClient before each request. If authorization fails the request is
        /// disposed and the failure is thrown to the caller of the request.
        /// </summary>
        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            // Authorize runs in its default FirstOfAny mode, so a cached account is tried silently
            // before any prompt.
            if (!IsValidToken())
            {
                try
                {
                    await Authorize();
                }
                catch
                {
                    // The request is disposed before the failure is rethrown, so it cannot be sent
                    // without a header.
                    request.Dispose();
                    throw;
                }
            }

            System.Diagnostics.Debug.WriteLine("Requesting: " + request.RequestUri.OriginalString);

            // The header scheme comes from the result's TokenType and the credential from
            // AccessToken, for example "Bearer" followed by the token.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(TokenType, AccessToken);
        }
    }
}
