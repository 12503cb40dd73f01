/*
 * Holds the issue, viewpoint, sign-in and project-session payloads. An issue points to its labels,
 * users, comments, viewpoints and document versions by id strings. Comments, viewpoints and
 * document versions can be fetched by those ids through IApiService.GetListByIdsAsync. Signing in
 * is a two-step exchange: a TokenDto either carries the token or asks for a one-time code, which
 * the next LoginDto then supplies.
 */
using System;
using System.Collections.Generic;
using Cyritor.Shared.Descriptors;

namespace Cyritor.Shared;

/// <summary>
/// An issue as the service stores it: labels, users and tags by id, components by IFC GUID.
/// </summary>
public class IssueDto
{
    public string Id { get; set; }

    public string ProjectId { get; set; }

    public int IssueNumber { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Like IssuePriority and IssueType, this holds a label id rather than the label's name.
    /// </summary>
    public string IssueStatus { get; set; }

    public string IssuePriority { get; set; }

    public string IssueType { get; set; }

    public DateTime CreationDate { get; set; }

    public DateTime EditDate { get; set; }

    public DateTime? DueDate { get; set; }

    public DateTime? StartingDate { get; set; }

    public string Source { get; set; }

    public string CreateAuthorId { get; set; }

    public string EditAuthorId { get; set; }

    public string ReviewerId { get; set; }

    /// <summary>
    /// The list fields start out empty, so an issue built in code, or read from JSON that leaves
    /// out the field, has no null list.
    /// </summary>
    public List<string> AssignedCollaboratorIds { get; set; } = new();

    public List<string> Buildings { get; set; } = new();

    public List<string> Floors { get; set; } = new();

    public List<string> Disciplines { get; set; } = new();

    public List<string> Tags { get; set; } = new();

    public string WorkPhase { get; set; }

    public IssueVisibility Visibility { get; set; }

    public List<string> AllowedCollaboratorGroups { get; set; } = new();

    public List<string> Components { get; set; } = new();

    public List<string> ViewpointIds { get; set; } = new();

    public List<string> CommentIds { get; set; } = new();

    public List<string> Models { get; set; } = new();

    public List<string> LinkedDocumentVersionIds { get; set; } = new();

    public List<string> LinkedEmailIds { get; set; } = new();

    public string ParentId { get; set; }

    public List<string> ChildrenIds { get; set; } = new();

    public string IssueLogId { get; set; }
}

/// <summary>
/// A viewpoint of an issue; Snapshot is the PNG image itself.
/// </summary>
public class ViewpointDto
{
    public string Id { get; set; }

    public string IssueId { get; set; }

    public string ProjectId { get; set; }

    public string CreatingTool { get; set; }

    public VectorD3 CameraViewpoint { get; set; }

    public VectorD3 CameraUpVector { get; set; }

    public VectorD3 CameraDirection { get; set; }

    public double CameraFactor { get; set; }

    public CameraType CameraType { get; set; }

    /// <summary>
    /// System.Text.Json writes a byte array as a base64 string, so the image travels as text inside
    /// the JSON.
    /// </summary>
    public byte[] Snapshot { get; set; }

    public VisualStatesContainer VisualStates { get; set; }

    public bool Visibility { get; set; }

    /// <summary>
    /// Unlike the issue's lists, Sections and VisualStates have no initializer and can be null.
    /// </summary>
    public List<SectionDto> Sections { get; set; }
}

public class LoginDto
{
    public string Email { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// Left null on a first attempt and set after a TokenDto came back with OneTimeCodeRequired.
    /// </summary>
    public string OneTimeCode { get; set; }
}

/// <summary>
/// Answer of a sign-in: the token, or OneTimeCodeRequired when the user must give a code first.
/// </summary>
public class TokenDto
{
    public string Token { get; set; }

    public DateTime ExpiresAt { get; set; }

    public bool OneTimeCodeRequired { get; set; }
}

public class ProjectSessionDto
{
    /// <summary>
    /// BaseApiService.LoginProjectAsync keeps this value and sends it as the X-Project-Session
    /// header until a project logout or a token change.
    /// </summary>
    public string SessionToken { get; set; }
}
