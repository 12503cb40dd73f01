/*
 * Tests of the change notices that SyncService turns into events. In each test, a watching client
 * subscribes first, then a separately signed-in client changes data through the API. The test then
 * waits on TaskCompletionSource objects that the event handlers complete, with Client.WaitAsync
 * giving each one a time limit. Because subscription happens before the change, an event fired
 * quickly is not missed.
 */
using System.Collections.Concurrent;
using Cyritor.Events;
using Cyritor.Shared;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.Enums.Sync;
using Cyritor.Shared.Folder;
using Cyritor.Shared.PersistDto;
using Xunit;

namespace Cyritor.Tests;

/// <summary>
/// Shares the one server with the other test classes through the "Server" collection.
/// </summary>
[Collection("Server")]
public class SyncTests
{
    /// <summary>
    /// Another signed-in client creates and changes an issue of the open project; the
    /// SyncService raises IssueUpdated for each.
    /// </summary>
    [Fact]
    public async Task ChangesOfAnotherClientRaiseIssueUpdated()
    {
        var watcher = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // the event.
        var created = new TaskCompletionSource<UpdateIssueEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        var updated = new TaskCompletionSource<UpdateIssueEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Create notices complete `created` and any other operation completes `updated`.
        // TrySetResult ignores later events for a source that is already done.
        watcher.Sync.IssueUpdated += (_, e) => (e.OperationType == OperationType.Create ? created : updated).TrySetResult(e);

        var other = await Client.OpenAsync("bob@example.com", Ids.Harbour);
        var issue = await other.Issues.CreateIssueAsync(Client.NewIssue("Loose handrail"));
        // The create notice must name exactly the new issue.
        Assert.Equal(new[] { issue.IssueId }, (await Client.WaitAsync(created)).IssueIds);

        issue.Description = "The handrail on the stairs moves.";
        await other.Issues.UpdateIssueAsync(issue);
        Assert.Equal(new[] { issue.IssueId }, (await Client.WaitAsync(updated)).IssueIds);
    }

    /// <summary>
    /// After the client moves from one project to another, a change in the first raises nothing;
    /// a change in the open one does.
    /// </summary>
    [Fact]
    public async Task OnlyTheOpenProjectRaisesEvents()
    {
        var watcher = await Client.OpenAsync("alice@example.com", Ids.School);
        // Moving from School to Harbour is the switch under test: after it, only Harbour changes
        // may reach the watcher.
        await watcher.OpenProjectAsync(Ids.Harbour);
        var events = new ConcurrentQueue<UpdateIssueEventArgs>();
        var harbour = new TaskCompletionSource<UpdateIssueEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        watcher.Sync.IssueUpdated += (_, e) =>
        {
            events.Enqueue(e);
            // Only an event naming Ids.Issue(3), the Harbour issue, ends the wait; every event is
            // still queued for the check below.
            if (e.IssueIds.Contains(Ids.Issue(3)))
            {
                harbour.TrySetResult(e);
            }
        };

        // A separate client in School comments on its issue, a change the watcher must no longer
        // hear of.
        var school = await Client.OpenAsync("alice@example.com", Ids.School);
        await school.Api.PostAsync<PersistCommentDto, CommentDto>(Comment(Ids.Issue(4)));
        var bob = await Client.OpenAsync("bob@example.com", Ids.Harbour);
        await bob.Api.PostAsync<PersistCommentDto, CommentDto>(Comment(Ids.Issue(3)));

        await Client.WaitAsync(harbour);
        // The pause gives a stray School notice time to arrive before the queue is checked.
        await Task.Delay(500);
        // Every event received names only the Harbour issue, so a School event would fail here.
        Assert.All(events, e => Assert.Equal(new[] { Ids.Issue(3) }, e.IssueIds));
    }

    /// <summary>
    /// The other kinds of notice: a tag, a folder, the project and the user changed by
    /// another client, and a document uploaded and imported, each reach their event.
    /// </summary>
    [Fact]
    public async Task OtherChangesRaiseTheirEvents()
    {
        var watcher = await Client.OpenAsync("alice@example.com", Ids.School);
        // Each source is subscribed before any change is made, so a fast notice cannot be lost.
        var tags = Catch<UpdateTagsEventArgs>(h => watcher.Sync.TagUpdated += h);
        var folders = Catch<EventArgs>(h => watcher.Sync.FolderUpdated += h);
        var project = Catch<UpdateProjectEventArgs>(h => watcher.Sync.ProjectUpdated += h);
        var user = Catch<UserUpdatedEventArgs>(h => watcher.Sync.CurrentUserUpdated += h);

        var other = await Client.OpenAsync("alice@example.com", Ids.School);
        await other.Api.SendAsync<LabelDto, LabelDto>(HttpMethod.Post, "label", new LabelDto { LabelType = client_dtos.Dtos.LabelType.Tag, Name = "Acoustics" });
        Assert.Contains("Acoustics", (await Client.WaitAsync(tags)).Tags.Select(t => t.Name));
        await other.Api.SendAsync<FolderDto, FolderDto>(HttpMethod.Post, "folder", new FolderDto { Name = "Drafts", ParentFolderId = Ids.Of("65f0", 4) });
        await Client.WaitAsync(folders);
        await other.Api.SendAsync<ProjectDto, ProjectDto>(HttpMethod.Patch, $"project/{Ids.School}", new ProjectDto { Name = "School Extension" });
        var updated = (await Client.WaitAsync(project)).Project;
        // Assert.Same shows the event hands over the very object that CurrentProject now holds.
        Assert.Same(watcher.Sync.CurrentProject, updated);
        await other.Api.SendAsync<UserDto, UserDto>(HttpMethod.Patch, "user/current", new UserDto { FirstName = "Alice", LastName = "Adams" });
        await Client.WaitAsync(user);

        // Document, model and process notices are watched in Harbour, the project the upload goes
        // to.
        var harbour = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        var versions = Catch<UpdateDocumentVersionEventArgs>(h => harbour.Sync.DocumentVersionUpdated += h);
        var models = Catch<UpdateModelEventArgs>(h => harbour.Sync.ModelUpdated += h);
        var processes = Catch<UpdateProcessEventArgs>(h => harbour.Sync.ProcessUpdated += h);
        var bob = await Client.OpenAsync("bob@example.com", Ids.Harbour);
        string file = Path.Combine(bob.Setting.AppPath, "HO_ARC_M3_001.ifc");
        // A minimal file written in the second client's own app folder, uploaded under the model's
        // name.
        File.WriteAllText(file, "ISO-10303-21;\nEND-ISO-10303-21;\n");
        // The second item of the result holds the created document versions; the upload is
        // expected to create exactly one, as Single checks.
        var (_, uploaded) = await bob.Issues.UploadDocumentAsync(file, Ids.Harbour, Ids.Shared);
        Assert.Equal(uploaded.Single().Id, (await Client.WaitAsync(versions)).DocumentVersion.Single().Id);
        // The import carries discipline, building and floor label ids and is followed by both a
        // model notice and a process notice for the new version.
        await bob.Issues.PatchByEndpointAsync<DocumentVersionDto, PersistDocumentVersionDto>("documentVersion/import",
            new PersistDocumentVersionDto { Id = uploaded.Single().Id, Discipline = Ids.Label(9), Building = Ids.Label(11), Floor = Ids.Label(12) });
        Assert.Equal(uploaded.Single().FileId, (await Client.WaitAsync(models)).Models.Single().FileId);
        Assert.Equal(new[] { uploaded.Single().Id }, (await Client.WaitAsync(processes)).ProcessIds);
    }

    /// <summary>
    /// Returns a source that the first matching event completes; the handler stays subscribed, and
    /// later events are ignored by TrySetResult.
    /// </summary>
    private static TaskCompletionSource<T> Catch<T>(Action<EventHandler<T>> subscribe)
    {
        var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, e) => source.TrySetResult(e));
        return source;
    }

    private static PersistCommentDto Comment(string issueId)
    {
        // The issue id and the text are each set through a Value member instead of being assigned
        // directly.
        return new PersistCommentDto { IssueId = new() { Value = issueId }, Text = new() { Value = "Seen." } };
    }
}
