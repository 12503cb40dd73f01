using Cyritor.Shared.Classes;
using Cyritor.Shared.Interfaces.Wrapper;
using Cyritor.Shared.Services;
using Cyritor.Shared.Wrapper;
using Xunit;

namespace Cyritor.Tests;

[Collection("Server")]
public class SignInTests
{
    /// <summary>
    /// Sign in, then SyncService.InitUserAsync gives the current user.
    /// </summary>
    [Fact]
    public async Task SignInGivesTheCurrentUser()
    {
        var client = new Client();
        Assert.True(await client.Controller.AuthService.LoginAsync("alice@example.com", "alice-pass", false));
        await client.Sync.InitUserAsync();
        Assert.Equal(Ids.Alice, client.Sync.CurrentUser.Id);
        Assert.Equal(3, client.Sync.CurrentUser.ProjectIds.Count);
    }

    /// <summary>
    /// The update notice, then the remembered sign-in in a new controller on the same
    /// AppPath; signing out forgets it.
    /// </summary>
    [Fact]
    public async Task RememberedSignInAndUpdateNotice()
    {
        string appPath = Client.NewAppPath();
        await Client.SignInAsync("alice@example.com", appPath, remember: true);

        var next = new Client(appPath);
        var latest = new Version(await next.Api.GetVersionInfoAsync(next.Setting.GetUpdatedVersionUrl()));
        Assert.True(latest > next.Setting.GetCurrentVersion());
        Assert.True(await next.Controller.AuthService.TryLoginUsingStoredTokenAsync());
        Assert.Equal(Ids.Alice, (await next.Api.GetCurrentUserAsync()).Id);

        await next.Controller.AuthService.LogoutAsync();
        Assert.False(await new Client(appPath).Controller.AuthService.TryLoginUsingStoredTokenAsync());
    }

    /// <summary>
    /// A wrong password: ApiRequestException with the service's text, and no token kept.
    /// </summary>
    [Fact]
    public async Task WrongPasswordCarriesTheServiceMessage()
    {
        var client = new Client();
        var ex = await Assert.ThrowsAsync<ApiRequestException>(
            () => client.Controller.AuthService.LoginAsync("alice@example.com", "bob-pass", false));
        Assert.Equal("Wrong mail or password.", ex.Message);
        Assert.Null(client.Api.AccessToken);
    }

    /// <summary>
    /// The one-time code: false without it and with a wrong one, true with it.
    /// </summary>
    [Fact]
    public async Task OneTimeCodeIsAskedForAndChecked()
    {
        var client = new Client();
        var auth = client.Controller.AuthService;
        Assert.False(await auth.LoginAsync("bob@example.com", "bob-pass", false));
        Assert.False(await auth.LoginAsync("bob@example.com", "bob-pass", "111111", false));
        Assert.Null(client.Api.AccessToken);
        Assert.True(await auth.LoginAsync("bob@example.com", "bob-pass", "482913", false));
        Assert.Equal(Ids.Bob, (await client.Api.GetCurrentUserAsync()).Id);
    }

    /// <summary>
    /// A remembered token whose expiry has passed is not used, and is forgotten.
    /// </summary>
    [Fact]
    public async Task ExpiredRememberedTokenIsNotUsed()
    {
        string appPath = Client.NewAppPath();
        await Client.SignInAsync("alice@example.com", appPath, remember: true);

        var later = new Client(appPath);
        var auth = new BaseAuthService(later.Api, later.Setting, later.Setting, new FileWrapper(),
            new MessagePackSerializerWrapper(), new LaterClock());
        Assert.False(await auth.TryLoginUsingStoredTokenAsync());
        Assert.Null(later.Api.AccessToken);
        Assert.False(await later.Controller.AuthService.TryLoginUsingStoredTokenAsync());
    }

    private class LaterClock : IDateTimeWrapper
    {
        public DateTime UtcNow => DateTime.UtcNow.AddHours(13);
    }
}
