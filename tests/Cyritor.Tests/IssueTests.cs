/*
 * These tests run issue features through the client against seeded issues 1 to 3, their labels and
 * collaborators. They cover the role's permissions, paged OData list queries built by ODataHelper,
 * a table of filter combinations, keywords with special characters, saved query filters, the
 * detail reads with a new comment, and creating and editing an issue with a viewpoint. Every test
 * signs in as the same seeded user, so authors and creators are expected to be Collaborator(1).
 * Issues created here are compared only by id or title, or looked up directly, so the seeded
 * queries keep their answers.
 */
using Cyritor.Helper;
using Cyritor.Models;
using Cyritor.Shared;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.Filters;
using Cyritor.Shared.IssueLogEntryDtos;
using Cyritor.Shared.PersistDto;
using Xunit;

namespace Cyritor.Tests;

/// <summary>
/// Issues made here carry no digit, no tag, priority Medium and dates ahead, so the seed's queries
/// below keep their answers whatever runs first.
/// </summary>
[Collection("Server")]
public class IssueTests
{
    /// <summary>
    /// The role, then the list query with a filter, top and skip: newest edit first, labels
    /// and users resolved; a page past the end is empty.
    /// </summary>
    [Fact]
    public async Task IssueListPagesNewestFirst()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        var role = await client.Api.GetDtoByEndpointAsync<CollaboratorRoleDefinitionDto>("collaborator-permissions");
        // The signed-in user's role must allow exactly 12 actions.
        Assert.Equal(12, role.Actions.Count(a => a.IsAllowed));

        // The statuses are OR'ed together and AND'ed with a due date before 1 May 2024; only seed
        // issues 2 and 1 qualify.
        var filter = new IssueFilterSettingsDto { StatusIds = new[] { Ids.ToDo, Ids.InProgress }, DueDateBefore = new DateTime(2024, 5, 1) };
        // After the filter and keyword, the arguments are top 10 and skip 0; the newest edit comes
        // first, so issue 2 precedes issue 1.
        var page = await client.Issues.GetIssuesByODataAsync(ODataHelper.GetEndpointForIssue(filter, null, 10, 0));
        Assert.Equal(new[] { 2, 1 }, page.Select(i => i.IssueNumber));
        Assert.Equal(new[] { "To Do", "Medium", "Task" }, new[] { page[0].Status.Name, page[0].Priority.Name, page[0].Type.Name });
        Assert.Equal("Alice", Assert.Single(page[0].AssignedUsers).FirstName);
        Assert.Equal("Fire safety", page[1].FirstTag.Name);

        // With top 1 and skip 1, the list [2, 1] loses its first entry and yields only issue 1.
        var second = await client.Issues.GetIssuesByODataAsync(ODataHelper.GetEndpointForIssue(filter, null, 1, 1));
        Assert.Equal(1, Assert.Single(second).IssueNumber);
        // Skipping 10 goes past both matches, which gives an empty page.
        Assert.Empty(await client.Issues.GetIssuesByODataAsync(ODataHelper.GetEndpointForIssue(filter, null, 10, 10)));
    }

    /// <summary>
    /// Each row is a label used as the failure message, the filter or null, the keyword or null,
    /// and the expected issue numbers in order.
    /// </summary>
    public static readonly TheoryData<string, IssueFilterSettingsDto, string, int[]> Filters = new()
    {
        { "statuses or'ed, and'ed with a priority", new() { StatusIds = new[] { Ids.ToDo, Ids.Done }, PriorityId = Ids.Low }, null, new[] { 3 } },
        { "a label's any()", new() { TagIds = new[] { Ids.Label(15) } }, null, new[] { 3 } },
        { "several ids of each kind or'ed", new()
        {
            TagIds = new[] { Ids.Label(15), Ids.Label(14) }, BuildingMetaDataIds = new[] { Ids.Label(13), Ids.Label(11) },
            FloorMetaDataIds = new[] { Ids.Label(12), Ids.Label(13) }, DisciplineMetaDataIds = new[] { Ids.Label(10), Ids.Label(9) },
            AssignedCollaboratorIds = new[] { Ids.Collaborator(1), Ids.Collaborator(2) }
        }, null, new[] { 1, 3 } },
        { "dates, both bounds kept", new() { DueDateBefore = new DateTime(2024, 4, 20), CreationDateAfter = new DateTime(2024, 2, 10) }, null, new[] { 2, 3 } },
        { "a keyword with a quote", null, "Architect's", new[] { 3 } },
        { "a number as keyword", null, "2", new[] { 2, 1 } },
    };

    /// <summary>
    /// The filter combinations, as ODataHelper writes them and the service evaluates them.
    /// </summary>
    [Theory]
    [MemberData(nameof(Filters))]
    public async Task FilterCombinations(string kind, IssueFilterSettingsDto filter, string keyword, int[] numbers)
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        var issues = await client.Issues.GetIssuesByODataAsync(ODataHelper.GetEndpointForIssue(filter, keyword, 10, 0));
        // SequenceEqual checks order as well as membership.
        Assert.True(numbers.SequenceEqual(issues.Select(i => i.IssueNumber)), kind);
    }

    /// <summary>
    /// A keyword that holds "&amp;" reaches the service whole.
    /// </summary>
    [Fact]
    public async Task KeywordWithAmpersandFindsItsIssue()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        // Inside a query string, an unencoded "&" would split the keyword into two parameters.
        var created = await client.Issues.CreateIssueAsync(Client.NewIssue("Stair & landing rail"));
        // The keyword is lower case while the title is not, so the match must ignore case.
        var found = await client.Issues.GetIssuesByODataAsync(ODataHelper.GetEndpointForIssue(null, "stair & landing", 10, 0));
        Assert.Equal(created.IssueId, Assert.Single(found).IssueId);
    }

    /// <summary>
    /// The filter is saved by PostAsync then changed by PatchAsync, and found again the way
    /// IssueListViewModel looks for it.
    /// </summary>
    [Fact]
    public async Task SavedFilterIsFoundAgain()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        // The same filter is built for the create call with a null id and for the patch call with
        // the created id; only the status list differs.
        PersistsQueryFilterDto Persist(string id, params string[] statuses) => new()
        {
            Id = id,
            Type = QueryFilterType.Issue,
            IsPrivate = true,
            ProjectId = client.Project.Id,
            Name = new() { Value = "Revit-IssueFilter" },
            UiFilterSettings = new() { Value = new FilterSettingsDto { IssueFilter = new() { StatusIds = statuses } } }
        };
        var created = await client.Api.PostAsync<PersistsQueryFilterDto, QueryFilterDto>(Persist(null, Ids.ToDo));
        var changed = await client.Api.PatchAsync<PersistsQueryFilterDto, QueryFilterDto>(Persist(created.Id, Ids.ToDo, Ids.Done));
        Assert.Equal(created.Id, changed.Id);

        // Single requires exactly one issue filter by this creator with this name.
        var found = (await client.Issues.GetDtoByEndpointAsync<IReadOnlyList<QueryFilterDto>>("query-filter"))
            .Single(q => q.Type == QueryFilterType.Issue && q.CreatorId == client.Sync.CurrentCollaborator.Id && q.Name == "Revit-IssueFilter");
        Assert.Equal(created.Id, found.Id);
        Assert.Equal(new[] { Ids.ToDo, Ids.Done }, found.UiFilterSettings.IssueFilter.StatusIds);
    }

    /// <summary>
    /// The detail's reads (comments, viewpoint with its snapshot file, log, linked
    /// documents, sub tasks), then a comment that joins the issue and its log.
    /// </summary>
    [Fact]
    public async Task IssueDetailReadsAndComment()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        var issues = client.Issues;
        // Seed issue 1 carries comments, one viewpoint, a status change, a linked document version
        // and one child.
        var issue = Assert.Single(await issues.GetIssuesAsync(new[] { Ids.Issue(1) }));
        var comments = await issues.GetCommentsAsync(issue.CommentIds.ToArray());
        Assert.Contains(comments, c => c.Text == "Water comes in at the hatch." && c.AuthorId == Ids.Collaborator(2));
        var viewpoint = Assert.Single(await issues.GetViewpointsAsync(issue.ViewpointIds.ToArray()));
        // The viewpoint's SnapShot is a local file path whose bytes must equal the seeded PNG.
        Assert.Equal(Client.Png, File.ReadAllBytes(viewpoint.SnapShot));
        using (File.Open(viewpoint.SnapShot, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // As a view's Image holds it: reading the issue again leaves the file alone.
            Assert.Single(await issues.GetViewpointsAsync(issue.ViewpointIds.ToArray()));
        }

        var log = await issues.GetIssueLogDtoAsync(issue.IssueLogId);
        Assert.Equal(IssueLogEntryType.Created, log[0].EntryType);
        // The status change from To Do to In Progress is logged under the property name
        // "issueStatus" with the old and new status ids.
        Assert.Contains(log, e => e.PropertyName == "issueStatus" && e.OldValue == Ids.ToDo && e.NewValue == Ids.InProgress);
        var document = Assert.Single(await issues.GetDtoListAsync<DocumentVersionDto>(issue.LinkedDocumentVersionIds.ToArray()));
        // The link points to version 2 of the seeded model file.
        Assert.Equal(("HO_ARC_M3_001.ifc", 2), (document.Name, document.VersionNumber));
        var child = Assert.Single(await issues.GetIssuesAsync(issue.ChildrenIds.ToArray()));
        Assert.Equal("Seal the roof hatch", child.Title);
        // The child has no viewpoint ids, and an empty id array gives an empty list.
        Assert.Empty(await issues.GetViewpointsAsync(child.ViewpointIds.ToArray()));

        var comment = await client.Api.PostAsync<PersistCommentDto, CommentDto>(new PersistCommentDto
        {
            IssueId = new() { Value = issue.IssueId },
            Text = new() { Value = "Checked on site." }
        });
        // The author is taken from the signed-in user, not from the DTO, which sets none.
        Assert.Equal(Ids.Collaborator(1), comment.AuthorId);
        // The issue is read again so that its comment ids include the new comment.
        var again = Assert.Single(await issues.GetIssuesAsync(new[] { issue.IssueId }));
        Assert.Equal("Checked on site.", (await issues.GetCommentsAsync(again.CommentIds.ToArray())).Single(c => c.Id == comment.Id).Text);
        var last = (await issues.GetIssueLogDtoAsync(issue.IssueLogId)).Last();
        // A new comment appends a CommentAdded entry whose NewValue is the comment's id.
        Assert.Equal((IssueLogEntryType.CommentAdded, comment.Id), (last.EntryType, last.NewValue));
    }

    /// <summary>
    /// Create an issue, add its viewpoint, edit it and change its status; the log records
    /// each change.
    /// </summary>
    [Fact]
    public async Task CreateAndEditIssueWithViewpoint()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        var issues = client.Issues;
        string snapshot = Path.Combine(client.Setting.AppPath, "snapshot.png");
        File.WriteAllBytes(snapshot, Client.Png);
        var edited = Client.NewIssue("Cracked window frame");
        edited.Viewpoints.Add(new Viewpoint
        {
            SnapShot = snapshot,
            CreatingTool = "Revit",
            CameraViewpoint = new VectorD3 { X = 1, Y = 2, Z = 3 },
            CameraDirection = new(1, 0, 0),
            CameraUpVector = new(0, 0, 1),
            CameraType = CameraType.Perspective
        });

        var created = await issues.CreateIssueAsync(edited);
        // A freshly created issue comes back as To Do with Bob assigned and the signed-in user as
        // its creator.
        Assert.Equal(("To Do", "Bob"), (created.Status.Name, Assert.Single(created.AssignedUsers).FirstName));
        Assert.Equal(Ids.Collaborator(1), created.CreateAuthorId);
        // The viewpoint is created on its own, after the issue exists, because it needs the
        // issue's id.
        var viewpoint = await issues.CreateViewpointAsync(edited.Viewpoints[0], created.IssueId, client.Project.Id);
        Assert.Equal(Client.Png, File.ReadAllBytes(viewpoint.SnapShot));
        // The VectorD3 direction (1, 0, 0) comes back as a System.Numerics.Vector3.
        Assert.Equal(new System.Numerics.Vector3(1, 0, 0), viewpoint.CameraDirection);
        // The new viewpoint id is added locally so that the update sends it; the next assertions
        // expect it to be kept.
        created.ViewpointIds.Add(viewpoint.ViewpointId);

        created.Title = "Cracked window frame in the hall";
        created.ReviewerId = "";
        var updated = await issues.UpdateIssueAsync(created);
        Assert.Equal(created.Title, updated.Title);
        Assert.Equal(new[] { viewpoint.ViewpointId }, updated.ViewpointIds);
        // The status changes through its own call after the field update, so it is logged as a
        // separate entry.
        await issues.UpdateStatusAsync(updated, Ids.InProgress);

        var stored = Assert.Single(await issues.GetIssuesAsync(new[] { created.IssueId }));
        Assert.Equal("In Progress", stored.Status.Name);
        // Exactly one component with this IFC GUID must be stored on the issue.
        Assert.Equal(new[] { "2O2Fr$t4X7Zf8NOew3FLOH" }, stored.Components.Select(c => c.IfcGuid));
        var log = (await issues.GetIssueLogDtoAsync(stored.IssueLogId)).Select(e => (e.EntryType, e.PropertyName, e.NewValue));
        // The log is compared in order. Besides Created, the viewpoint, the title and the status
        // each add one entry, and no other edit made above appears in it.
        Assert.Equal(new[]
        {
            (IssueLogEntryType.Created, (string)null, (string)null),
            (IssueLogEntryType.ViewpointAdded, null, viewpoint.ViewpointId),
            (IssueLogEntryType.FieldChanged, "title", created.Title),
            (IssueLogEntryType.FieldChanged, "issueStatus", Ids.InProgress)
        }, log);
    }
}
