/*
 * Describes a named property set that maps IFC properties, each with a type, onto Revit
 * properties, along with an association kind and the IFC elements it lists.
 */
using System.Collections.Generic;

namespace Cyritor.Models;

public class PropertyMap
{
    public string IFCProperty { get; set; }
    public string Type { get; set; }
    public string RevitProperty { get; set; }
}

public class CustomPropertySet
{
    public string PropertySetName { get; set; }

    public AssociatedKind Kind { get; set; }

    public string[] IfcElements { get; set; }

    /// <summary>
    /// Starts as an empty list, so maps can be added without a null check.
    /// </summary>
    public List<PropertyMap> Properties { get; set; } = new List<PropertyMap>();
}
