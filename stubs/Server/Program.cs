// The service's stand-in (stubs/Server): the collaboration service the panel talks to, in memory
// and seeded from seed.json. Not the real service. The calls are those of README.md.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using System.Text.Json.Serialization;
using Cyritor.Server;
using Cyritor.Shared;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.Enums.Sync;
using Cyritor.Shared.PersistDto;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddSignalR();
builder.Services.AddSingleton(Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));
builder.Services.AddSingleton<Sync>();
var app = builder.Build();
var S = app.Services.GetRequiredService<Store>();
var sync = app.Services.GetRequiredService<Sync>();

app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (ApiException ex)
    {
        context.Response.StatusCode = ex.Status;
        await context.Response.WriteAsJsonAsync(new { message = ex.Message });
    }
});

List<T> Q<T>(HttpContext c, IEnumerable<T> items) => OData.Apply(c.Request, items);

var api = app.MapGroup("/api");

// Sign-in and projects
api.MapPost("auth/login", (LoginDto dto) => { lock (S) return Results.Ok(S.SignIn(dto)); });
api.MapPost("auth/logout", (HttpContext c) => { lock (S) S.SignOut(S.Auth(c, false)); return Results.NoContent(); });
api.MapGet("user/current", (HttpContext c) => { lock (S) return Results.Ok(S.ToUserDto(S.Auth(c, false).User)); });
api.MapGet("project", (HttpContext c) =>
{
    lock (S)
    {
        var who = S.Auth(c, false);
        return Results.Ok(Q(c, S.Projects.Where(p => S.Member(who.User.Id, p.Id) != null).Select(S.ToProjectDto)));
    }
});
api.MapGet("project/{id}", (HttpContext c, string id) => { lock (S) return Results.Ok(S.ToProjectDto(S.Project(S.Auth(c, false), id))); });
api.MapPost("project/{id}/login", (HttpContext c, string id) => { lock (S) return Results.Ok(S.OpenProject(S.Auth(c, false), id)); });
api.MapPost("project/logout", (HttpContext c) =>
{
    lock (S)
    {
        S.Auth(c, false);
        S.CloseProject(c);
    }

    return Results.NoContent();
});

// Collaborators, roles and labels of the open project
api.MapGet("collaborator", (HttpContext c) => { lock (S) { var who = S.Auth(c); return Results.Ok(Q(c, S.Collaborators.Where(x => x.ProjectId == who.ProjectId))); } });
api.MapGet("collaborator/current", (HttpContext c) => { lock (S) return Results.Ok(S.Auth(c).Collaborator); });
api.MapGet("collaboratorgroup", (HttpContext c) =>
{
    lock (S)
    {
        var who = S.Auth(c);
        return Results.Ok(Q(c, S.CollaboratorGroups.Where(g => g.ProjectId == who.ProjectId).Cast<CollaboratorGroupDto>()));
    }
});
api.MapGet("collaborator-permissions", (HttpContext c) =>
{
    lock (S)
    {
        var who = S.Auth(c);
        return Results.Ok(S.Roles.FirstOrDefault(r => r.RoleId == who.Collaborator.RoleId) ?? throw new ApiException(404, "The role has no definition."));
    }
});
api.MapGet("label", (HttpContext c) => { lock (S) { var who = S.Auth(c); return Results.Ok(Q(c, S.Labels.Where(l => l.ProjectId == who.ProjectId))); } });
api.MapGet("project/{id}/label", (HttpContext c, string id) =>
{
    lock (S)
    {
        var project = S.Project(S.Auth(c, false), id);
        return Results.Ok(Q(c, S.Labels.Where(l => l.ProjectId == project.Id)));
    }
});

// Changes the service's other clients make, each sent to the watchers like the panel's own
api.MapPost("label", async (HttpContext c, LabelDto dto) =>
{
    string projectId;
    lock (S)
    {
        projectId = S.Auth(c).ProjectId;
        dto.Id = Store.NewId();
        dto.ProjectId = projectId;
        S.Labels.Add(dto);
    }

    if (dto.LabelType == client_dtos.Dtos.LabelType.Tag)
    {
        await sync.Project(projectId, Sync.Added(DataType.Tag, dto.Id));
    }

    return Results.Ok(dto);
});
api.MapPost("folder", async (HttpContext c, SeedFolder folder) =>
{
    string projectId;
    lock (S)
    {
        projectId = S.Auth(c).ProjectId;
        folder.Id = Store.NewId();
        folder.ProjectId = projectId;
        S.Folders.Add(folder);
    }

    await sync.Project(projectId, Sync.Added(DataType.Folder, folder.Id));
    return Results.Ok(S.ToFolderDto(folder, false));
});
api.MapPatch("project/{id}", async (HttpContext c, string id, ProjectDto dto) =>
{
    lock (S)
    {
        S.Project(S.Auth(c, false), id).Name = dto.Name;
    }

    await sync.Project(id, Sync.Updated(DataType.Project, new[] { id }));
    return Results.Ok(dto);
});
api.MapPatch("user/current", async (HttpContext c, UserDto dto, IHubContext<SyncHub> hub) =>
{
    string userId;
    lock (S)
    {
        var user = S.Auth(c, false).User;
        (userId, user.FirstName, user.LastName) = (user.Id, dto.FirstName, dto.LastName);
    }

    await hub.Clients.Group("user:" + userId).SendAsync("UserChanged", new Cyritor.Shared.Sync.UserChangedDto { UserId = userId });
    return Results.Ok(dto);
});

// Issues, comments, viewpoints, the issue log and mails
api.MapGet("issue", (HttpContext c) => { lock (S) { var who = S.Auth(c); return Results.Ok(Q(c, S.Issues.Where(i => i.ProjectId == who.ProjectId))); } });
api.MapPost("issue", async (HttpContext c, IssueDto dto) =>
{
    (IssueDto Issue, List<string> Changed) result;
    string projectId;
    lock (S)
    {
        var who = S.Auth(c);
        projectId = who.ProjectId;
        result = S.CreateIssue(who, dto);
    }

    await sync.Project(projectId, Sync.Added(DataType.Issue, result.Issue.Id), Sync.Updated(DataType.Issue, result.Changed.Skip(1)));
    return Results.Ok(result.Issue);
});
api.MapPatch("issue", async (HttpContext c, IssueDto dto) =>
{
    (IssueDto Issue, List<string> Changed) result;
    string projectId;
    lock (S)
    {
        var who = S.Auth(c);
        projectId = who.ProjectId;
        result = S.UpdateIssue(who, dto);
    }

    await sync.Project(projectId, Sync.Updated(DataType.Issue, result.Changed));
    return Results.Ok(result.Issue);
});
api.MapGet("comment", (HttpContext c) =>
{
    lock (S)
    {
        var who = S.Auth(c);
        return Results.Ok(Q(c, S.Comments.Where(x => S.Issues.Any(i => i.Id == x.IssueId && i.ProjectId == who.ProjectId))));
    }
});
api.MapPost("comment", async (HttpContext c, PersistCommentDto dto) =>
{
    CommentDto comment;
    string projectId;
    lock (S)
    {
        var who = S.Auth(c);
        projectId = who.ProjectId;
        comment = S.AddComment(who, dto);
    }

    await sync.Project(projectId, Sync.Added(DataType.Comment, comment.Id), Sync.Updated(DataType.Issue, new[] { comment.IssueId }));
    return Results.Ok(comment);
});
api.MapGet("viewpoint", (HttpContext c) => { lock (S) { var who = S.Auth(c); return Results.Ok(Q(c, S.Viewpoints.Where(v => v.ProjectId == who.ProjectId))); } });
api.MapPost("viewpoint", async (HttpContext c, ViewpointDto dto) =>
{
    string projectId;
    lock (S)
    {
        var who = S.Auth(c);
        projectId = who.ProjectId;
        dto = S.AddViewpoint(who, dto);
    }

    await sync.Project(projectId, Sync.Added(DataType.Viewpoint, dto.Id), Sync.Updated(DataType.Issue, new[] { dto.IssueId }));
    return Results.Ok(dto);
});
api.MapGet("issueLog/{id}", (HttpContext c, string id) => { lock (S) return Results.Ok(Q(c, S.Log(S.Auth(c), id))); });
api.MapGet("email", (HttpContext c) =>
{
    lock (S)
    {
        var who = S.Auth(c);
        return Results.Ok(Q(c, S.Emails.Where(e => e.ProjectId == who.ProjectId).Cast<InboxEmailDto>()));
    }
});

// Models, files, folders and documents
api.MapGet("model", (HttpContext c) =>
{
    lock (S)
    {
        var who = S.Auth(c);
        return Results.Ok(Q(c, S.Models.Where(m => m.ProjectId == who.ProjectId)
            .SelectMany(m => m.Files.Select(f => new RevisionDto { Id = m.Id, ChangedFile = f }))));
    }
});
api.MapGet("modelFile", (HttpContext c) =>
{
    lock (S)
    {
        var who = S.Auth(c);
        return Results.Ok(Q(c, S.Models.Where(m => m.ProjectId == who.ProjectId).SelectMany(m => m.Files)));
    }
});
api.MapGet("file/{fileId}", (HttpContext c, string fileId) =>
{
    lock (S)
    {
        var file = S.File(S.Auth(c), fileId);
        return Results.File(file.Data, "application/octet-stream", file.Name);
    }
});
api.MapGet("folder", (HttpContext c, bool? includeDescendants) =>
{
    lock (S)
    {
        var who = S.Auth(c);
        return Results.Ok(Q(c, S.Folders.Where(f => f.ProjectId == who.ProjectId).Select(f => S.ToFolderDto(f, includeDescendants == true))));
    }
});
api.MapGet("document", (HttpContext c) => { lock (S) return Results.Ok(Q(c, S.ProjectDocuments(S.Auth(c)))); });
api.MapGet("documentVersion", (HttpContext c) => { lock (S) return Results.Ok(Q(c, S.ProjectVersions(S.Auth(c)))); });
api.MapPost("document/check", (HttpContext c, string folderId, [FromBody] string[] fileNames) =>
{
    lock (S) return Results.Ok(S.Check(S.Auth(c), folderId, fileNames));
});
api.MapPost("documentVersion/upload", async (HttpContext c, string folderId) =>
{
    lock (S) S.Auth(c);
    var form = await c.Request.ReadFormAsync();
    var part = form.Files["file"] ?? throw new ApiException(400, "The part \"file\" is missing.");
    using var data = new MemoryStream();
    await part.CopyToAsync(data);
    DocumentVersionDto version;
    string projectId;
    lock (S)
    {
        var who = S.Auth(c);
        projectId = who.ProjectId;
        version = S.Upload(who, folderId, Path.GetFileName(part.FileName), data.ToArray());
    }

    await sync.Project(projectId, Sync.Added(DataType.Document, version.Id));
    return Results.Ok(new[] { version });
});
api.MapPatch("documentVersion/import", async (HttpContext c, PersistDocumentVersionDto dto) =>
{
    (DocumentVersionDto Version, ModelFilePreviewDto File) result;
    string projectId;
    lock (S)
    {
        var who = S.Auth(c);
        projectId = who.ProjectId;
        result = S.Import(who, dto);
    }

    await sync.Project(projectId, Sync.Added(DataType.ModelFile, result.File.Id), Sync.Updated(DataType.Process, new[] { result.Version.Id }));
    return Results.Ok(result.Version);
});
api.MapPost("documentVersion/download", (HttpContext c, [FromBody] string[] ids) =>
{
    lock (S)
    {
        var who = S.Auth(c);
        var file = S.File(who, S.Version(who, ids[0]).FileId);
        return Results.File(file.Data, "application/octet-stream", file.Name);
    }
});

// Saved filters
api.MapGet("query-filter", (HttpContext c) =>
{
    lock (S)
    {
        var who = S.Auth(c);
        return Results.Ok(Q(c, S.QueryFilters.Where(q => q.ProjectId == who.ProjectId && (!q.IsPrivate || q.CreatorId == who.Collaborator.Id))));
    }
});
api.MapPost("query-filter", (HttpContext c, PersistsQueryFilterDto dto) => { lock (S) return Results.Ok(S.SaveFilter(S.Auth(c), dto, true)); });
api.MapPatch("query-filter", (HttpContext c, PersistsQueryFilterDto dto) => { lock (S) return Results.Ok(S.SaveFilter(S.Auth(c), dto, false)); });

// The update address and the sync hub
app.MapGet("/revit/{channel}/currentversion", (string channel) =>
    S.CurrentVersions.TryGetValue(channel, out string version)
        ? Results.Text(version)
        : Results.NotFound(new { message = $"No version for the channel \"{channel}\"." }));
app.MapHub<SyncHub>("/sync");

app.Run();
