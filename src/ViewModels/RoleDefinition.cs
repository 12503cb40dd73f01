/*
 * Wraps a collaborator role with a selection flag that raises PropertyChanged whenever it is set,
 * even to the same value. Role itself raises no notification.
 */
using System.ComponentModel;
using System.Windows;
using Cyritor.Commands;
using Cyritor.Shared;

namespace Cyritor.ViewModels;

public class RoleDefinition : INotifyPropertyChanged
{
    private bool m_isSelected;

    public CollaboratorRoleDefinitionDto Role { get; set; }

    public bool IsSelected
    {
        get { return m_isSelected; }
        set
        {
            m_isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
