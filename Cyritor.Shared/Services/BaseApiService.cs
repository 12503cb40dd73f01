/*
 * Every HTTP call goes through SendRequestAsync. It escapes query values, adds the language,
 * client id, bearer token and project-session headers, and turns a failed status into an
 * ApiRequestException carrying the service's message. GETs that return DTOs pass through
 * GetBytesAsync, which stores each body by endpoint and returns the stored body on
 * HttpRequestException. The access token and project session are shared state: setting a new token
 * drops both the session and the hub connection. EnsureSyncConnectedAsync must run before any
 * watch or subscribe call, since those use the hub connection directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cyritor.Shared.Classes;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.Interfaces;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Shared.PersistDto;
using Cyritor.Shared.Sync;
using Microsoft.AspNetCore.SignalR.Client;

namespace Cyritor.Shared.Services;

/// <summary>
/// Calls the service over HTTP and its sync hub over SignalR. What a GET reads is kept in the
/// storage and given back only when the service cannot be reached.
/// </summary>
public class BaseApiService : IApiService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The enum converter sends
    /// values by name, so IssueVisibility.Private travels as "Private" rather than 2.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The endpoint that serves each type, for calls that name only the DTO.
    /// </summary>
    private static readonly Dictionary<Type, string> s_endpoints = new()
    {
        [typeof(IssueDto)] = "issue",
        [typeof(CommentDto)] = "comment",
        [typeof(PersistCommentDto)] = "comment",
        [typeof(ViewpointDto)] = "viewpoint",
        [typeof(DocumentDto)] = "document",
        [typeof(DocumentVersionDto)] = "documentVersion",
        [typeof(ModelFilePreviewDto)] = "modelFile",
        [typeof(PersistsQueryFilterDto)] = "query-filter",
    };

    private readonly IClientConfiguration m_configuration;
    private readonly IStorageService m_storageService;
    private readonly HttpClient m_httpClient;
    /// <summary>
    /// This is null until EnsureSyncConnectedAsync builds it, and null again after each token
    /// change; watch and subscribe calls need it set.
    /// </summary>
    private HubConnection m_hubConnection;
    /// <summary>
    /// Both SendRequestAsync and the hub's token provider read this field at the moment they run,
    /// not when they were set up.
    /// </summary>
    private string m_accessToken;
    /// <summary>
    /// Set by LoginProjectAsync and cleared by TryLogoutProjectAsync or a token change; while it is
    /// set, every request carries it.
    /// </summary>
    private string m_projectSession;

    public string AcceptLanguage { get; set; }

    public string ClientId { get; set; }

    /// <summary>
    /// A new token closes the hub connection of the old one; the next EnsureSyncConnectedAsync
    /// opens one for the new user.
    /// </summary>
    public string AccessToken
    {
        get => m_accessToken;
        set
        {
            // Assigning the same token again keeps the project session and the hub connection.
            if (m_accessToken == value)
            {
                return;
            }

            m_accessToken = value;
            // The session is dropped locally only; no logout request is sent to the service.
            m_projectSession = null;
            if (m_hubConnection != null)
            {
                // The field is cleared before disposal starts, so the next
                // EnsureSyncConnectedAsync builds a new connection. Disposal of the old one runs
                // in the background and is not awaited.
                var old = m_hubConnection;
                m_hubConnection = null;
                _ = old.DisposeAsync().AsTask();
            }
        }
    }

    public BaseApiService(IClientConfiguration configuration, IStorageService storageService, HttpMessageHandler handler)
    {
        m_configuration = configuration;
        m_storageService = storageService;
        // A null handler gives HttpClient's default handler.
        m_httpClient = handler == null ? new HttpClient() : new HttpClient(handler);
        // Relative endpoints such as "issue" resolve against this address; an absolute URL, as
        // GetVersionInfoAsync takes, is used as it is.
        m_httpClient.BaseAddress = new Uri(configuration.ApiUrl);
    }

    public async Task<T> GetDtoByEndpointAsync<T>(string endpoint)
    {
        // Because the body comes from GetBytesAsync, a DTO read while offline may be the last
        // stored answer for the same endpoint text.
        byte[] body = await GetBytesAsync(endpoint).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    public Task<IReadOnlyList<T>> GetDataByEndpointAsync<T>(string endpoint)
    {
        return GetDtoByEndpointAsync<IReadOnlyList<T>>(endpoint);
    }

    public Task<IReadOnlyList<T>> GetListAsync<T>(string endpoint, string queryOptions)
    {
        if (!string.IsNullOrEmpty(queryOptions))
        {
            // Example: "issue?top=5" with "$filter=x" becomes "issue?top=5&$filter=x", while
            // "issue" becomes "issue?$filter=x".
            endpoint += (endpoint.Contains('?') ? "&" : "?") + queryOptions;
        }

        return GetDataByEndpointAsync<T>(endpoint);
    }

    public Task<IReadOnlyList<T>> GetListByIdsAsync<T>(IEnumerable<string> ids)
    {
        // An empty id list returns an empty result without making a request.
        if (!ids.Any())
        {
            return Task.FromResult<IReadOnlyList<T>>(Array.Empty<T>());
        }

        // Example: ids a and b give "$filter=id in ('a','b')". Ids are quoted as they are, and
        // EscapeQuery later escapes the whole value.
        string idList = string.Join(",", ids.Select(id => $"'{id}'"));
        // If T is missing from s_endpoints, the indexer throws KeyNotFoundException before any
        // request is made.
        return GetListAsync<T>(s_endpoints[typeof(T)], $"$filter=id in ({idList})");
    }

    public Task<TOut> SendAsync<TIn, TOut>(HttpMethod method, string endpoint, TIn dto)
    {
        return SendContentAsync<TOut>(method, endpoint, JsonContent.Create(dto, options: JsonOptions));
    }

    public async Task<TOut> SendContentAsync<TOut>(HttpMethod method, string endpoint, HttpContent content)
    {
        // The response is disposed once the body has been read.
        using var response = await SendRequestAsync(method, endpoint, content).ConfigureAwait(false);
        // A response whose content length is zero gives default(TOut), such as null for a class,
        // instead of a JSON parse of nothing.
        if (response.Content.Headers.ContentLength == 0)
        {
            return default;
        }

        return await response.Content.ReadFromJsonAsync<TOut>(JsonOptions).ConfigureAwait(false);
    }

    public async Task<HttpContent> GetContentAsync(string endpoint)
    {
        // The response is not disposed here, so the returned content stays readable; the caller
        // then owns it.
        var response = await SendRequestAsync(HttpMethod.Get, endpoint, null).ConfigureAwait(false);
        return response.Content;
    }

    public Task<TOut> PostAsync<TIn, TOut>(TIn dto)
    {
        // The endpoint is chosen by the input type; PersistCommentDto, for example, posts to
        // "comment".
        return SendAsync<TIn, TOut>(HttpMethod.Post, s_endpoints[typeof(TIn)], dto);
    }

    public Task<TOut> PatchAsync<TIn, TOut>(TIn dto)
    {
        return SendAsync<TIn, TOut>(HttpMethod.Patch, s_endpoints[typeof(TIn)], dto);
    }

    public async Task<Stream> PostDocumentVersionStreamAsync(string[] documentVersionIds)
    {
        // The ids go as a JSON array in the body. The response is left undisposed so that the
        // returned stream stays readable.
        var response = await SendRequestAsync(HttpMethod.Post, "documentVersion/download",
            JsonContent.Create(documentVersionIds, options: JsonOptions)).ConfigureAwait(false);
        return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
    }

    public async Task<string> GetVersionInfoAsync(string url)
    {
        // This goes through SendRequestAsync, so the absolute URL gets the same headers as any
        // call, including the bearer token.
        using var response = await SendRequestAsync(HttpMethod.Get, url, null).ConfigureAwait(false);
        // Trimming means a version file ending in a newline yields just the version text.
        return (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
    }

    public Task<UserDto> GetCurrentUserAsync()
    {
        return GetDtoByEndpointAsync<UserDto>("user/current");
    }

    public Task<CollaboratorDto> GetCurrentCollaboratorAsync()
    {
        return GetDtoByEndpointAsync<CollaboratorDto>("collaborator/current");
    }

    public async Task LoginProjectAsync(string projectId)
    {
        // With a null DTO, JsonContent sends the JSON text null as the body.
        var session = await SendAsync<object, ProjectSessionDto>(HttpMethod.Post, $"project/{projectId}/login", null).ConfigureAwait(false);
        // From here on every request carries this token, until TryLogoutProjectAsync runs or a new
        // AccessToken clears it.
        m_projectSession = session.SessionToken;
    }

    public async Task<bool> TryLogoutProjectAsync()
    {
        // Without an open session, no request is made.
        if (m_projectSession == null)
        {
            return false;
        }

        using var response = await SendRequestAsync(HttpMethod.Post, "project/logout", null).ConfigureAwait(false);
        // The session is cleared only after the service accepted the logout; if the call throws
        // ApiRequestException, the session stays set.
        m_projectSession = null;
        return true;
    }

    public async Task EnsureSyncConnectedAsync()
    {
        // The connection is built once and then reused, and its token provider reads m_accessToken
        // at each connect, including automatic reconnects.
        m_hubConnection ??= new HubConnectionBuilder()
            .WithUrl(m_configuration.SyncUrl, options => options.AccessTokenProvider = () => Task.FromResult(m_accessToken))
            .WithAutomaticReconnect()
            .Build();
        // A connection that is connected, connecting or reconnecting is left alone, so repeated
        // calls do not restart it.
        if (m_hubConnection.State == HubConnectionState.Disconnected)
        {
            await m_hubConnection.StartAsync().ConfigureAwait(false);
        }
    }

    public Task WatchProjectAsync(string projectId)
    {
        // This needs a connection from EnsureSyncConnectedAsync, since m_hubConnection is null
        // before it and after each token change.
        return m_hubConnection.InvokeAsync("WatchProject", projectId);
    }

    public Task StopWatchingProjectAsync(string projectId)
    {
        return m_hubConnection.InvokeAsync("StopWatchingProject", projectId);
    }

    public Task WatchCurrentUserAsync()
    {
        return m_hubConnection.InvokeAsync("WatchCurrentUser");
    }

    public IDisposable SubscribeProjectChangedSummaryHandler(Func<ProjectSyncLogSummaryDto, Task> handler)
    {
        // Disposing the returned registration removes the handler. Handlers belong to the current
        // connection, so a token change that replaces the connection drops them.
        return m_hubConnection.On("ProjectChangedSummary", handler);
    }

    public IDisposable SubscribeUserAddedToProjectHandler(Func<string, string, Task> handler)
    {
        return m_hubConnection.On("UserAddedToProject", handler);
    }

    public IDisposable SubscribeUserRemovedFromProjectHandler(Func<string, string, Task> handler)
    {
        return m_hubConnection.On("UserRemovedFromProject", handler);
    }

    public IDisposable SubscribeUserChangedHandler(Func<UserChangedDto, Task> handler)
    {
        return m_hubConnection.On("UserChanged", handler);
    }

    /// <summary>
    /// Reads a GET and keeps its body; when the service cannot be reached the kept body is used.
    /// </summary>
    private async Task<byte[]> GetBytesAsync(string endpoint)
    {
        try
        {
            // Bodies are stored under the endpoint text as given, before escaping, so the same
            // path with other query options is a separate entry.
            using var response = await SendRequestAsync(HttpMethod.Get, endpoint, null).ConfigureAwait(false);
            byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            m_storageService.Store(endpoint, body);
            return body;
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException falls back to the stored body. An ApiRequestException for
            // an error status passes up without consulting the cache.
            if (m_storageService.TryGet(endpoint, out byte[] stored))
            {
                Log.Warning($"{endpoint} answered from the cache: {ex.Message}");
                return stored;
            }

            // When nothing is stored, the original exception is rethrown with its stack trace.
            throw;
        }
    }

    private async Task<HttpResponseMessage> SendRequestAsync(HttpMethod method, string endpoint, HttpContent content)
    {
        // Disposing the request on return also disposes the content passed in; the response is not
        // disposed and goes to the caller.
        using var request = new HttpRequestMessage(method, EscapeQuery(endpoint)) { Content = content };
        if (!string.IsNullOrEmpty(AcceptLanguage))
        {
            request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(AcceptLanguage));
        }

        // X-Client-Id goes on every request, while the language, token and session headers appear
        // only when set.
        request.Headers.Add("X-Client-Id", ClientId);
        if (m_accessToken != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", m_accessToken);
        }

        if (m_projectSession != null)
        {
            request.Headers.Add("X-Project-Session", m_projectSession);
        }

        var response = await m_httpClient.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // ReasonPhrase is the fallback. Example: a body {"message":"Name taken"} gives the
            // exception the Message "Name taken" instead.
            string message = response.ReasonPhrase;
            try
            {
                // GetProperty throws KeyNotFoundException when "message" is absent and
                // InvalidOperationException when the root is not an object. GetString throws
                // InvalidOperationException when the value is not a string or null.
                message = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
                    .RootElement.GetProperty("message").GetString();
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                Log.Warning($"{endpoint} failed without a message: {ex.Message}");
            }

            // The failed response is disposed before the throw; its StatusCode stays readable
            // afterwards.
            response.Dispose();
            throw new ApiRequestException(response.StatusCode, message);
        }

        // On success the caller owns the response and must dispose it.
        return response;
    }

    /// <summary>
    /// Escapes each query value, so a keyword may hold "+", "%", "#" or "&amp;": an option starts
    /// only where "&amp;" is followed by its name and "=".
    /// </summary>
    private static string EscapeQuery(string endpoint)
    {
        // Only the text after the first "?" is escaped; the path is sent as written.
        int start = endpoint.IndexOf('?');
        if (start < 0)
        {
            return endpoint;
        }

        // Example: "issue?$filter=name eq 'a&b'&top=5" splits only before "&top=", because the "&"
        // inside the value is not followed by a name and "=". A value holding "&", a word and "="
        // would still split there.
        var options = Regex.Split(endpoint.Substring(start + 1), @"&(?=\$?\w+=)").Select(option =>
        {
            int eq = option.IndexOf('=');
            // An option without "=" is kept unescaped. Otherwise the name and its "=" stay as
            // written, so "$filter" keeps its "$", and only the value is escaped, giving
            // "name%20eq%20%27a%26b%27".
            return eq < 0 ? option : option.Substring(0, eq + 1) + Uri.EscapeDataString(option.Substring(eq + 1));
        });
        return endpoint.Substring(0, start + 1) + string.Join("&", options);
    }
}
