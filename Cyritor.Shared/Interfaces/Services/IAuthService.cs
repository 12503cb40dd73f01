using System.Threading.Tasks;

namespace Cyritor.Shared.Interfaces.Services;

public interface IAuthService
{
    /// <summary>
    /// False when the user must also give a one-time code.
    /// </summary>
    Task<bool> LoginAsync(string email, string password, bool remember);

    Task<bool> LoginAsync(string email, string password, string oneTimeCode, bool remember);

    /// <summary>
    /// Signs in with the token that "remember" kept, while it has not expired.
    /// </summary>
    Task<bool> TryLoginUsingStoredTokenAsync();

    Task LogoutAsync();
}
