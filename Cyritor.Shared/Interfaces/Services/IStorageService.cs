using System.Threading.Tasks;

namespace Cyritor.Shared.Interfaces.Services;

/// <summary>
/// A cache of the service's answers for the signed-in user and the open project.
/// </summary>
public interface IStorageService
{
    /// <summary>
    /// The folder of the open project (else of the user) for downloaded files.
    /// </summary>
    string StorageFolder { get; }

    Task OnLoginAsync(string userId);

    Task OnProjectChangedAsync(string projectId);

    void Store(string key, byte[] content);

    bool TryGet(string key, out byte[] content);
}
