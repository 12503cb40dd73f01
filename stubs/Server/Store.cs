// The service's stand-in (stubs/Server): its data, kept in memory and loaded from seed.json, and
// the work done on it: sign-in and project sessions, issues with their log, comments, viewpoints,
// saved filters, documents and their versions, models, and the folder's naming check.
// Callers hold the lock on the store around each call.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using client_dtos.Dtos;
using Cyritor.Shared;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.Filters;
using Cyritor.Shared.Folder;
using Cyritor.Shared.IssueLogEntryDtos;
using Cyritor.Shared.PersistDto;

namespace Cyritor.Server;

/// <summary>
/// A refused call: its status and the message sent as { "message": "..." }.
/// </summary>
public class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}

public record Caller(SeedUser User, string Token, string ProjectId, CollaboratorDto Collaborator);

public class SeedUser
{
    public string Id { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string OneTimeCode { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
}

public class SeedProject
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool TrialExpired { get; set; }
}

public class ProjectGroup : CollaboratorGroupDto
{
    public string ProjectId { get; set; }
}

public class ProjectEmail : InboxEmailDto
{
    public string ProjectId { get; set; }
}

public class SeedFolder
{
    public string Id { get; set; }
    public string ProjectId { get; set; }
    public string Name { get; set; }
    public string ParentFolderId { get; set; }
    public NamingScheme NamingScheme { get; set; }
}

/// <summary>
/// A file name without its extension is split at Separator into one part per group (the last
/// group takes the rest); each part must be one of the group's Values or match its Pattern.
/// </summary>
public class NamingScheme
{
    public string Name { get; set; }
    public string Separator { get; set; } = "_";
    public List<NamingGroup> Groups { get; set; } = new();
}

public class NamingGroup
{
    public string Name { get; set; }
    public List<string> Values { get; set; }
    public string Pattern { get; set; }
}

/// <summary>
/// A stored file; the seed gives its content as Text or as base64 Data.
/// </summary>
public class StoredFile
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Text { get; set; }
    public byte[] Data { get; set; }
}

/// <summary>
/// A model of the project: the files imported for one discipline, building and floor.
/// </summary>
public class Model
{
    public string Id { get; set; }
    public string ProjectId { get; set; }
    public List<ModelFilePreviewDto> Files { get; set; } = new();
}

public class Store
{
    public double TokenHours { get; set; } = 12;
    public Dictionary<string, string> CurrentVersions { get; set; } = new();
    public List<SeedUser> Users { get; set; } = new();
    public List<SeedProject> Projects { get; set; } = new();
    public List<CollaboratorRoleDefinitionDto> Roles { get; set; } = new();
    public List<CollaboratorDto> Collaborators { get; set; } = new();
    public List<ProjectGroup> CollaboratorGroups { get; set; } = new();
    public List<LabelDto> Labels { get; set; } = new();
    public List<SeedFolder> Folders { get; set; } = new();
    public List<StoredFile> Files { get; set; } = new();
    public List<DocumentDto> Documents { get; set; } = new();
    public List<DocumentVersionDto> DocumentVersions { get; set; } = new();
    public List<Model> Models { get; set; } = new();
    public List<IssueDto> Issues { get; set; } = new();
    public List<CommentDto> Comments { get; set; } = new();
    public List<ViewpointDto> Viewpoints { get; set; } = new();
    public List<IssueLogEntryDto> IssueLog { get; set; } = new();
    public List<ProjectEmail> Emails { get; set; } = new();
    public List<QueryFilterDto> QueryFilters { get; set; } = new();

    private readonly Dictionary<string, (string UserId, DateTime ExpiresAt)> m_tokens = new();
    private readonly Dictionary<string, (string Token, string ProjectId)> m_sessions = new();
    private static long s_counter;

    public static Store Load(string path)
    {
        var store = JsonSerializer.Deserialize<Store>(System.IO.File.ReadAllBytes(path), Json.Options);
        foreach (var file in store.Files.Where(f => f.Text != null))
        {
            file.Data = Encoding.UTF8.GetBytes(file.Text);
        }

        return store;
    }

    /// <summary>
    /// A new 24-hex-char id in the manner of an ObjectId: seconds, then a counter.
    /// </summary>
    public static string NewId() => $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds():x8}{Interlocked.Increment(ref s_counter):x16}";

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    #region Sign-in and sessions

    public TokenDto SignIn(LoginDto dto)
    {
        var user = Users.FirstOrDefault(u => string.Equals(u.Email, dto?.Email, StringComparison.OrdinalIgnoreCase));
        if (user == null || user.Password != dto.Password)
        {
            throw new ApiException(401, "Wrong mail or password.");
        }

        if (user.OneTimeCode != null && dto.OneTimeCode != user.OneTimeCode)
        {
            return new TokenDto { OneTimeCodeRequired = true };
        }

        var token = new TokenDto { Token = NewSecret(), ExpiresAt = DateTime.UtcNow.AddHours(TokenHours) };
        m_tokens[token.Token] = (user.Id, token.ExpiresAt);
        return token;
    }

    public void SignOut(Caller who)
    {
        m_tokens.Remove(who.Token);
        foreach (var session in m_sessions.Where(s => s.Value.Token == who.Token).ToList())
        {
            m_sessions.Remove(session.Key);
        }
    }

    public string UserOfToken(string token)
    {
        return token != null && m_tokens.TryGetValue(token, out var t) && t.ExpiresAt > DateTime.UtcNow ? t.UserId : null;
    }

    /// <summary>
    /// The caller from the bearer token and, when a project is needed, from X-Project-Session.
    /// </summary>
    public Caller Auth(HttpContext context, bool project = true)
    {
        string header = context.Request.Headers.Authorization;
        string token = header?.StartsWith("Bearer ") == true ? header[7..] : null;
        var user = Users.FirstOrDefault(u => u.Id == UserOfToken(token))
            ?? throw new ApiException(401, "Not signed in, or the sign-in has expired.");
        if (!project)
        {
            return new Caller(user, token, null, null);
        }

        string session = context.Request.Headers["X-Project-Session"];
        if (session == null || !m_sessions.TryGetValue(session, out var open) || open.Token != token)
        {
            throw new ApiException(400, "No project is open.");
        }

        return new Caller(user, token, open.ProjectId, Member(user.Id, open.ProjectId));
    }

    public CollaboratorDto Member(string userId, string projectId)
    {
        return Collaborators.FirstOrDefault(c => c.ProjectId == projectId && c.UserId == userId && !c.IsDeleted);
    }

    public SeedProject Project(Caller who, string id)
    {
        return Projects.FirstOrDefault(p => p.Id == id && Member(who.User.Id, p.Id) != null)
            ?? throw new ApiException(404, "No such project.");
    }

    public ProjectSessionDto OpenProject(Caller who, string id)
    {
        var project = Project(who, id);
        if (project.TrialExpired)
        {
            throw new ApiException(403, $"The trial of the project \"{project.Name}\" is over.");
        }

        string session = NewSecret();
        m_sessions[session] = (who.Token, project.Id);
        return new ProjectSessionDto { SessionToken = session };
    }

    public void CloseProject(HttpContext context)
    {
        m_sessions.Remove(context.Request.Headers["X-Project-Session"].ToString());
    }

    public UserDto ToUserDto(SeedUser user)
    {
        return new UserDto
        {
            Id = user.Id,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            ProjectIds = Projects.Where(p => Member(user.Id, p.Id) != null).Select(p => p.Id).ToList()
        };
    }

    public ProjectDto ToProjectDto(SeedProject project)
    {
        return new ProjectDto
        {
            Id = project.Id,
            Name = project.Name,
            Description = project.Description,
            TrialExpired = project.TrialExpired,
            UserPreviews = Collaborators.Where(c => c.ProjectId == project.Id && !c.IsDeleted).ToList()
        };
    }

    #endregion

    #region Issues

    /// <summary>
    /// The issue fields a change may set, as the wire names them; each change is logged, an empty
    /// and a missing value counting alike.
    /// </summary>
    private static readonly string[] s_issueFields =
    {
        "title", "description", "issueStatus", "issuePriority", "issueType", "dueDate", "startingDate", "source",
        "reviewerId", "assignedCollaboratorIds", "buildings", "floors", "disciplines", "tags", "workPhase",
        "visibility", "allowedCollaboratorGroups", "components", "viewpointIds", "models",
        "linkedDocumentVersionIds", "linkedEmailIds", "parentId"
    };

    public IssueDto Issue(Caller who, string id)
    {
        return Issues.FirstOrDefault(i => i.Id == id && i.ProjectId == who.ProjectId)
            ?? throw new ApiException(404, "No such issue.");
    }

    public List<IssueLogEntryDto> Log(Caller who, string id)
    {
        var issue = Issues.FirstOrDefault(i => i.ProjectId == who.ProjectId && (i.IssueLogId == id || i.Id == id))
            ?? throw new ApiException(404, "No such issue log.");
        return IssueLog.Where(e => e.IssueId == issue.Id).ToList();
    }

    /// <summary>
    /// Answers the issue and the ids of the issues it changed (the issue, and parents it joined).
    /// </summary>
    public (IssueDto Issue, List<string> Changed) CreateIssue(Caller who, IssueDto dto)
    {
        FillLists(dto);
        var now = DateTime.UtcNow;
        dto.Id = NewId();
        dto.ProjectId = who.ProjectId;
        dto.IssueNumber = Issues.Where(i => i.ProjectId == who.ProjectId).Select(i => i.IssueNumber).DefaultIfEmpty().Max() + 1;
        dto.CreationDate = dto.EditDate = now;
        dto.CreateAuthorId = dto.EditAuthorId = who.Collaborator.Id;
        dto.IssueLogId = NewId();
        dto.CommentIds = new List<string>();
        dto.ChildrenIds = new List<string>();
        var changed = MoveToParent(who, dto, null);
        Issues.Add(dto);
        AddLog(who, dto, IssueLogEntryType.Created, null, null, null);
        foreach (string versionId in dto.LinkedDocumentVersionIds)
        {
            AddLog(who, dto, IssueLogEntryType.DocumentLinked, null, null, versionId);
        }

        return (dto, changed);
    }

    public (IssueDto Issue, List<string> Changed) UpdateIssue(Caller who, IssueDto dto)
    {
        var old = Issue(who, dto.Id);
        FillLists(dto);
        dto.ProjectId = old.ProjectId;
        dto.IssueNumber = old.IssueNumber;
        dto.CreationDate = old.CreationDate;
        dto.CreateAuthorId = old.CreateAuthorId;
        dto.IssueLogId = old.IssueLogId;
        dto.CommentIds = old.CommentIds;
        dto.ChildrenIds = old.ChildrenIds;
        dto.EditDate = DateTime.UtcNow;
        dto.EditAuthorId = who.Collaborator.Id;
        var changed = MoveToParent(who, dto, old.ParentId);
        var before = JsonSerializer.SerializeToNode(old, Json.Options);
        var after = JsonSerializer.SerializeToNode(dto, Json.Options);
        foreach (string field in s_issueFields.Where(f => (Raw(before[f]) ?? "") != (Raw(after[f]) ?? "")))
        {
            if (field == "linkedDocumentVersionIds")
            {
                foreach (string versionId in dto.LinkedDocumentVersionIds.Except(old.LinkedDocumentVersionIds))
                {
                    AddLog(who, dto, IssueLogEntryType.DocumentLinked, null, null, versionId);
                }

                continue;
            }

            AddLog(who, dto, IssueLogEntryType.FieldChanged, field, Raw(before[field]), Raw(after[field]));
        }

        Issues[Issues.IndexOf(old)] = dto;
        return (dto, changed);
    }

    public CommentDto AddComment(Caller who, PersistCommentDto dto)
    {
        var issue = Issue(who, dto.IssueId?.Value);
        var comment = new CommentDto
        {
            Id = NewId(),
            IssueId = issue.Id,
            AuthorId = who.Collaborator.Id,
            Text = dto.Text?.Value,
            CreationDate = DateTime.UtcNow
        };
        Comments.Add(comment);
        issue.CommentIds.Add(comment.Id);
        AddLog(who, issue, IssueLogEntryType.CommentAdded, null, null, comment.Id);
        return comment;
    }

    public ViewpointDto AddViewpoint(Caller who, ViewpointDto dto)
    {
        var issue = Issue(who, dto.IssueId);
        dto.Id = NewId();
        dto.ProjectId = who.ProjectId;
        Viewpoints.Add(dto);
        issue.ViewpointIds.Add(dto.Id);
        AddLog(who, issue, IssueLogEntryType.ViewpointAdded, null, null, dto.Id);
        return dto;
    }

    private void AddLog(Caller who, IssueDto issue, IssueLogEntryType type, string property, string oldValue, string newValue)
    {
        IssueLog.Add(new IssueLogEntryDto
        {
            Id = NewId(),
            IssueId = issue.Id,
            UserId = who.Collaborator.Id,
            CreationDate = DateTime.UtcNow,
            EntryType = type,
            PropertyName = property,
            OldValue = oldValue,
            NewValue = newValue
        });
    }

    /// <summary>
    /// Takes the issue out of its old parent's sub tasks and into the new parent's.
    /// </summary>
    private List<string> MoveToParent(Caller who, IssueDto issue, string oldParentId)
    {
        var changed = new List<string> { issue.Id };
        if (issue.ParentId == oldParentId)
        {
            return changed;
        }

        if (issue.ParentId != null)
        {
            var parent = Issue(who, issue.ParentId);
            parent.ChildrenIds.Add(issue.Id);
            changed.Add(parent.Id);
        }

        var oldParent = Issues.FirstOrDefault(i => i.Id == oldParentId);
        if (oldParent != null)
        {
            oldParent.ChildrenIds.Remove(issue.Id);
            changed.Add(oldParent.Id);
        }

        return changed;
    }

    private static void FillLists(IssueDto dto)
    {
        foreach (var property in typeof(IssueDto).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(p => p.PropertyType == typeof(List<string>) && p.GetValue(dto) == null))
        {
            property.SetValue(dto, new List<string>());
        }
    }

    /// <summary>
    /// The raw value of a logged field: ids and texts as they are, dates in ISO form, lists joined
    /// with ",".
    /// </summary>
    private static string Raw(JsonNode node)
    {
        return node switch
        {
            null => null,
            JsonArray array => string.Join(",", array.Select(Raw)),
            JsonValue value when value.GetValueKind() == JsonValueKind.String => value.GetValue<string>(),
            _ => node.ToJsonString()
        };
    }

    #endregion

    #region Saved filters

    public QueryFilterDto SaveFilter(Caller who, PersistsQueryFilterDto dto, bool create)
    {
        var filter = create
            ? new QueryFilterDto { Id = NewId(), ProjectId = who.ProjectId, CreatorId = who.Collaborator.Id }
            : QueryFilters.FirstOrDefault(q => q.Id == dto.Id && q.ProjectId == who.ProjectId)
              ?? throw new ApiException(404, "No such query filter.");
        filter.Type = dto.Type;
        filter.IsPrivate = dto.IsPrivate;
        if (dto.Name != null)
        {
            filter.Name = dto.Name.Value;
        }

        if (dto.UiFilterSettings != null)
        {
            filter.UiFilterSettings = dto.UiFilterSettings.Value;
        }

        if (create)
        {
            QueryFilters.Add(filter);
        }

        return filter;
    }

    #endregion

    #region Folders, documents, models and files

    public SeedFolder Folder(Caller who, string id)
    {
        return Folders.FirstOrDefault(f => f.Id == id && f.ProjectId == who.ProjectId)
            ?? throw new ApiException(404, "No such folder.");
    }

    public FolderDto ToFolderDto(SeedFolder folder, bool descendants)
    {
        return new FolderDto
        {
            Id = folder.Id,
            Name = folder.Name,
            ParentFolderId = folder.ParentFolderId,
            IsTopLevel = folder.ParentFolderId == null,
            ChildFolders = descendants
                ? Folders.Where(f => f.ParentFolderId == folder.Id).Select(f => ToFolderDto(f, true)).ToList()
                : null
        };
    }

    public IEnumerable<DocumentDto> ProjectDocuments(Caller who)
    {
        return Documents.Where(d => Folders.Any(f => f.Id == d.FolderId && f.ProjectId == who.ProjectId));
    }

    public IEnumerable<DocumentVersionDto> ProjectVersions(Caller who)
    {
        return DocumentVersions.Where(v => Folders.Any(f => f.Id == v.FolderId && f.ProjectId == who.ProjectId));
    }

    public DocumentVersionDto Version(Caller who, string id)
    {
        return ProjectVersions(who).FirstOrDefault(v => v.Id == id) ?? throw new ApiException(404, "No such document version.");
    }

    /// <summary>
    /// A file of the open project: of one of its document versions or model files.
    /// </summary>
    public StoredFile File(Caller who, string fileId)
    {
        bool ofProject = ProjectVersions(who).Any(v => v.FileId == fileId)
            || Models.Any(m => m.ProjectId == who.ProjectId && m.Files.Any(f => f.FileId == fileId));
        return (ofProject ? Files.FirstOrDefault(f => f.Id == fileId) : null) ?? throw new ApiException(404, "No such file.");
    }

    private DocumentDto SameNamed(string folderId, string fileName)
    {
        return Documents.FirstOrDefault(d => d.FolderId == folderId && string.Equals(d.Name, fileName, StringComparison.OrdinalIgnoreCase));
    }

    public DocumentUploadPrecheckResultDto Check(Caller who, string folderId, IEnumerable<string> fileNames)
    {
        var folder = Folder(who, folderId);
        var answer = new DocumentUploadPrecheckResultDto();
        foreach (string fileName in fileNames)
        {
            var document = SameNamed(folder.Id, fileName);
            int version = DocumentVersions.Count(v => v.DocumentId == document?.Id) + 1;
            var result = new DocumentUploadPrecheckResultDto.Result { FileName = fileName, PredictedVersion = version, Success = true };
            if (folder.NamingScheme != null)
            {
                var scheme = CheckName(folder.NamingScheme, Path.GetFileNameWithoutExtension(fileName));
                scheme.PredictedVersion = version;
                result.NamingSchemeResults.Add(scheme);
                result.Success = scheme.Success;
                result.PredictedNamingScheme = scheme.Success ? scheme.NamingSchemeName : null;
            }

            answer.PrecheckResults.Add(result);
        }

        answer.AllSuccess = answer.PrecheckResults.All(r => r.Success);
        return answer;
    }

    /// <summary>
    /// The first failing group gives its position and length in the name; a missing group is at
    /// the name's end with length 0.
    /// </summary>
    private static DocumentUploadPrecheckResultDto.NamingSchemeResult CheckName(NamingScheme scheme, string cleanName)
    {
        var result = new DocumentUploadPrecheckResultDto.NamingSchemeResult
        {
            NamingSchemeName = scheme.Name,
            CleanFileName = cleanName,
            Success = true
        };
        string[] parts = cleanName.Split(scheme.Separator, scheme.Groups.Count);
        int position = 0;
        for (int i = 0; i < scheme.Groups.Count; i++)
        {
            var group = scheme.Groups[i];
            string part = i < parts.Length ? parts[i] : null;
            bool ok = part != null && (group.Values != null ? group.Values.Contains(part) : Regex.IsMatch(part, group.Pattern));
            if (!ok)
            {
                result.Success = false;
                result.ErrorType = "NamingSchemaValidationFailed";
                result.FailedGroupName = group.Name;
                result.ErrorPosition = part == null ? cleanName.Length : position;
                result.ErrorLength = part?.Length ?? 0;
                return result;
            }

            position += part.Length + scheme.Separator.Length;
        }

        return result;
    }

    /// <summary>
    /// A new version of the same-named document in the folder, else a new document.
    /// </summary>
    public DocumentVersionDto Upload(Caller who, string folderId, string fileName, byte[] data)
    {
        var folder = Folder(who, folderId);
        var document = SameNamed(folder.Id, fileName);
        if (document == null)
        {
            document = new DocumentDto { Id = NewId(), Name = fileName, NormalizedName = fileName.ToLowerInvariant(), FolderId = folder.Id };
            Documents.Add(document);
        }

        var file = new StoredFile { Id = NewId(), Name = fileName, Data = data };
        Files.Add(file);
        var version = new DocumentVersionDto
        {
            Id = NewId(),
            DocumentId = document.Id,
            FolderId = folder.Id,
            Name = fileName,
            VersionNumber = DocumentVersions.Count(v => v.DocumentId == document.Id) + 1,
            CreationDate = DateTime.UtcNow,
            FileId = file.Id
        };
        DocumentVersions.Add(version);
        return version;
    }

    /// <summary>
    /// The version's file becomes the newest file of the model with those labels.
    /// </summary>
    public (DocumentVersionDto Version, ModelFilePreviewDto File) Import(Caller who, PersistDocumentVersionDto dto)
    {
        var version = Version(who, dto.Id);
        foreach (var (id, type) in new[] { (dto.Discipline, LabelType.Discipline), (dto.Building, LabelType.Building), (dto.Floor, LabelType.Floor) })
        {
            if (!Labels.Any(l => l.Id == id && l.LabelType == type && l.ProjectId == who.ProjectId))
            {
                throw new ApiException(400, $"No {type} label \"{id}\" in the project.");
            }
        }

        var model = Models.FirstOrDefault(m => m.ProjectId == who.ProjectId && m.Files[0].IsSameKind(dto.Discipline, dto.Building, dto.Floor));
        if (model == null)
        {
            model = new Model { Id = NewId(), ProjectId = who.ProjectId };
            Models.Add(model);
        }

        var file = new ModelFilePreviewDto
        {
            Id = NewId(),
            Name = Path.GetFileNameWithoutExtension(version.Name),
            FileId = version.FileId,
            FileName = version.Name,
            Version = model.Files.Count + 1,
            CreationDate = DateTime.UtcNow,
            AuthorId = who.Collaborator.Id,
            Discipline = dto.Discipline,
            Building = dto.Building,
            Floor = dto.Floor
        };
        model.Files.Add(file);
        return (version, file);
    }

    #endregion
}
