/*
 * Import outcome codes; NoError is first, so it is the default value.
 */
namespace Cyritor.Models;

public enum ImportError
{
    NoError,
    NoElement,
    NoValue,
    NotMatched,
    NotRecog,
    IsReadOnly
}
