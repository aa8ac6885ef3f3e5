using System.Diagnostics;
using System.IO;

namespace WordPeek;

/// <summary>
/// A plain text log in the user's local app data. A tray program has no console, so this file
/// is where failures can be read afterwards; writing it must never throw into the caller.
/// </summary>
public static class Log
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordPeek", "WordPeek.log");
    /// <summary>Hooks, timers and background tasks write from several threads.</summary>
    static readonly object gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>Chatty tracing for development; Release builds drop the calls, arguments and all.</summary>
    [Conditional("DEBUG")]
    public static void Debug(string message) => Write(message);
}
