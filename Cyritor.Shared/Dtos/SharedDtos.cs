/*
 * Defines the user, collaborator, project, role, model-file, comment, email, process and document
 * payloads. A user belongs to projects through ProjectIds, and inside a project appears as a
 * CollaboratorDto that carries its role id. The actions that role may take arrive as a
 * CollaboratorRoleDefinitionDto listing RoleAction entries. RevisionDto points to a model entry's
 * file, and IsSameKind matches a file against discipline, building and floor ids. The upload
 * precheck answer nests one Result per file name and, inside each, one NamingSchemeResult per
 * naming scheme.
 */
using System;
using System.Collections.Generic;

namespace Cyritor.Shared;

public class UserDto
{
    public string Id { get; set; }

    public string Email { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public List<string> ProjectIds { get; set; } = new();
}

public class CollaboratorDto
{
    public string Id { get; set; }

    /// <summary>
    /// Links the collaborator to its UserDto; Id is the collaborator's own id.
    /// </summary>
    public string UserId { get; set; }

    public string ProjectId { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string DisplayName { get; set; }

    public string Email { get; set; }

    public string RoleId { get; set; }

    public bool IsDeleted { get; set; }
}

public class ProjectDto
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public bool TrialExpired { get; set; }

    /// <summary>
    /// Each preview is a CollaboratorDto, so it carries a per-project role and display name rather
    /// than only user data.
    /// </summary>
    public List<CollaboratorDto> UserPreviews { get; set; } = new();
}

public enum RoleAction
{
    CreateIssue,
    EditIssue,
    EditIssueAuthor,
    EditIssueAssigned,
    EditIssueReviewer,
    EditIssueClosed,
    EditIssueStatusAuthor,
    EditIssueStatusAssigned,
    EditIssueStatusReviewer,
    EditIssueStatusClosed,
    EditIssueStatusToClose,
    CommentIssue
}

public class RoleActionDto
{
    public RoleAction Action { get; set; }

    /// <summary>
    /// Each action carries an explicit flag, so a role can list an action as denied as well as
    /// allowed.
    /// </summary>
    public bool IsAllowed { get; set; }
}

/// <summary>
/// The actions the current collaborator's role may take in the open project.
/// </summary>
public class CollaboratorRoleDefinitionDto
{
    public string RoleId { get; set; }

    public List<RoleActionDto> Actions { get; set; } = new();
}

public enum IssueVisibility
{
    None,
    Private,
    Restricted,
    Authors,
    Personal
}

public class ModelFilePreviewDto
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string FileId { get; set; }

    public string FileName { get; set; }

    public int Version { get; set; }

    public DateTime CreationDate { get; set; }

    public string AuthorId { get; set; }

    /// <summary>
    /// IsSameKind compares Discipline, Building and Floor with label ids.
    /// </summary>
    public string Discipline { get; set; }

    public string Building { get; set; }

    public string Floor { get; set; }

    /// <summary>
    /// True when discipline, building and floor are the given ids, ignoring case.
    /// </summary>
    public bool IsSameKind(string disciplineId, string buildingId, string floorId)
    {
        // Example: Discipline "ab", Building null and Floor "f1" match ("AB", null, "F1"), because
        // string.Equals treats two nulls as equal. They do not match ("ab", "", "f1"), because
        // null and an empty string differ.
        return string.Equals(Discipline, disciplineId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Building, buildingId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Floor, floorId, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// One model entry of the project; ChangedFile is its newest file.
/// </summary>
public class RevisionDto
{
    public string Id { get; set; }

    public ModelFilePreviewDto ChangedFile { get; set; }
}

public class CommentDto
{
    public string Id { get; set; }

    public string IssueId { get; set; }

    public string AuthorId { get; set; }

    public string Text { get; set; }

    public DateTime CreationDate { get; set; }
}

public class InboxEmailDto
{
    public string Id { get; set; }

    public string From { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }

    public DateTime ReceivedDate { get; set; }
}

public class ProcessDto
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string State { get; set; }
}

public class DocumentDto
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string NormalizedName { get; set; }

    public string FolderId { get; set; }
}

/// <summary>
/// Answer of "document/check": one Result a file name, each with the naming schemes of its folder.
/// </summary>
public class DocumentUploadPrecheckResultDto
{
    public bool AllSuccess { get; set; }

    public List<Result> PrecheckResults { get; set; } = new();

    public class Result
    {
        public string FileName { get; set; }

        public bool Success { get; set; }

        /// <summary>
        /// This is the version the upload is expected to get under PredictedNamingScheme; each
        /// NamingSchemeResult also carries its own PredictedVersion.
        /// </summary>
        public int PredictedVersion { get; set; }

        public string PredictedNamingScheme { get; set; }

        public List<NamingSchemeResult> NamingSchemeResults { get; set; } = new();
    }

    public class NamingSchemeResult
    {
        public string NamingSchemeName { get; set; }

        public bool Success { get; set; }

        public string CleanFileName { get; set; }

        public int PredictedVersion { get; set; }

        public string ErrorType { get; set; }

        public string FailedGroupName { get; set; }

        /// <summary>
        /// These two nullable values give a span within the file name when a failure can be
        /// located; ErrorType and FailedGroupName describe what failed there.
        /// </summary>
        public int? ErrorPosition { get; set; }

        public int? ErrorLength { get; set; }
    }
}
