/*
 * Represents a folder tree node with an id, a name and child folders of the same shape.
 */
using System.Collections.Generic;

namespace Cyritor.Models;
public class FolderData
{
    public string Id { get; set; }

    public string Name { get; set; }

    public List<FolderData> Children { get; set; }
}
