using System;
using System.Diagnostics;
using System.IO;

namespace MiViCo.Services;

/// <summary>
/// One log file beside the program. Writes come from the window and from background work, so
/// every file access holds the same lock. A log that cannot be written never stops the program.
/// </summary>
public static class AppLog
{
    public static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "MiViCo.log");
    private static readonly object Gate = new();

    public static void Write(string line) => Guarded(() => File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {line}{Environment.NewLine}"));

    public static void Clear() => Guarded(() => File.WriteAllText(FilePath, string.Empty));

    /// <summary>
    /// Opens the log in the system's viewer for text files.
    /// </summary>
    public static void Open() => Guarded(() => Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true }));

    private static void Guarded(Action action)
    {
        lock (Gate)
        {
            try { action(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
        }
    }
}
