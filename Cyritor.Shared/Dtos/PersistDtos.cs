using Cyritor.Shared.Filters;

namespace Cyritor.Shared.PersistDto;

/// <summary>
/// A field of a create or change request; a null PropertyUpdate leaves the field as it is.
/// </summary>
public class PropertyUpdate<T>
{
    public T Value { get; set; }
}

public class PersistCommentDto
{
    public PropertyUpdate<string> IssueId { get; set; }

    public PropertyUpdate<string> Text { get; set; }
}

/// <summary>
/// Sets the labels of an uploaded document version and imports it as a model.
/// </summary>
public class PersistDocumentVersionDto
{
    public string Id { get; set; }

    public string Discipline { get; set; }

    public string Building { get; set; }

    public string Floor { get; set; }
}

public class PersistsQueryFilterDto
{
    public string Id { get; set; }

    public string ProjectId { get; set; }

    public QueryFilterType Type { get; set; }

    public bool IsPrivate { get; set; }

    public PropertyUpdate<string> Name { get; set; }

    public PropertyUpdate<FilterSettingsDto> UiFilterSettings { get; set; }
}
