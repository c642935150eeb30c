/*
 * Info, Warn and Error format one local-time stamped line with a five-character level, followed by
 * the exception's full text for Error. They append it to a file named after today's local date,
 * under a lock so lines from different threads do not interleave.
 */
using System;
using System.IO;
using System.Text;

namespace IXNENO.Core.Logging;

/// <summary>
/// A small file logger. IXNENO tools should write *one* line saying what failed and point here, instead
/// of a bare <c>catch { }</c> that leaves the licensee with nothing to send.
///
/// Best effort and never throws: a logger that can crash Revit is worse than one that misses a line.
/// The file is %LOCALAPPDATA%\IXNENO\logs\IXNENO_yyyyMMdd.log, one per day.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _directory;

    /// <summary>
    /// Built once on first use and cached.
    /// </summary>
    public static string Directory =>
        _directory ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXNENO", "logs");

    /// <summary>
    /// Recomputed on every call, so a session running past midnight starts writing to the next
    /// day's file.
    /// </summary>
    public static string CurrentFile => Path.Combine(Directory, $"IXNENO_{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO ", message, null);
    public static void Warn(string message) => Write("WARN ", message, null);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ').Append(level).Append(' ').Append(message);
            // The exception's ToString, with its stack trace, goes on the lines after the message.
            if (ex != null) sb.AppendLine().Append(ex);
            sb.AppendLine();

            lock (Gate)
            {
                // Created on every write, so a logs folder removed during a session is recreated
                // on the next line.
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(CurrentFile, sb.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // The one place a swallowed exception is the right answer: there is nowhere left to put it.
        }
    }
}
