/*
 * Kinds of property value, with None as the zero default.
 */
namespace Cyritor.Models;

public enum PropertyType
{
    None,
    Integer,
    Double,
    Text,
    Element
}
