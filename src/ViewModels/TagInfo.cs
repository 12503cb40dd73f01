/*
 * Pairs a tag label with a checked flag for a selection list.
 */
using Cyritor.Commands;
using Cyritor.Shared.Descriptors;
using System.Windows;

namespace Cyritor.ViewModels;

public class TagInfo
{
    public LabelDto Tag { get; set; }
    public bool Checked { get; set; }
}
