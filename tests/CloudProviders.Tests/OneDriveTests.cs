using CloudProviders.OneDrive;
using CloudProviders.OneDrive.Core;
using CloudProviders.OneDrive.Sessions;
using CloudProviders.Stubs;

namespace CloudProviders.Tests;

[Collection("services")]
public class OneDriveTests(Services services)
{
    private OneDriveProviderConfig Config() => new()
    {
        BaseUrl = services.Url,
        AuthConfig = { AppID = "11111111-2222-3333-4444-555555555555", RedirectUrl = "http://localhost", Scopes = new[] { "Files.ReadWrite.AppFolder" } }
    };

    /// <summary>A provider signed in through the stored earlier sign-in.</summary>
    private async Task<OneDriveProvider> SignedIn()
    {
        var config = Config();
        EarlierSignIn.Microsoft(config.AuthConfig, Services.Token);
        var provider = new OneDriveProvider(config);
        await provider.Auth();
        return provider;
    }

    private string AppPath(string relativePath) => Path.Combine(services.CloudFolder, "Apps", GlobalCloudConfig.AppName, relativePath);

    [Fact]
    public async Task SignInUsesTheStoredAccountAndLogOutRemovesIt()
    {
        Services.Write(AppPath("signin"), "a.txt", new byte[] { 1 });
        var provider = await SignedIn();

        Assert.True(await provider.IsLoggedIn());
        // The server answers 401 to any other token.
        Assert.True(await provider.FileExistRemote("/Apps/TestApp/signin/a.txt"));

        await provider.Authentication.LogOutUser();
        new OneDriveAuth(Config());
        Assert.Empty(await ODTokenCache.ClientApp.GetAccountsAsync());
    }

    [Fact]
    public void AConfigWithoutAppIdIsRefused()
    {
        var config = Config();
        config.AuthConfig.AppID = null;
        var e = Assert.Throws<ArgumentNullException>(() => new OneDriveProvider(config));
        Assert.Contains("AppID", e.ParamName);
    }
}
