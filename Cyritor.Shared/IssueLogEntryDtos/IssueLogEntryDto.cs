using System;

namespace Cyritor.Shared.IssueLogEntryDtos;

/// <summary>
/// Kind of change one issue log entry records.
/// </summary>
public enum IssueLogEntryType
{
    Created,
    FieldChanged,
    CommentAdded,
    ViewpointAdded,
    DocumentLinked
}

/// <summary>
/// One entry of an issue's log. For FieldChanged, PropertyName names the issue field as the wire
/// writes it (for example "issueStatus", "dueDate", "assignedCollaboratorIds") and OldValue and
/// NewValue hold the raw values: ids for labels and users, ISO dates, lists joined with ",".
/// </summary>
public class IssueLogEntryDto
{
    public string Id { get; set; }

    public string IssueId { get; set; }

    public string UserId { get; set; }

    public DateTime CreationDate { get; set; }

    public IssueLogEntryType EntryType { get; set; }

    public string PropertyName { get; set; }

    public string OldValue { get; set; }

    public string NewValue { get; set; }
}
