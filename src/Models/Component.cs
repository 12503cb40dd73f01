/*
 * Identifies a model component by its IFC GUID. Equals and GetHashCode compare only that GUID,
 * ignoring case, so sets keep one entry per GUID, and the display text prefers Name.
 */
using System;

namespace Cyritor.Models;
public class Component
{
    public string Name { get; set; }

    public string IfcGuid { get; set; }

    public override string ToString()
    {
        return Name ?? IfcGuid;
    }

    public override bool Equals(object obj)
    {
        var other = obj as Component;
        if (other is null)
        {
            return false;
        }
        return string.Equals(IfcGuid, other.IfcGuid, StringComparison.InvariantCultureIgnoreCase);
    }

    public override int GetHashCode()
    {
        // A null GUID is hashed as the empty string, which stays consistent with Equals, where two
        // null GUIDs compare equal.
        return HashCode.Combine(StringComparer.InvariantCultureIgnoreCase.GetHashCode(IfcGuid ?? string.Empty));
    }
}
