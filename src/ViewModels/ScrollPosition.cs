/*
 * None, Top or Bottom, with None as the zero default.
 */
namespace Cyritor.ViewModels;

public enum ScrollPosition
{
    None,
    Top,
    Bottom
}
