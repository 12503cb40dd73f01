/*
 * Instance or Type, telling which of the two an item is associated with.
 */
namespace Cyritor.Models;

public enum AssociatedKind
{
    Instance,
    Type
}
