namespace client_dtos.Dtos;

public enum LabelType
{
    Status,
    Priority,
    Type,
    Tag,
    WorkPhase,
    Discipline,
    Building,
    Floor
}

/// <summary>
/// Marks the label that the service creates by default for a kind.
/// </summary>
public enum DefaultLabelKind
{
    ToDo,
    InProgress,
    Done,
    Low,
    Medium,
    High,
    Issue,
    Task
}
