/*
 * Holds a document's id, name, version number and optional creation date.
 */
using System;

namespace Cyritor.Models;
public class DocData
{
    public string Id { get; set; }

    public string Name { get; set; }

    public int VersionNumber { get; set; }

    public DateTime? CreationDate { get; set; }
}
