// The service's stand-in (stubs/Server): the sync hub at /sync and the notices sent on it after
// each change. The caller's token comes as access_token (or as a bearer header).
using Cyritor.Shared.Enums.Sync;
using Cyritor.Shared.Sync;
using Microsoft.AspNetCore.SignalR;

namespace Cyritor.Server;

public class SyncHub(Store store) : Hub
{
    private string UserId => Context.Items["user"] as string;

    public override Task OnConnectedAsync()
    {
        var request = Context.GetHttpContext()?.Request;
        string token = request?.Query["access_token"];
        string header = request?.Headers.Authorization;
        if (string.IsNullOrEmpty(token) && header?.StartsWith("Bearer ") == true)
        {
            token = header[7..];
        }

        lock (store)
        {
            Context.Items["user"] = store.UserOfToken(token);
        }

        if (UserId == null)
        {
            throw new HubException("Not signed in, or the sign-in has expired.");
        }

        return base.OnConnectedAsync();
    }

    public Task WatchProject(string projectId)
    {
        lock (store)
        {
            if (store.Member(UserId, projectId) == null)
            {
                throw new HubException("No such project.");
            }
        }

        return Groups.AddToGroupAsync(Context.ConnectionId, "project:" + projectId);
    }

    public Task StopWatchingProject(string projectId)
    {
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, "project:" + projectId);
    }

    public Task WatchCurrentUser()
    {
        return Groups.AddToGroupAsync(Context.ConnectionId, "user:" + UserId);
    }
}

/// <summary>
/// Sends a ProjectSyncLogSummaryDto to the project's watchers; entries without ids are left out.
/// </summary>
public class Sync(IHubContext<SyncHub> hub)
{
    public Task Project(string projectId, params DataSummaryEntry[] entries)
    {
        var summary = new ProjectSyncLogSummaryDto
        {
            ProjectId = projectId,
            DataSummaryEntries = entries.Where(e => e.AddedIds.Count + e.UpdatedIds.Count + e.DeletedIds.Count > 0).ToList()
        };
        return hub.Clients.Group("project:" + projectId).SendAsync("ProjectChangedSummary", summary);
    }

    public static DataSummaryEntry Added(DataType type, params string[] ids) => new() { DataType = type, AddedIds = ids.ToList() };

    public static DataSummaryEntry Updated(DataType type, IEnumerable<string> ids) => new() { DataType = type, UpdatedIds = ids.ToList() };
}
