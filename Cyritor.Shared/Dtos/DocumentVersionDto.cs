/*
 * Carries one stored version of a document: its folder, its version number, when it was created
 * and the file it points to.
 */
using System;

namespace Cyritor.Shared.DocumentVersion;

public class DocumentVersionDto
{
    public string Id { get; set; }

    public string DocumentId { get; set; }

    public string FolderId { get; set; }

    public string Name { get; set; }

    public int VersionNumber { get; set; }

    public DateTime CreationDate { get; set; }

    public string FileId { get; set; }
}
