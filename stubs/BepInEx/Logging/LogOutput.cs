// Stand-in for BepInEx 5's console and LogOutput.log listeners and its capture of Unity's log.
using System;
using System.IO;
using UnityEngine;

namespace BepInEx.Logging;

internal static class LogOutput
{
    static readonly object Gate = new object();
    static StreamWriter file;

    internal static void Open(string path)
    {
        lock (Gate)
        {
            if (file == null) Application.logMessageReceived += Unity;
            file?.Dispose();
            file = new StreamWriter(path, false) { AutoFlush = true };
        }
    }

    static void Unity(string condition, string stackTrace, LogType type)
    {
        string level = type == LogType.Log ? "Info" : type == LogType.Warning ? "Warning" : "Error";
        Write(level, "Unity Log", type == LogType.Exception ? condition + "\nStack trace:\n" + stackTrace : condition);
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
