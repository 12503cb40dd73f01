/*
 * Holds one checkable option, with its display name and id, for selection lists.
 */
using Cyritor.Commands;
using System.Windows;

namespace Cyritor.ViewModels;

public class CheckItem
{
    public string Name { get; set; }
    public string Id { get; set; }
    public bool Checked { get; set; }
}
