/*
 * These tests sign in as a seeded user on a seeded project and drive the document endpoints
 * through the client's issue service and API. They cover the folder listing, the naming-scheme
 * precheck, uploads with their progress events, the import of an uploaded version into a model
 * revision, and reading a version back as a stream. Each test opens its own client with
 * Client.OpenAsync. Files are first written under the client's AppPath and then uploaded from
 * there. The assertions rest on seed data named through Ids.
 */
using System.Collections.Concurrent;
using Cyritor.Events;
using Cyritor.Models;
using Cyritor.Shared;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.PersistDto;
using Xunit;

namespace Cyritor.Tests;

/// <summary>
/// xUnit runs the test classes of one named collection one after another, never in parallel, so
/// these tests and the other "Server" classes do not hit the service at the same time.
/// </summary>
[Collection("Server")]
public class DocumentTests
{
    /// <summary>
    /// The folder's names, the name check, the upload as the predicted version, and its
    /// import as the newest file of the model with the same labels.
    /// </summary>
    [Fact]
    public async Task NameCheckUploadAndImport()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        var issues = client.Issues;
        // The filter keeps only versions in the shared folder. The next line drops extensions, so
        // the seeded "HO_ARC_M3_001.ifc" is matched as "HO_ARC_M3_001".
        var inFolder = await issues.GetDtoByEndpointAsync<IEnumerable<DocumentVersionDto>>($"documentVersion?filter=folderId eq '{Ids.Shared}'");
        Assert.Contains("HO_ARC_M3_001", inFolder.Select(d => Path.GetFileNameWithoutExtension(d.Name)));
        Assert.All(inFolder, d => Assert.Equal(Ids.Shared, d.FolderId));

        // The precheck takes a list of file names and returns one result per name, plus AllSuccess
        // over all of them.
        var check = await issues.PostByEndpointAsync<DocumentUploadPrecheckResultDto, IEnumerable<string>>(
            $"document/check?folderId={Ids.Shared}", new[] { "HO_ARC_M3_001.ifc" });
        var result = Assert.Single(check.PrecheckResults);
        Assert.True(check.AllSuccess);
        Assert.Equal("ProjectNamingScheme", result.PredictedNamingScheme);

        string file = Path.Combine(client.Setting.AppPath, "HO_ARC_M3_001.ifc");
        // A STEP header and footer (the text format IFC files use) is enough content for the
        // upload.
        File.WriteAllText(file, "ISO-10303-21;\nEND-ISO-10303-21;\n");
        int reports = 0;
        // The handler may be raised off the test thread, so the count is raised with Interlocked.
        issues.ProgressUpdated += (_, _) => Interlocked.Increment(ref reports);
        var (error, versions) = await issues.UploadDocumentAsync(file, client.Project.Id, Ids.Shared);
        Assert.Equal(NetError.NoError, error);
        var version = Assert.Single(versions);
        Assert.Equal(result.PredictedVersion, version.VersionNumber);
        // A name that already exists in the folder becomes a new version of the same document,
        // numbered as the precheck predicted.
        Assert.Equal(inFolder.First(d => d.Name == "HO_ARC_M3_001.ifc").DocumentId, version.DocumentId);
        Assert.True(reports > 0);

        // This reads the model revision's ChangedFile before the import, so that the change can be
        // compared afterwards.
        var before = (await client.Api.GetListAsync<RevisionDto>("model", null)).Last(r => r.Id == Ids.Of("6603", 1)).ChangedFile;
        var imported = await issues.PatchByEndpointAsync<DocumentVersionDto, PersistDocumentVersionDto>("documentVersion/import",
            new PersistDocumentVersionDto { Id = version.Id, Discipline = Ids.Label(9), Building = Ids.Label(11), Floor = Ids.Label(12) });
        Assert.Equal(version.Id, imported.Id);
        var after = (await client.Api.GetListAsync<RevisionDto>("model", null)).Last(r => r.Id == Ids.Of("6603", 1)).ChangedFile;
        // The import bumps the model's file version by one and points it at the upload: a file at
        // version 3 before must be at version 4 after, carrying the uploaded FileId.
        Assert.Equal((before.Version + 1, version.FileId), (after.Version, after.FileId));
    }

    /// <summary>
    /// A failing name gives its first failing group, position and length; a folder without a
    /// scheme passes every name.
    /// </summary>
    [Fact]
    public async Task FailingNamesNameTheirGroupAndPosition()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        // Error positions count from index 0 of the full name, checked here against the shared
        // folder's scheme.
        var names = new[] { "HO_XYZ_M3_001.ifc", "HO_ARC_M3.ifc", "HO_ARC_M3_001_x.ifc", "New_name.ifc" };
        var check = await client.Issues.PostByEndpointAsync<DocumentUploadPrecheckResultDto, IEnumerable<string>>(
            $"document/check?folderId={Ids.Shared}", names);
        Assert.False(check.AllSuccess);
        // The positions trace as follows. "XYZ" starts at index 3 with length 3. "HO_ARC_M3" is 9
        // characters long, so the missing number sits at 9 with length 0. "001_x" starts at 10
        // with length 5. "New" is at 0 with length 3.
        Assert.Equal(new (string, int?, int?)[] { ("Discipline", 3, 3), ("Number", 9, 0), ("Number", 10, 5), ("Project", 0, 3) },
            check.PrecheckResults.Select(r => r.NamingSchemeResults.Single()).Select(s => (s.FailedGroupName, s.ErrorPosition, s.ErrorLength)));
        Assert.All(check.PrecheckResults, r => Assert.False(r.Success));

        var archive = await client.Issues.PostByEndpointAsync<DocumentUploadPrecheckResultDto, IEnumerable<string>>(
            $"document/check?folderId={Ids.Archive}", names);
        // The archive folder has no scheme, so the same four names all pass.
        Assert.True(archive.AllSuccess);
    }

    /// <summary>
    /// The project's document versions, each with its document.
    /// </summary>
    [Fact]
    public async Task DocumentVersionsWithTheirDocuments()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        var versions = await client.Issues.GetDtoByEndpointAsync<IReadOnlyList<DocumentVersionDto>>("documentVersion");
        // The listed ids are checked against seed versions 1 to 4 and 6 of the 6601 range, and
        // version 5 must not be listed.
        Assert.Subset(versions.Select(v => v.Id).ToHashSet(), new[] { 1, 2, 3, 4, 6 }.Select(n => Ids.Of("6601", n)).ToHashSet());
        Assert.DoesNotContain(versions, v => v.Id == Ids.Of("6601", 5));
        // All documents are fetched in one call by their ids; each version must carry its
        // document's name.
        var documents = await client.Issues.GetDtoListAsync<DocumentDto>(versions.Select(v => v.DocumentId).ToArray());
        Assert.All(versions, v => Assert.Equal(v.Name, documents.Single(d => d.Id == v.DocumentId).Name));
    }

    /// <summary>
    /// A plan file goes into the chosen folder and can be read back.
    /// </summary>
    [Fact]
    public async Task PlanFileIsUploaded()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        string plan = Path.Combine(client.Setting.AppPath, "HO_ARC_PL_plan.png");
        File.WriteAllBytes(plan, Client.Png);
        var (error, versions) = await client.Issues.UploadDocumentAsync(plan, client.Project.Id, Ids.Plans);
        Assert.Equal(NetError.NoError, error);
        var version = Assert.Single(versions);
        // A name that is new to the Plans folder starts at version 1.
        Assert.Equal(("HO_ARC_PL_plan.png", Ids.Plans, 1), (version.Name, version.FolderId, version.VersionNumber));

        // The stream returns the stored bytes, which must equal the PNG written above.
        using var stream = await client.Api.PostDocumentVersionStreamAsync(new[] { version.Id });
        using var read = new MemoryStream();
        await stream.CopyToAsync(read);
        Assert.Equal(Client.Png, read.ToArray());
    }

    /// <summary>
    /// ProgressableStreamContent reports increasing counts that end at the known total.
    /// </summary>
    [Fact]
    public async Task UploadProgressEndsAtTheTotal()
    {
        var client = await Client.OpenAsync("alice@example.com", Ids.Harbour);
        string file = Path.Combine(client.Setting.AppPath, "survey.bin");
        // The cast to byte wraps the values 0 to 255, giving 100,000 bytes of content.
        File.WriteAllBytes(file, Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray());
        // Events may arrive on other threads, so they are collected in a ConcurrentQueue.
        var reports = new ConcurrentQueue<UpdateProgressEventArgs>();
        client.Issues.ProgressUpdated += (_, e) => reports.Enqueue(e);
        var (error, _) = await client.Issues.UploadDocumentAsync(file, client.Project.Id, Ids.Archive);

        Assert.Equal(NetError.NoError, error);
        var list = reports.ToList();
        Assert.True(list.Count >= 5);
        Assert.All(list, e => Assert.Equal(list[0].Total, e.Total));
        // The reported total is larger than the file's 100,000 bytes, so it counts more than the
        // file bytes alone.
        Assert.True(list[0].Total > 100_000);
        // Each report's Current must be strictly greater than the one before it.
        Assert.True(list.Zip(list.Skip(1)).All(p => p.First.Current < p.Second.Current));
        Assert.Equal(list[0].Total, list[^1].Current);
    }
}
