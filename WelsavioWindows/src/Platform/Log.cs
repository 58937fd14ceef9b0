using System.IO;

namespace Welsavio.Windows.Platform;

/// <summary>
/// The shell's one log file. Pool and audio threads write here too, so every line goes out under
/// one lock. Never log URLs: they carry login and share values.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}{Environment.NewLine}";
        lock (Gate)
        {
            // Callers log from inside their own catch blocks, so a full disk or a locked file
            // drops the line rather than throwing.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.LogFile)!);
                File.AppendAllText(AppPaths.LogFile, line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
