/*
 * Converts between the service's DTOs and the panel's models. Reads fetch DTOs through
 * m_apiService and pass them to ToIssuesAsync, which fetches all labels and collaborators again on
 * each call to resolve ids. Writes build DTOs with ToDto and convert the server's reply back.
 * Viewpoint snapshots and downloaded files are written under m_storageService.StorageFolder, so
 * they follow whichever user or project scope is open at the time. Most remaining methods only
 * forward an endpoint to m_apiService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading.Tasks;
using Cyritor.Events;
using Cyritor.Helper;
using Cyritor.Models;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.Filters;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Shared.IssueLogEntryDtos;
using DtosLabelType = client_dtos.Dtos.LabelType;

namespace Cyritor.Controller;

/// <summary>
/// Joins the view models to the service: turns the service's issue and viewpoint DTOs into the
/// panel's models and back, and downloads and uploads files.
/// </summary>
public class IssueController
{
    public IApiService m_apiService;

    private readonly IStorageService m_storageService;

    public event EventHandler<UpdateProgressEventArgs> ProgressUpdated;

    public IssueController(IApiService apiService, IStorageService storageService)
    {
        m_apiService = apiService;
        m_storageService = storageService;
    }

    public async Task<IReadOnlyList<Issue>> GetIssuesByODataAsync(string endpoint)
    {
        var dtos = await m_apiService.GetDataByEndpointAsync<IssueDto>(endpoint).ConfigureAwait(false);
        return await ToIssuesAsync(dtos).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<Issue>> GetIssuesAsync(string[] ids)
    {
        // Only the Ids filter is set; the endpoint text comes from ODataHelper.
        return GetIssuesByODataAsync(ODataHelper.GetEndpointForIssue(new IssueFilterSettingsDto { Ids = ids }));
    }

    public async Task<Issue> CreateIssueAsync(Issue issue)
    {
        var dto = await m_apiService.PostAsync<IssueDto, IssueDto>(ToDto(issue)).ConfigureAwait(false);
        return (await ToIssuesAsync(new[] { dto }).ConfigureAwait(false)).Single();
    }

    public async Task<Issue> UpdateIssueAsync(Issue issue)
    {
        // The reply, not the input, is converted, so values the server sets come back in the
        // returned issue.
        var dto = await m_apiService.PatchAsync<IssueDto, IssueDto>(ToDto(issue)).ConfigureAwait(false);
        return (await ToIssuesAsync(new[] { dto }).ConfigureAwait(false)).Single();
    }

    public async Task UpdateStatusAsync(Issue issue, string statusId)
    {
        // The whole issue is sent, not just its status, so any other unsaved edits on it are
        // patched too.
        var dto = ToDto(issue);
        dto.IssueStatus = statusId;
        await m_apiService.PatchAsync<IssueDto, IssueDto>(dto).ConfigureAwait(false);
        // Set only after the PATCH returns; if the PATCH throws, the issue keeps its old status.
        issue.StatusId = statusId;
    }

    public Task<IReadOnlyList<CommentDto>> GetCommentsAsync(string[] ids)
    {
        return m_apiService.GetListByIdsAsync<CommentDto>(ids);
    }

    public async Task<List<Viewpoint>> GetViewpointsAsync(string[] ids)
    {
        var dtos = await m_apiService.GetListByIdsAsync<ViewpointDto>(ids).ConfigureAwait(false);
        return dtos.Select(ToViewpoint).ToList();
    }

    /// <summary>
    /// Sends the viewpoint with the image its SnapShot file holds.
    /// </summary>
    public async Task<Viewpoint> CreateViewpointAsync(Viewpoint viewpoint, string issueId, string projectId)
    {
        // A SnapShot path that does not exist sends no image; the camera vectors are widened from
        // float to VectorD3.
        var dto = new ViewpointDto
        {
            IssueId = issueId,
            ProjectId = projectId,
            CreatingTool = viewpoint.CreatingTool,
            CameraViewpoint = viewpoint.CameraViewpoint,
            CameraUpVector = ToVector(viewpoint.CameraUpVector),
            CameraDirection = ToVector(viewpoint.CameraDirection),
            CameraFactor = viewpoint.CameraFactor,
            CameraType = viewpoint.CameraType,
            Snapshot = File.Exists(viewpoint.SnapShot) ? File.ReadAllBytes(viewpoint.SnapShot) : null,
            VisualStates = viewpoint.VisualStates,
            Visibility = viewpoint.Visibility,
            Sections = viewpoint.Sections
        };
        var created = await m_apiService.PostAsync<ViewpointDto, ViewpointDto>(dto).ConfigureAwait(false);
        // ToViewpoint saves the returned image under the new viewpoint's id, so the result's
        // SnapShot is a path in the storage folder, not the file passed in.
        return ToViewpoint(created);
    }

    public async Task<List<IssueLogEntryDto>> GetIssueLogDtoAsync(string issueLogId)
    {
        return (await m_apiService.GetDataByEndpointAsync<IssueLogEntryDto>($"issueLog/{issueLogId}").ConfigureAwait(false)).ToList();
    }

    /// <summary>
    /// The labels of one kind in their order; of the open project when no project is named.
    /// </summary>
    public Task<IReadOnlyList<LabelDto>> GetLabelsDtoAsync(DtosLabelType type, string projectId = null)
    {
        string endpoint = projectId == null ? "label" : $"project/{projectId}/label";
        // Example: type Tag without a project gives label?$filter=labelType eq
        // 'Tag'&$orderby=order; the enum's name goes into the filter.
        return m_apiService.GetDataByEndpointAsync<LabelDto>($"{endpoint}?$filter=labelType eq '{type}'&$orderby=order");
    }

    public Task<IReadOnlyList<LabelDto>> GetTagsInProjectAsync()
    {
        return GetLabelsDtoAsync(DtosLabelType.Tag);
    }

    public Task<IReadOnlyList<LabelDto>> GetWorkPhasesInProjectAsync(string projectId)
    {
        return GetLabelsDtoAsync(DtosLabelType.WorkPhase, projectId);
    }

    public Task<IReadOnlyList<InboxEmailDto>> GetInboxEmailsAsync()
    {
        return m_apiService.GetDataByEndpointAsync<InboxEmailDto>("email");
    }

    public Task<ProjectDto> GetProjectDtoAsync(string projectId)
    {
        return m_apiService.GetDtoByEndpointAsync<ProjectDto>($"project/{projectId}");
    }

    public Task<IReadOnlyList<ModelFilePreviewDto>> GetModelFilePreviewAsync(string[] ids)
    {
        return m_apiService.GetListByIdsAsync<ModelFilePreviewDto>(ids);
    }

    /// <summary>
    /// Downloads a file into the storage's folder under the name the service gives it, once, and
    /// returns its path.
    /// </summary>
    public async Task<string> GetModelPathAsync(string fileId)
    {
        // Example: fileId f1 looks in StorageFolder/files/f1. Any file already there counts as the
        // download and the first one listed is returned, so a different scope folder downloads
        // again.
        string folder = Path.Combine(m_storageService.StorageFolder, "files", fileId);
        if (Directory.Exists(folder) && Directory.GetFiles(folder).FirstOrDefault() is string kept)
        {
            return kept;
        }

        using var content = await m_apiService.GetContentAsync($"file/{fileId}").ConfigureAwait(false);
        // The name comes from FileNameStar first, then from FileName with its quotes trimmed, then
        // from the file id itself.
        string name = content.Headers.ContentDisposition?.FileNameStar ?? content.Headers.ContentDisposition?.FileName?.Trim('"') ?? fileId;
        Directory.CreateDirectory(folder);
        // Path.GetFileName keeps only the last segment of the name, so directory parts in the
        // header cannot place the file outside folder.
        string path = Path.Combine(folder, Path.GetFileName(name));
        // The whole body is read into memory before it is written.
        await File.WriteAllBytesAsync(path, await content.ReadAsByteArrayAsync().ConfigureAwait(false)).ConfigureAwait(false);
        return path;
    }

    public Task<T> GetDtoByEndpointAsync<T>(string endpoint)
    {
        return m_apiService.GetDtoByEndpointAsync<T>(endpoint);
    }

    public Task<IReadOnlyList<T>> GetDtoListAsync<T>(string[] ids)
    {
        return m_apiService.GetListByIdsAsync<T>(ids);
    }

    public Task<TOut> PostByEndpointAsync<TOut, TIn>(string endpoint, TIn dto)
    {
        return m_apiService.SendAsync<TIn, TOut>(HttpMethod.Post, endpoint, dto);
    }

    public Task<TOut> PatchByEndpointAsync<TOut, TIn>(string endpoint, TIn dto)
    {
        return m_apiService.SendAsync<TIn, TOut>(HttpMethod.Patch, endpoint, dto);
    }

    /// <summary>
    /// Uploads the file into the folder as a new document version and raises ProgressUpdated as
    /// the bytes go out.
    /// </summary>
    public async Task<(NetError, IReadOnlyList<DocumentVersionDto>)> UploadDocumentAsync(string filePath, string projectId, string folderId)
    {
        try
        {
            using var file = File.OpenRead(filePath);
            var form = new MultipartFormDataContent();
            form.Add(new StreamContent(file), "file", Path.GetFileName(filePath));
            // The callback gets bytes sent, then total size; the event args take the total first,
            // and both values are cast to uint.
            using var content = new ProgressableStreamContent(form, (uploaded, size) =>
                ProgressUpdated?.Invoke(this, new UpdateProgressEventArgs((uint)size, (uint)uploaded)));
            var documents = await m_apiService.SendContentAsync<List<DocumentVersionDto>>(HttpMethod.Post,
                $"documentVersion/upload?folderId={folderId}", content).ConfigureAwait(false);
            return (NetError.NoError, documents);
        }
        catch (ApiRequestException ex)
        {
            // Only these two failures become results, each with an empty list; an error opening
            // the file, for one, still propagates.
            Log.Error(ex.ToString());
            return (NetError.ApiError, new List<DocumentVersionDto>());
        }
        catch (HttpRequestException ex)
        {
            Log.Error(ex.ToString());
            return (NetError.HttpError, new List<DocumentVersionDto>());
        }
    }

    /// <summary>
    /// Resolves statuses, priorities, types, tags and assigned users from their ids.
    /// </summary>
    private async Task<IReadOnlyList<Issue>> ToIssuesAsync(IReadOnlyList<IssueDto> dtos)
    {
        // An empty input returns before the label and collaborator requests are made.
        if (!dtos.Any())
        {
            return new List<Issue>();
        }

        // Statuses, priorities, types and tags are all looked up by id in this one list of labels.
        var labels = await m_apiService.GetDataByEndpointAsync<LabelDto>("label").ConfigureAwait(false);
        var users = await m_apiService.GetDataByEndpointAsync<CollaboratorDto>("collaborator").ConfigureAwait(false);
        // Unknown ids resolve to null, so Status, Priority and Type can be null while their ids
        // are set.
        LabelDto Find(string id) => labels.FirstOrDefault(l => l.Id == id);
        return dtos.Select(dto =>
        {
            // Example: Tags [a, x] with only a known gives Tags [a] and FirstTag a, since unknown
            // tags are dropped. Number 12 with title Leak gives the Name #12 Leak. AssignedUsers
            // follows the order of the collaborator list, not of the id list.
            var tags = dto.Tags.Select(Find).Where(t => t != null).ToList();
            return new Issue
            {
                IssueId = dto.Id,
                ProjectId = dto.ProjectId,
                IssueNumber = dto.IssueNumber,
                Name = $"#{dto.IssueNumber} {dto.Title}",
                Title = dto.Title,
                Description = dto.Description,
                StatusId = dto.IssueStatus,
                Status = Find(dto.IssueStatus),
                PriorityId = dto.IssuePriority,
                Priority = Find(dto.IssuePriority),
                TypeId = dto.IssueType,
                Type = Find(dto.IssueType),
                CreationTime = dto.CreationDate,
                EditTime = dto.EditDate,
                DueDate = dto.DueDate,
                StartingDate = dto.StartingDate,
                Source = dto.Source,
                CreateAuthorId = dto.CreateAuthorId,
                ReviewerId = dto.ReviewerId,
                AssignedCollaboratorIds = dto.AssignedCollaboratorIds,
                AssignedUsers = users.Where(u => dto.AssignedCollaboratorIds.Contains(u.Id)).ToList(),
                Buildings = dto.Buildings,
                Floors = dto.Floors,
                Disciplines = dto.Disciplines,
                Tags = tags,
                FirstTag = tags.FirstOrDefault(),
                WorkPhaseId = dto.WorkPhase,
                Visibility = dto.Visibility,
                AllowedCollaboratorGroups = dto.AllowedCollaboratorGroups,
                Components = new HashSet<Component>(dto.Components.Select(guid => new Component { IfcGuid = guid })),
                ViewpointIds = dto.ViewpointIds,
                CommentIds = dto.CommentIds,
                Models = dto.Models,
                LinkedDocumentVersionIds = dto.LinkedDocumentVersionIds,
                LinkedEmailIds = dto.LinkedEmailIds,
                ParentId = dto.ParentId,
                ChildrenIds = dto.ChildrenIds,
                IssueLogId = dto.IssueLogId
            };
        }).ToList();
    }

    /// <summary>
    /// Viewpoints marked Delete leave the issue.
    /// </summary>
    private static IssueDto ToDto(Issue issue)
    {
        // Example: ViewpointIds [v1, v2] with v2 among the Viewpoints marked Delete sends [v1].
        var deleted = issue.Viewpoints.Where(v => v.Delete).Select(v => v.ViewpointId).ToHashSet();
        // IssueStatus falls back to Status.Id when StatusId is null. Only
        // AllowedCollaboratorGroups and LinkedEmailIds turn null into an empty list; the other
        // collections are enumerated directly and must be set. Tags go out as the ids of the
        // resolved labels. Fields the server keeps, such as number, creation and edit times,
        // author, comments and children, are not sent.
        return new IssueDto
        {
            Id = issue.IssueId,
            ProjectId = issue.ProjectId,
            Title = issue.Title,
            Description = issue.Description,
            IssueStatus = issue.StatusId ?? issue.Status?.Id,
            IssuePriority = issue.PriorityId,
            IssueType = issue.TypeId,
            DueDate = issue.DueDate,
            StartingDate = issue.StartingDate,
            Source = issue.Source,
            ReviewerId = issue.ReviewerId,
            AssignedCollaboratorIds = issue.AssignedCollaboratorIds.ToList(),
            Buildings = issue.Buildings.ToList(),
            Floors = issue.Floors.ToList(),
            Disciplines = issue.Disciplines.ToList(),
            Tags = issue.Tags.Select(t => t.Id).ToList(),
            WorkPhase = issue.WorkPhaseId,
            Visibility = issue.Visibility,
            AllowedCollaboratorGroups = issue.AllowedCollaboratorGroups?.ToList() ?? new List<string>(),
            Components = issue.Components.Select(c => c.IfcGuid).ToList(),
            ViewpointIds = issue.ViewpointIds.Where(id => !deleted.Contains(id)).ToList(),
            Models = issue.Models.ToList(),
            LinkedDocumentVersionIds = issue.LinkedDocumentVersionIds.ToList(),
            LinkedEmailIds = issue.LinkedEmailIds?.ToList() ?? new List<string>(),
            ParentId = issue.ParentId
        };
    }

    /// <summary>
    /// The snapshot is kept as a file in the storage's folder, since the panel reads SnapShot as a
    /// path.
    /// </summary>
    private Viewpoint ToViewpoint(ViewpointDto dto)
    {
        string snapshot = null;
        // A DTO without an image leaves SnapShot null.
        if (dto.Snapshot != null)
        {
            string folder = Path.Combine(m_storageService.StorageFolder, "snapshots");
            Directory.CreateDirectory(folder);
            // Example: id v7 gives StorageFolder/snapshots/v7.png; a file already there is kept
            // and not overwritten with the new bytes.
            snapshot = Path.Combine(folder, dto.Id + ".png");
            if (!File.Exists(snapshot))
            {
                File.WriteAllBytes(snapshot, dto.Snapshot);
            }
        }

        return new Viewpoint
        {
            ViewpointId = dto.Id,
            CreatingTool = dto.CreatingTool,
            CameraViewpoint = dto.CameraViewpoint,
            CameraUpVector = ToVector(dto.CameraUpVector),
            CameraDirection = ToVector(dto.CameraDirection),
            CameraFactor = dto.CameraFactor,
            CameraType = dto.CameraType,
            SnapShot = snapshot,
            VisualStates = dto.VisualStates,
            Visibility = dto.Visibility,
            Sections = dto.Sections
        };
    }

    /// <summary>
    /// Float to double, so no precision is lost this way.
    /// </summary>
    private static VectorD3 ToVector(Vector3 vector) => new() { X = vector.X, Y = vector.Y, Z = vector.Z };

    /// <summary>
    /// A null vector becomes Vector3.Zero; the doubles are narrowed to float.
    /// </summary>
    private static Vector3 ToVector(VectorD3 vector) => vector == null ? Vector3.Zero : new Vector3((float)vector.X, (float)vector.Y, (float)vector.Z);
}
