/*
 * Signs in through the "auth/login" endpoint and hands the returned token to the API service as
 * AccessToken, which later requests use. With remember set, the token, its expiry and the current
 * ApiUrl are written to the token file, and TryLoginUsingStoredTokenAsync reads them back on a
 * later start; without it, any earlier file is deleted. Logout deletes the file, posts
 * "auth/logout" and then clears AccessToken.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Cyritor.Shared.Interfaces;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Shared.Interfaces.Wrapper;

namespace Cyritor.Shared.Services;

/// <summary>
/// Signs in with mail and password, and a one-time code where the user has one. "Remember" keeps
/// the token and its expiry in a MessagePack file under AppPath.
/// </summary>
public class BaseAuthService : IAuthService
{
    private const string TOKEN_FILE = "login.dat";

    private readonly IApiService m_apiService;
    private readonly IClientConfiguration m_configuration;
    private readonly IFileWrapper m_fileWrapper;
    private readonly IMessagePackSerializerWrapper m_serializer;
    private readonly IDateTimeWrapper m_dateTimeWrapper;
    private readonly string m_tokenFile;

    public BaseAuthService(IApiService apiService, IClientSetting setting, IClientConfiguration configuration,
        IFileWrapper fileWrapper, IMessagePackSerializerWrapper serializer, IDateTimeWrapper dateTimeWrapper)
    {
        m_apiService = apiService;
        m_configuration = configuration;
        m_fileWrapper = fileWrapper;
        m_serializer = serializer;
        m_dateTimeWrapper = dateTimeWrapper;
        m_tokenFile = Path.Combine(setting.AppPath, TOKEN_FILE);
    }

    public Task<bool> LoginAsync(string email, string password, bool remember)
    {
        // A first attempt without a code; when the service asks for one, this returns false and
        // the caller retries with the four-argument overload.
        return LoginAsync(email, password, null, remember);
    }

    public async Task<bool> LoginAsync(string email, string password, string oneTimeCode, bool remember)
    {
        var login = new LoginDto { Email = email, Password = password, OneTimeCode = oneTimeCode };
        var token = await m_apiService.SendAsync<LoginDto, TokenDto>(HttpMethod.Post, "auth/login", login).ConfigureAwait(false);
        // Neither AccessToken nor the token file is touched here, so a token stored earlier
        // survives a sign-in that still needs its code.
        if (token.OneTimeCodeRequired)
        {
            return false;
        }

        m_apiService.AccessToken = token.Token;
        if (remember)
        {
            // ApiUrl is kept with the token so that TryLoginUsingStoredTokenAsync can refuse a
            // token saved against another service.
            var stored = new StoredToken { ApiUrl = m_configuration.ApiUrl, Token = token.Token, ExpiresAt = token.ExpiresAt };
            m_fileWrapper.WriteAllBytes(m_tokenFile, m_serializer.Serialize(stored));
        }
        else
        {
            // Deleting the file keeps a later TryLoginUsingStoredTokenAsync from signing in with
            // an older remembered token.
            ForgetToken();
        }

        return true;
    }

    public Task<bool> TryLoginUsingStoredTokenAsync()
    {
        if (!m_fileWrapper.Exists(m_tokenFile))
        {
            return Task.FromResult(false);
        }

        var stored = m_serializer.Deserialize<StoredToken>(m_fileWrapper.ReadAllBytes(m_tokenFile));
        // A token saved against another service URL, or one already expired, is deleted and
        // refused. ExpiresAt equal to UtcNow counts as expired, and the comparison treats
        // ExpiresAt as UTC.
        if (stored.ApiUrl != m_configuration.ApiUrl || stored.ExpiresAt <= m_dateTimeWrapper.UtcNow)
        {
            ForgetToken();
            return Task.FromResult(false);
        }

        m_apiService.AccessToken = stored.Token;
        return Task.FromResult(true);
    }

    public async Task LogoutAsync()
    {
        // The file goes first, so it is gone even if the logout request fails. The request itself
        // still carries the token, because finally clears it only afterwards, and an exception
        // from SendAsync still reaches the caller.
        ForgetToken();
        try
        {
            await m_apiService.SendAsync<object, object>(HttpMethod.Post, "auth/logout", null).ConfigureAwait(false);
        }
        finally
        {
            m_apiService.AccessToken = null;
        }
    }

    private void ForgetToken()
    {
        if (m_fileWrapper.Exists(m_tokenFile))
        {
            m_fileWrapper.Delete(m_tokenFile);
        }
    }

    public class StoredToken
    {
        public string ApiUrl { get; set; }

        public string Token { get; set; }

        public System.DateTime ExpiresAt { get; set; }
    }
}
