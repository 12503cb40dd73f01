/*
 * Enumerates the change operations and the kinds of data that sync summaries report changes for.
 */
namespace Cyritor.Shared.Enums.Sync;

public enum OperationType
{
    Create,
    Update,
    Delete
}

public enum DataType
{
    Project,
    Issue,
    Comment,
    Viewpoint,
    Marker,
    ModelFile,
    Document,
    Folder,
    Tag,
    Process
}
