/*
 * Describes one property met during an import, with its error, IFC global id, property set, Revit
 * family, type and element names, and value. The list of Revit property names always starts with a
 * localized entry for setting a new property, and NewPropertyName is the only property that raises
 * change notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Cyritor.ViewModels;

namespace Cyritor.Models;
public class ImportProcessResult : INotifyPropertyChanged
{
    public ImportError Error { get; set; }
    public string GlobalId { get; set; }
    public string PropertySetName { get; set; }
    public string PropertyName { get; set; }
    public PropertyType PropertyType { get; set; }
    public string RevitFamilyName { get; set; }
    public string RevitTypeName { get; set; }
    public string RevitElementName { get; set; }

    public List<string> RevitPropertyNames { get; set; }

    public string Value { get; set; }

    public bool IsNew { get; set; }

    private string m_newPropertyName;

    public string NewPropertyName
    {
        get => m_newPropertyName;
        set
        {
            m_newPropertyName = value;
            // Other properties raise no notification, so bound views only refresh for this one.
            OnPropertyChanged(nameof(NewPropertyName));
        }
    }

    public ImportProcessResult()
    {
        RevitPropertyNames = new List<string>();
        // The text comes from the view model's shared language resource at construction, so that
        // resource must be loaded before any instance is created.
        var info = CyritorViewModel.LanguageResource["SetNewProp"] as string;
        RevitPropertyNames.Add(info);
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string propertyName)
    {
        // Copying the handler first keeps an unsubscribe between the null check and the call from
        // causing a failure.
        var handler = PropertyChanged;
        handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
