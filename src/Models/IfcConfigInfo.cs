/*
 * Names an IFC export configuration and says whether it also exports linked files.
 */
namespace Cyritor.Models;
public class IfcConfigInfo
{
    public string Name { get; set; }

    public bool ExportLinkedFiles { get; set; }
}
