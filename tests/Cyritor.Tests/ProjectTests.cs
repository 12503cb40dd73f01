/*
 * Tests of the project-selection path run against the running server: listing projects, opening
 * one, and reading what the container page shows. The steps are listing the projects, picking one
 * by id, and reading collaborators, groups and labels. Each test builds its client through
 * Client.SignInAsync or Client.OpenAsync, so the sign-in and project-login order lives in one
 * place. The last test wraps the HTTP handler to check that earlier GET answers are served from
 * storage once requests fail.
 */
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.Folder;
using Cyritor.Shared.Services;
using Xunit;
using LabelType = client_dtos.Dtos.LabelType;

namespace Cyritor.Tests;

/// <summary>
/// Joining the "Server" collection makes xUnit share one ServerFixture with the other test classes
/// and run them one after another instead of in parallel.
/// </summary>
[Collection("Server")]
public class ProjectTests
{
    /// <summary>
    /// The project list, the selection's steps, and the labels the container page needs.
    /// Deleted collaborators are left out of CurrentProject.UserPreviews.
    /// </summary>
    [Fact]
    public async Task PickAProject()
    {
        var client = await Client.SignInAsync("alice@example.com");
        // The seeded user belongs to three projects, one of them the expired Ids.Depot.
        Assert.Equal(3, (await client.ListProjectsAsync()).Count);
        await client.OpenProjectAsync(Ids.Harbour);

        Assert.Equal("Harbour Office", client.Project.Name);
        Assert.Equal(Ids.Collaborator(1), client.Sync.CurrentCollaborator.Id);
        var all = await client.Api.GetDataByEndpointAsync<CollaboratorDto>("collaborator");
        // The third collaborator exists on the server but is flagged deleted, which is why the
        // previews below hold only the first two.
        Assert.True(all.Single(c => c.Id == Ids.Collaborator(3)).IsDeleted);
        // Order() sorts the ids, so this check does not depend on the order in which the server
        // returns the previews.
        Assert.Equal(new[] { Ids.Collaborator(1), Ids.Collaborator(2) }, client.Project.UserPreviews.Select(c => c.Id).Order());

        var groups = await client.Api.GetListAsync<CollaboratorGroupDto>("collaboratorgroup", null);
        Assert.Equal(new[] { "Architects", "Engineers" }, groups.Select(g => g.Name));
        var issues = client.Issues;
        // Building, discipline and floor labels are read per project, so they take Ids.Harbour;
        // status, priority and type below are read without a project id.
        Assert.Equal("Building A", Assert.Single(await issues.GetLabelsDtoAsync(LabelType.Building, Ids.Harbour)).Name);
        Assert.Equal(new[] { "Architecture", "Structure" }, (await issues.GetLabelsDtoAsync(LabelType.Discipline, Ids.Harbour)).Select(l => l.Name));
        Assert.Equal(new[] { "Ground floor", "First floor" }, (await issues.GetLabelsDtoAsync(LabelType.Floor, Ids.Harbour)).Select(l => l.Name));
        var statuses = await issues.GetLabelsDtoAsync(LabelType.Status);
        Assert.Equal(new[] { "To Do", "In Progress", "Done" }, statuses.Select(l => l.Name));
        // The colours are compared by position, so each one belongs to the status name at the same
        // index above.
        Assert.Equal(new[] { "#E53935", "#FB8C00", "#43A047" }, statuses.Select(l => l.Color));
        // Single fails if no priority or more than one priority is flagged as the default.
        Assert.Equal("Medium", (await issues.GetLabelsDtoAsync(LabelType.Priority)).Single(l => l.IsDefault).Name);
        Assert.Equal(new[] { "Issue", "Task" }, (await issues.GetLabelsDtoAsync(LabelType.Type)).Select(l => l.Name));
    }

    /// <summary>
    /// A project whose trial is over is marked in the list and refused by LoginProjectAsync.
    /// </summary>
    [Fact]
    public async Task ProjectWithTrialOverIsRefused()
    {
        var client = await Client.SignInAsync("alice@example.com");
        Assert.True((await client.ListProjectsAsync()).Single(p => p.Id == Ids.Depot).TrialExpired);
        // Listing still shows the expired project; the refusal only comes when logging in to it.
        var ex = await Assert.ThrowsAsync<ApiRequestException>(() => client.Api.LoginProjectAsync(Ids.Depot));
        Assert.Equal("The trial of the project \"Old Depot\" is over.", ex.Message);
    }

    /// <summary>
    /// The container's folder tree and its models, each file of a model, so an older
    /// version can be chosen.
    /// </summary>
    [Fact]
    public async Task ContainerListsFoldersAndModels()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        // The filter keeps top-level folders only, and includeDescendants fills ChildFolders,
        // which is how "Plans" shows up under "Shared".
        var folders = await client.Issues.GetDtoByEndpointAsync<IReadOnlyList<FolderDto>>("folder?includeDescendants=true&$filter=isTopLevel eq true");
        Assert.Equal(new[] { "Shared", "Archive" }, folders.Select(f => f.Name));
        Assert.Equal("Plans", Assert.Single(folders[0].ChildFolders).Name);

        var models = (await client.Api.GetListAsync<RevisionDto>("model", null)).Select(r => r.ChangedFile).ToList();
        // Take(2) checks only that the first two entries of this model are versions 1 and 2 in
        // that order; later versions may follow.
        Assert.Equal(new[] { 1, 2 }, models.Where(m => m.Name == "HO_ARC_M3_001").Select(m => m.Version).Take(2));
        Assert.True(models.Single(m => m.Name == "HO_STR_M3_001").IsSameKind(Ids.Label(10), Ids.Label(11), Ids.Label(13)));
    }

    /// <summary>
    /// GetModelPathAsync downloads a model's file under its name, and only once.
    /// </summary>
    [Fact]
    public async Task ModelFileIsDownloadedOnce()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        var model = (await client.Api.GetListAsync<RevisionDto>("model", null)).Select(r => r.ChangedFile).Single(m => m.Name == "HO_STR_M3_001");
        string path = await client.Issues.GetModelPathAsync(model.FileId);
        Assert.Equal(model.FileName, Path.GetFileName(path));
        Assert.Contains("FILE_NAME('HO_STR_M3_001.ifc','V1')", File.ReadAllText(path));

        // Overwriting the downloaded file and getting the same path and content back shows the
        // second call reused the file instead of downloading it again.
        File.WriteAllText(path, "kept");
        Assert.Equal(path, await client.Issues.GetModelPathAsync(model.FileId));
        Assert.Equal("kept", File.ReadAllText(path));
    }

    /// <summary>
    /// When the service cannot be reached, a GET read before is answered from the storage; one
    /// never read still fails with HttpRequestException.
    /// </summary>
    [Fact]
    public async Task ReadAnswersComeFromTheCacheWhenTheServiceIsGone()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        var handler = new SwitchHandler();
        // A second service that shares the client's Setting and storage but sends through
        // SwitchHandler; copying the access token avoids signing in again.
        var api = new BaseApiService(client.Setting, client.Controller.StorageService, handler) { AccessToken = client.Api.AccessToken };
        await api.LoginProjectAsync(Ids.Harbour);
        // This read succeeds while the handler is up and puts the Tag answer into storage.
        var read = await api.GetDataByEndpointAsync<LabelDto>("label?$filter=labelType eq 'Tag'");

        handler.Down = true;
        var cached = await api.GetDataByEndpointAsync<LabelDto>("label?$filter=labelType eq 'Tag'");
        Assert.Equal(read.Select(l => l.Name), cached.Select(l => l.Name));
        Assert.Equal(2, cached.Count);
        // The Floor query was never read before, so storage has nothing to answer with and the
        // request error reaches the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetDataByEndpointAsync<LabelDto>("label?$filter=labelType eq 'Floor'"));
    }

    private class SwitchHandler : DelegatingHandler
    {
        public bool Down { get; set; }

        public SwitchHandler() : base(new HttpClientHandler())
        {
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // While Down is set, the request never reaches the inner HttpClientHandler.
            return Down ? throw new HttpRequestException("The service cannot be reached.") : base.SendAsync(request, cancellationToken);
        }
    }
}
