/*
 * Declares file, directory, clock, MessagePack serialization and timer operations as interfaces.
 * Each one can then be supplied through an implementation passed to the code that needs it, rather
 * than called statically. ITimerFactory returns a handle whose disposal ends the repeated
 * callback.
 */
using System;
using System.IO;

namespace Cyritor.Shared.Interfaces.Wrapper;

public interface IFileWrapper
{
    bool Exists(string path);

    byte[] ReadAllBytes(string path);

    void WriteAllBytes(string path, byte[] bytes);

    string ReadAllText(string path);

    void WriteAllText(string path, string text);

    void Delete(string path);
}

public interface IDirectoryWrapper
{
    bool Exists(string path);

    void CreateDirectory(string path);

    void Delete(string path, bool recursive);
}

public interface IDateTimeWrapper
{
    DateTime UtcNow { get; }
}

public interface IMessagePackSerializerWrapper
{
    byte[] Serialize<T>(T value);

    T Deserialize<T>(byte[] bytes);
}

public interface ITimerFactory
{
    /// <summary>
    /// Calls the callback every period until the timer is disposed.
    /// </summary>
    IDisposable Create(Action callback, TimeSpan period);
}
