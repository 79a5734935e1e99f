using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NetRescue.Services;

/// <summary>
/// The program's one log, shared by every thread. EntryAdded is raised on the thread that added
/// the entry.
/// </summary>
internal static class LogService
{
    private static readonly object Gate = new();
    private static readonly List<LogEntry> Items = new();

    public static event Action<LogEntry>? EntryAdded;

    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetRescue", "Logs");

    public static IReadOnlyList<LogEntry> Entries
    {
        get
        {
            lock (Gate)
            {
                return Items.ToArray();
            }
        }
    }

    public static void Info(string message) => Add(LogLevel.Info, message);

    public static void Success(string message) => Add(LogLevel.Success, message);

    public static void Warning(string message) => Add(LogLevel.Warning, message);

    public static void Error(string message) => Add(LogLevel.Error, message);

    /// <summary>
    /// Writes every entry to a new time-stamped file in LogDirectory and returns its path.
    /// </summary>
    public static string SaveToFile()
    {
        Directory.CreateDirectory(LogDirectory);
        var path = Path.Combine(LogDirectory, "NetRescue-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
        var lines = Entries.Select(e => $"{e.Time:yyyy-MM-dd HH:mm:ss} [{e.Level}] {e.Message}");
        File.WriteAllLines(path, lines, new UTF8Encoding(true));
        return path;
    }

    private static void Add(LogLevel level, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, message);
        lock (Gate)
        {
            Items.Add(entry);
        }

        EntryAdded?.Invoke(entry);
    }
}
