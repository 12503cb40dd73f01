/*
 * Describes one folder in a tree: ParentFolderId links it upward and ChildFolders nests the
 * folders below it.
 */
using System.Collections.Generic;

namespace Cyritor.Shared.Folder;

public class FolderDto
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string ParentFolderId { get; set; }

    public bool IsTopLevel { get; set; }

    public List<FolderDto> ChildFolders { get; set; }
}
