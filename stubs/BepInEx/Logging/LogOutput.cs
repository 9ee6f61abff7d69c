// Stand-in for BepInEx 5's console and LogOutput.log listeners.
using System;
using System.IO;

namespace BepInEx.Logging;

internal static class LogOutput
{
    static readonly object Gate = new object();
    static StreamWriter file;

    internal static void Open(string path)
    {
        lock (Gate)
        {
            file?.Dispose();
            file = new StreamWriter(path, false) { AutoFlush = true };
        }
    }

    internal static void Write(string level, string source, object data)
    {
        string line = $"[{level,-7}:{source,10}] {data}";
        lock (Gate)
        {
            Console.WriteLine(line);
            file?.WriteLine(line);
        }
    }
}
