/*
 * Records one export as a name, a version number and an export date.
 */
using System;

namespace Cyritor.Models;

public class ExportHistory
{
    public string Name { get; set; }

    public int Version { get; set; }

    public DateTime ExportedDate { get; set; }
}
