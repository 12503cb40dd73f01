/*
 * Describes saved issue filters as the service exchanges them. Each QueryFilterDto names its
 * project, its creator, a type and whether it is private, and wraps a FilterSettingsDto. That
 * settings object holds an IssueFilterSettingsDto of date ranges and label, user and issue id
 * criteria.
 */
using System;
using System.Collections.Generic;

namespace Cyritor.Shared.Filters;

public class IssueFilterSettingsDto
{
    /// <summary>
    /// Each date criterion comes as a nullable After and Before pair, so either end of a range can
    /// be left unset.
    /// </summary>
    public DateTime? CreationDateAfter { get; set; }

    public DateTime? CreationDateBefore { get; set; }

    public DateTime? DueDateAfter { get; set; }

    public DateTime? DueDateBefore { get; set; }

    public DateTime? StartDateAfter { get; set; }

    public DateTime? StartDateBefore { get; set; }

    public DateTime? EditDateAfter { get; set; }

    public DateTime? EditDateBefore { get; set; }

    /// <summary>
    /// Statuses, buildings, floors, disciplines, tags, assignees and issue ids take lists of ids.
    /// Priority, source, type, work phase, reviewer and authors take one value each.
    /// </summary>
    public IReadOnlyList<string> StatusIds { get; set; }

    public string PriorityId { get; set; }

    public string Source { get; set; }

    public string TypeId { get; set; }

    public IReadOnlyList<string> BuildingMetaDataIds { get; set; }

    public IReadOnlyList<string> FloorMetaDataIds { get; set; }

    public IReadOnlyList<string> DisciplineMetaDataIds { get; set; }

    public string WorkPhaseId { get; set; }

    public IReadOnlyList<string> TagIds { get; set; }

    public IReadOnlyList<string> AssignedCollaboratorIds { get; set; }

    public string ReviewerId { get; set; }

    public string CreateAuthorId { get; set; }

    public string EditAuthorId { get; set; }

    public IReadOnlyList<string> Ids { get; set; }
}

public class FilterSettingsDto
{
    public IssueFilterSettingsDto IssueFilter { get; set; }
}

public enum QueryFilterType
{
    Issue,
    Document
}

/// <summary>
/// A saved filter of the project.
/// </summary>
public class QueryFilterDto
{
    public string Id { get; set; }

    public string ProjectId { get; set; }

    public string CreatorId { get; set; }

    public string Name { get; set; }

    public QueryFilterType Type { get; set; }

    public bool IsPrivate { get; set; }

    /// <summary>
    /// A change to these settings is sent back through PersistsQueryFilterDto.UiFilterSettings,
    /// wrapped in a PropertyUpdate.
    /// </summary>
    public FilterSettingsDto UiFilterSettings { get; set; }
}
