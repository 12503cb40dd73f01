/*
 * Models an issue with its labels, collaborators, linked models, components and camera viewpoints.
 * The constructor and Clone handle the same fourteen collection properties, so each Issue,
 * including a clone, owns its own instances of those collections.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Cyritor.Shared;
using Cyritor.Shared.Descriptors;

namespace Cyritor.Models;
/// <summary>
/// Clone returns object, as ICloneable requires, so callers cast the result back to Issue.
/// </summary>
public class Issue : ICloneable
{
    public string IssueId { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public DateTime? DueDate { get; set; }

    public LabelDto Status { get; set; }
    public LabelDto Type { get; set; }

    public List<string> AssignedCollaboratorIds { get; set; }

    public string ReviewerId { get; set; }

    /// <summary>
    /// Because Component equality uses the GUID, ignoring case, two components that differ only in
    /// GUID letter case count once here.
    /// </summary>
    public HashSet<Component> Components { get; set; }
    public List<Viewpoint> Viewpoints { get; set; }

    public List<string> ViewpointIds { get; set; }
    public LabelDto Priority { get; set; }

    public DateTime EditTime { get; set; }

    public string ProjectId { get; set; }
    public DateTime CreationTime { get; set; }

    public IReadOnlyList<string> Buildings { get; set; }
    public IReadOnlyList<string> Floors { get; set; }
    public IReadOnlyList<string> Disciplines { get; set; }

    /// <summary>
    /// Ist das Thumbnail eines Issues.
    /// </summary>
    public string Thumbnail { get; set; } = string.Empty;

    public string Source { get; set; }
    public string CreateAuthorId { get; set; }

    /// <summary>
    /// Liste von der DocumentVersionIds von Modellen, die mit dem Issue verknüpft sind.
    /// </summary>
    public List<string> Models { get; set; }
    public List<string> CommentIds { get; set; }
    public IReadOnlyList<LabelDto> BuildingLabels { get; set; }
    public IReadOnlyList<LabelDto> FloorLabels { get; set; }
    public IReadOnlyList<LabelDto> DisciplineLabels { get; set; }
    public IReadOnlyList<string> LinkedDocumentVersionIds { get; set; }
    public string IssueLogId { get; set; }

    public DateTime? StartingDate { get; set; }
    public IReadOnlyList<LabelDto> Tags { get; set; }

    /// <summary>
    /// Der erste Tag eines mehrfach getaggten Issues.
    /// </summary>
    public LabelDto FirstTag { get; set; }
    public string WorkPhaseId { get; set; } = string.Empty;

    public IssueVisibility Visibility { get; set; }

    public IReadOnlyList<string> AllowedCollaboratorGroups { get; set; }

    public string StatusId { get; set; }
    public string PriorityId { get; set; }

    public string TypeId { get; set; }

    public IReadOnlyList<string> LinkedEmailIds { get; set; }

    public string ParentId { get; set; }
    public IReadOnlyList<string> ChildrenIds { get; set; }

    public List<CollaboratorDto> AssignedUsers { get; set; }

    public int IssueNumber { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// CommentIds, LinkedEmailIds, AllowedCollaboratorGroups and ChildrenIds are not created here
    /// and stay null until assigned.
    /// </summary>
    public Issue()
    {
        AssignedCollaboratorIds = new List<string>();
        Components = new HashSet<Component>();
        Viewpoints = new List<Viewpoint>();
        ViewpointIds = new List<string>();
        DisciplineLabels = new List<LabelDto>();
        FloorLabels = new List<LabelDto>();
        BuildingLabels = new List<LabelDto>();
        Disciplines = new List<string>();
        Buildings = new List<string>();
        Floors = new List<string>();
        Models = new List<string>();
        LinkedDocumentVersionIds = new List<string>();
        Tags = new List<LabelDto>();
        AssignedUsers = new List<CollaboratorDto>();
    }

    public object Clone()
    {
        // MemberwiseClone copies every property value, so until the lines below replace them, the
        // copy's collections are the same instances as the original's.
        var issue = MemberwiseClone() as Issue;
        // Each copy constructor rejects null, so Clone throws if any of these fourteen collections
        // was set to null. The four collections left out stay shared by reference with the
        // original.
        issue.AssignedCollaboratorIds = new List<string>(AssignedCollaboratorIds);
        // The new set uses the default comparer, which calls Component.Equals, so entries that are
        // duplicates by GUID stay merged.
        issue.Components = new HashSet<Component>(Components);
        issue.ViewpointIds = new List<string>(ViewpointIds);
        // Only the list is new; the Viewpoint objects inside are the same instances, so changing
        // one on the copy, such as setting Delete, also changes the original.
        issue.Viewpoints = new List<Viewpoint>(Viewpoints);
        issue.Disciplines = new List<string>(Disciplines);
        issue.Buildings = new List<string>(Buildings);
        issue.Floors = new List<string>(Floors);
        issue.DisciplineLabels = new List<LabelDto>(DisciplineLabels);
        issue.BuildingLabels = new List<LabelDto>(BuildingLabels);
        issue.FloorLabels = new List<LabelDto>(FloorLabels);
        issue.Models = new List<string>(Models);
        issue.LinkedDocumentVersionIds = new List<string>(LinkedDocumentVersionIds);
        issue.Tags = new List<LabelDto>(Tags);
        issue.AssignedUsers = new List<CollaboratorDto>(AssignedUsers);
        return issue;
    }
}

/// <summary>
/// One saved camera view with its position, orientation, camera factor and type, snapshot, visual
/// states and sections.
/// </summary>
public class Viewpoint
{
    public string ViewpointId { get; set; }

    public string CreatingTool { get; set; }

    /// <summary>
    /// The position uses VectorD3, while the up and direction vectors use System.Numerics.Vector3,
    /// which stores single-precision floats.
    /// </summary>
    public VectorD3 CameraViewpoint { get; set; }

    public Vector3 CameraUpVector { get; set; }

    public Vector3 CameraDirection { get; set; }

    public double CameraFactor { get; set; }

    public CameraType CameraType { get; set; }

    public string SnapShot { get; set; }

    /// <summary>
    /// Gibt an, ob der Viewpoint gelöscht werden soll
    /// </summary>
    public bool Delete { get; set; }

    /// <summary>
    /// Gibt die umgebenden visuellen Zustände des Oberflächenmodells 
    /// (siehe <see cref="VisualStatesContainer"/>) dieses Viewpoints an.
    /// </summary>
    public VisualStatesContainer VisualStates { get; set; }

    /// <summary>
    /// Gibt an, ob im Viewer visuelle Zustände angewandt werden.
    /// </summary>
    public bool Visibility { get; set; }

    /// <summary>
    /// Unlike the Issue collections, Sections has no initializer and stays null until it is set.
    /// </summary>
    public List<SectionDto> Sections { get; set; }
}
