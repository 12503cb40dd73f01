using System;
using System.Diagnostics;

namespace Cyritor.Shared.Classes;

/// <summary>
/// Writes the client's errors and warnings to the trace listeners.
/// </summary>
public static class Log
{
    public static void Error(string message)
    {
        Trace.TraceError("{0:O} {1}", DateTime.Now, message);
    }

    public static void Warning(string message)
    {
        Trace.TraceWarning("{0:O} {1}", DateTime.Now, message);
    }
}
