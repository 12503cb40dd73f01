/*
 * Carries issue filter criteria: optional from/to pairs for creation, due, start and edit dates,
 * single-value fields for priority, source, type, building, floor, discipline, work stage, tag,
 * owner and four collaborator roles, plus a status list and a keyword.
 */
using System;
using System.Collections.Generic;
using Cyritor.Shared;
using Cyritor.Shared.Descriptors;

namespace Cyritor.Models;
public class FilterData
{
    public DateTime? CreatedFrom { get; set; }

    public DateTime? CreatedTo { get; set; }

    public DateTime? DueDateFrom { get; set; }

    public DateTime? DueDateTo { get; set; }

    public DateTime? StartDateFrom { get; set; }

    public DateTime? StartDateTo { get; set; }

    public DateTime? EditDateFrom { get; set; }

    public DateTime? EditDateTo { get; set; }

    public string Priority { get; set; }

    public string Source { get; set; }

    public string Type { get; set; }


    public LabelDto Building { get; set; }

    public LabelDto Floor { get; set; }

    public LabelDto Discipline { get; set; }

    public string WorkStage { get; set; }

    public string Tag { get; set; }

    public string Owner { get; set; }

    /// <summary>
    /// Status and Keyword start as an empty list and an empty string, not null, while the other
    /// criteria start unset.
    /// </summary>
    public List<string> Status { get; set; } = new List<string>();

    public CollaboratorDto Assigner { get; set; }

    public CollaboratorDto Reviewer { get; set; }

    public CollaboratorDto Creator { get; set; }

    public CollaboratorDto Editor { get; set; }

    public string Keyword { get; set; } = string.Empty;
}
