using System.Collections.Generic;
using Cyritor.Shared.Enums.Sync;

namespace Cyritor.Shared.Sync;

/// <summary>
/// What changed in one project since the last notice, by kind of data.
/// </summary>
public class ProjectSyncLogSummaryDto
{
    public string ProjectId { get; set; }

    public bool IsProjectDeleted { get; set; }

    public List<DataSummaryEntry> DataSummaryEntries { get; set; } = new();
}

public class DataSummaryEntry
{
    public DataType DataType { get; set; }

    public List<string> AddedIds { get; set; } = new();

    public List<string> UpdatedIds { get; set; } = new();

    public List<string> DeletedIds { get; set; } = new();
}

public class UserChangedDto
{
    public string UserId { get; set; }
}
