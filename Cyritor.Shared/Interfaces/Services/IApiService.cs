using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Cyritor.Shared.Sync;

namespace Cyritor.Shared.Interfaces.Services;

/// <summary>
/// The service's HTTP endpoints and its sync hub. Endpoints are relative to ApiUrl; a failed call
/// throws ApiRequestException.
/// </summary>
public interface IApiService
{
    string AcceptLanguage { get; set; }

    string ClientId { get; set; }

    /// <summary>
    /// The signed-in user's token, sent with every call; null when signed out.
    /// </summary>
    string AccessToken { get; set; }

    Task<T> GetDtoByEndpointAsync<T>(string endpoint);

    Task<IReadOnlyList<T>> GetDataByEndpointAsync<T>(string endpoint);

    /// <summary>
    /// Query options such as "$filter=id in ('a')" are appended to the endpoint when given.
    /// </summary>
    Task<IReadOnlyList<T>> GetListAsync<T>(string endpoint, string queryOptions);

    /// <summary>
    /// The items of type T whose ids are given, from the endpoint that serves T.
    /// </summary>
    Task<IReadOnlyList<T>> GetListByIdsAsync<T>(IEnumerable<string> ids);

    Task<TOut> SendAsync<TIn, TOut>(HttpMethod method, string endpoint, TIn dto);

    Task<TOut> SendContentAsync<TOut>(HttpMethod method, string endpoint, HttpContent content);

    /// <summary>
    /// The answer of a GET as it came, for a file and its name.
    /// </summary>
    Task<HttpContent> GetContentAsync(string endpoint);

    /// <summary>
    /// Posts the DTO to the endpoint that serves its type.
    /// </summary>
    Task<TOut> PostAsync<TIn, TOut>(TIn dto);

    Task<TOut> PatchAsync<TIn, TOut>(TIn dto);

    Task<Stream> PostDocumentVersionStreamAsync(string[] documentVersionIds);

    /// <summary>
    /// Reads a plain version text from an absolute URL.
    /// </summary>
    Task<string> GetVersionInfoAsync(string url);

    Task<UserDto> GetCurrentUserAsync();

    Task<CollaboratorDto> GetCurrentCollaboratorAsync();

    /// <summary>
    /// Opens a session for the project; later calls answer for it.
    /// </summary>
    Task LoginProjectAsync(string projectId);

    /// <summary>
    /// Closes the open project session; false when none was open.
    /// </summary>
    Task<bool> TryLogoutProjectAsync();

    Task EnsureSyncConnectedAsync();

    Task WatchProjectAsync(string projectId);

    Task StopWatchingProjectAsync(string projectId);

    Task WatchCurrentUserAsync();

    IDisposable SubscribeProjectChangedSummaryHandler(Func<ProjectSyncLogSummaryDto, Task> handler);

    IDisposable SubscribeUserAddedToProjectHandler(Func<string, string, Task> handler);

    IDisposable SubscribeUserRemovedFromProjectHandler(Func<string, string, Task> handler);

    IDisposable SubscribeUserChangedHandler(Func<UserChangedDto, Task> handler);
}
