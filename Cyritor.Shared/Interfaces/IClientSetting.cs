namespace Cyritor.Shared.Interfaces;

/// <summary>
/// Where the client keeps its files.
/// </summary>
public interface IClientSetting
{
    string AppPath { get; }

    string CacheFolder { get; }

    string CacheVersion { get; }

    string CacheVersionFileName { get; }
}

/// <summary>
/// Where the client finds the service.
/// </summary>
public interface IClientConfiguration
{
    string ApiUrl { get; }

    string SyncUrl { get; }
}
