// Stands in for the design tool: its start options, from the command line or else the environment.
using System;

namespace Cyritor.Host;

internal static class HostArgs
{
    /// <summary>
    /// "--name value" or "--name=value" from the command line, else the environment variable, else null.
    /// </summary>
    public static string? Get(string[] args, string name, string? variable = null)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == name && i + 1 < args.Length)
            {
                return args[i + 1];
            }
            if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
            {
                return args[i].Substring(name.Length + 1);
            }
        }
        var value = variable is null ? null : Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
