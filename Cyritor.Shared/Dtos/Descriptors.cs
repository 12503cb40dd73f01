using System.Collections.Generic;
using System.ComponentModel;
using client_dtos.Dtos;

namespace Cyritor.Shared.Descriptors;

/// <summary>
/// A label of the project: status, priority, type, tag, work phase, discipline, building or floor.
/// Equal to another with the same values, so a new "All" label finds its place in a list.
/// </summary>
public record LabelDto
{
    public string Id { get; set; }

    public string ProjectId { get; set; }

    public LabelType LabelType { get; set; }

    public string Name { get; set; }

    public string Abbreviation { get; set; }

    public string Color { get; set; }

    public int Order { get; set; }

    public bool IsDefault { get; set; }

    public DefaultLabelKind? DefaultLabelKind { get; set; }
}

public class CollaboratorGroupDto : INotifyPropertyChanged
{
    private bool m_isSelected;

    public event PropertyChangedEventHandler PropertyChanged;

    public string Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Client side only: whether the group is checked in the issue editor.
    /// </summary>
    public bool IsSelected
    {
        get => m_isSelected;
        set
        {
            m_isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}

public enum CameraType
{
    Perspective,
    Orthogonal
}

public class VectorD3
{
    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }
}

public class SectionDto
{
    public VectorD3 Location { get; set; }

    public VectorD3 Direction { get; set; }
}

/// <summary>
/// Which components a viewpoint shows, hides or colours.
/// </summary>
public class VisualStatesContainer
{
    public List<string> Visible { get; set; } = new();

    public List<string> Hidden { get; set; } = new();

    public List<string> Selected { get; set; } = new();
}
