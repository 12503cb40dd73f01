/*
 * Each class forwards straight to the matching framework call in System.IO, DateTime, MessagePack
 * or System.Threading.Timer, so the services reach these only through their interfaces.
 */
using System;
using System.IO;
using System.Threading;
using Cyritor.Shared.Interfaces.Wrapper;
using MessagePack;
using MessagePack.Resolvers;

namespace Cyritor.Shared.Wrapper;

public class FileWrapper : IFileWrapper
{
    public bool Exists(string path) => File.Exists(path);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

    public string ReadAllText(string path) => File.ReadAllText(path);

    public void WriteAllText(string path, string text) => File.WriteAllText(path, text);

    public void Delete(string path) => File.Delete(path);
}

public class DirectoryWrapper : IDirectoryWrapper
{
    public bool Exists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void Delete(string path, bool recursive) => Directory.Delete(path, recursive);
}

public class DateTimeWrapper : IDateTimeWrapper
{
    public DateTime UtcNow => DateTime.UtcNow;
}

/// <summary>
/// MessagePack with the contractless resolver, so plain classes need no attributes.
/// </summary>
public class MessagePackSerializerWrapper : IMessagePackSerializerWrapper
{
    /// <summary>
    /// Both methods share these options, so bytes written by Serialize are read back with the same
    /// resolver.
    /// </summary>
    private static readonly MessagePackSerializerOptions s_options = ContractlessStandardResolver.Options;

    public byte[] Serialize<T>(T value) => MessagePackSerializer.Serialize(value, s_options);

    public T Deserialize<T>(byte[] bytes) => MessagePackSerializer.Deserialize<T>(bytes, s_options);
}

public class TimerFactory : ITimerFactory
{
    /// <summary>
    /// Callers get back only IDisposable, so the one thing they can do with the timer is stop it.
    /// </summary>
    public IDisposable Create(Action callback, TimeSpan period) => new ThreadingTimer(callback, period);

    private sealed class ThreadingTimer : IDisposable
    {
        private readonly Timer m_timer;

        public ThreadingTimer(Action callback, TimeSpan period)
        {
            // The first call comes one period after creation and then every period, on a
            // thread-pool thread; the timer's state argument is not passed on.
            m_timer = new Timer(_ => callback(), null, period, period);
        }

        public void Dispose() => m_timer.Dispose();
    }
}
