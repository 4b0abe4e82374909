/*
 * Appends timestamped lines to launcher.log in the state directory, holding one lock so writes
 * from different threads don't interleave, and drops any failure so logging can't stop the
 * launcher.
 */
using System.IO;
using System.Text;

namespace BeldeMex.Services;

/// <summary>
/// Лог лаунчера.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(Paths.StateDir, "launcher.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // Created on every write, so logging works before anything else has made the state
                // directory.
                Directory.CreateDirectory(Paths.StateDir);
                File.AppendAllText(FilePath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}",
                    new UTF8Encoding(false));
            }
        }
        catch
        {
            // Логирование не должно ронять запуск.
        }
    }

    /// <summary>
    /// Writes the exception's full ToString() text, including the stack trace, tagged with ERROR
    /// and the step name.
    /// </summary>
    public static void Error(string step, Exception ex) => Write($"ERROR {step}: {ex}");
}
