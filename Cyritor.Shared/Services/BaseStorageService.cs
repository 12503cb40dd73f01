/*
 * Holds byte arrays by key in one in-memory dictionary and persists it as cache.dat in the current
 * scope folder: the host folder before sign-in, then the user folder, then a project folder inside
 * it. Each scope change through Open flushes pending entries into the old folder's file and loads
 * the new folder's file, or starts empty. Store only marks the dictionary dirty; the timer calls
 * Flush every five seconds, and Flush writes only when something changed. m_lock guards the
 * dictionary, the dirty flag and StorageFolder between the timer thread and callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Cyritor.Shared.Interfaces;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Shared.Interfaces.Wrapper;

namespace Cyritor.Shared.Services;

/// <summary>
/// Keeps the service's answers for the signed-in user and the open project under
/// AppPath/CacheFolder/&lt;service host&gt;, one MessagePack file a scope, written by a timer. The
/// whole cache is thrown away when its version file does not hold CacheVersion.
/// </summary>
public class BaseStorageService : IStorageService
{
    private const string CACHE_FILE = "cache.dat";
    private static readonly TimeSpan s_flushPeriod = TimeSpan.FromSeconds(5);

    private readonly IFileWrapper m_fileWrapper;
    private readonly IDirectoryWrapper m_directoryWrapper;
    private readonly IMessagePackSerializerWrapper m_serializer;
    private readonly IDisposable m_timer;
    private readonly string m_root;
    private readonly object m_lock = new();

    private string m_userFolder;
    private Dictionary<string, byte[]> m_entries = new();
    private bool m_isDirty;

    public string StorageFolder { get; private set; }

    public BaseStorageService(IClientSetting setting, IClientConfiguration configuration, IFileWrapper fileWrapper,
        ITimerFactory timerFactory, IDirectoryWrapper directoryWrapper, IMessagePackSerializerWrapper serializer)
    {
        m_fileWrapper = fileWrapper;
        m_directoryWrapper = directoryWrapper;
        m_serializer = serializer;
        // Only the host of ApiUrl is used, without port or path. Trailing separators are trimmed
        // from CacheFolder, so "Cache/" and "Cache" give the same root.
        m_root = Path.Combine(setting.AppPath, setting.CacheFolder.TrimEnd('\\', '/'), new Uri(configuration.ApiUrl).Host);
        string versionFile = Path.Combine(m_root, setting.CacheVersionFileName);
        // A missing or different version deletes the whole tree, every user and project included,
        // before the new version is written.
        if (!m_fileWrapper.Exists(versionFile) || m_fileWrapper.ReadAllText(versionFile) != setting.CacheVersion)
        {
            if (m_directoryWrapper.Exists(m_root))
            {
                m_directoryWrapper.Delete(m_root, true);
            }

            m_directoryWrapper.CreateDirectory(m_root);
            m_fileWrapper.WriteAllText(versionFile, setting.CacheVersion);
        }

        StorageFolder = m_root;
        // Ticks before any Store find nothing dirty and write nothing.
        m_timer = timerFactory.Create(Flush, s_flushPeriod);
    }

    public Task OnLoginAsync(string userId)
    {
        m_userFolder = Path.Combine(m_root, userId);
        Open(m_userFolder);
        return Task.CompletedTask;
    }

    public Task OnProjectChangedAsync(string projectId)
    {
        // Project folders sit inside the user folder, so OnLoginAsync must run first; while
        // m_userFolder is still null, Path.Combine throws ArgumentNullException.
        Open(Path.Combine(m_userFolder, projectId));
        return Task.CompletedTask;
    }

    public void Store(string key, byte[] content)
    {
        lock (m_lock)
        {
            // The array is kept as passed, so changing it afterwards changes the cached content
            // too.
            m_entries[key] = content;
            m_isDirty = true;
        }
    }

    public bool TryGet(string key, out byte[] content)
    {
        lock (m_lock)
        {
            return m_entries.TryGetValue(key, out content);
        }
    }

    /// <summary>
    /// Writes what changed since the last write into the current scope's file.
    /// </summary>
    public void Flush()
    {
        lock (m_lock)
        {
            if (!m_isDirty)
            {
                return;
            }

            m_fileWrapper.WriteAllBytes(Path.Combine(StorageFolder, CACHE_FILE), m_serializer.Serialize(m_entries));
            // Cleared only after the write succeeds; a failing write keeps the flag set, and the
            // next tick tries again.
            m_isDirty = false;
        }
    }

    private void Open(string folder)
    {
        // Flushing before StorageFolder changes puts the pending entries into the old scope's file
        // rather than the new one.
        Flush();
        lock (m_lock)
        {
            StorageFolder = folder;
            m_directoryWrapper.CreateDirectory(folder);
            string file = Path.Combine(folder, CACHE_FILE);
            // The dictionary is replaced whole, so the new scope holds only what its own file
            // held.
            m_entries = m_fileWrapper.Exists(file)
                ? m_serializer.Deserialize<Dictionary<string, byte[]>>(m_fileWrapper.ReadAllBytes(file))
                : new Dictionary<string, byte[]>();
        }
    }
}
