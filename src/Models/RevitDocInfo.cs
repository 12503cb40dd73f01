/*
 * Holds a Revit document's name and whether it is a project.
 */
namespace Cyritor.Models;

public class RevitDocInfo
{
    public string Name { get; set; }

    public bool IsProject { get; set; }
}
