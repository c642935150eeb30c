/*
 * Checks that the logger writes one stamped line per call to a file named by the day, and puts an
 * error's exception text on the lines after it. Reflection points the logger's private static
 * folder field at a path that does not exist yet, three lines are logged with a unique mark, and
 * the day's file is read back. The field is restored and the temporary folder is deleted even when
 * an assert fails.
 */
using System.Reflection;
using IXNENO.Core.Logging;
using Xunit;

namespace IXNENO.Tests.Core;

/// <summary>
/// The test rewrites the logger's process-wide folder, so it joins the shared collection to keep
/// other tests from logging meanwhile.
/// </summary>
[Collection(SharedState.Collection)]
public class LogTests
{
    [Fact]
    public void Each_call_appends_one_stamped_line_to_the_days_file_in_a_folder_made_on_demand()
    {
        // Point the cached folder at a temporary one that does not exist yet; put it back after.
        var field = typeof(Log).GetField("_directory", BindingFlags.NonPublic | BindingFlags.Static);
        // The current folder is kept here so the finally block can put it back for the tests that
        // run later.
        string saved = Log.Directory;
        string root = Directory.CreateTempSubdirectory("ixneno-log-").FullName;
        string dir = Path.Combine(root, "logs");
        // Only the temporary root exists; the logs folder under it does not, so the test also
        // proves the logger makes the folder when it first writes.
        field.SetValue(null, dir);
        try
        {
            // A fresh mark picks out this test's lines in case anything else writes to the same
            // day's file.
            string mark = Guid.NewGuid().ToString("N");
            Log.Info(mark + " one");
            Log.Warn(mark + " two");
            Log.Error(mark + " three", new InvalidDataException("bad data"));

            string file = Path.Combine(dir, $"IXNENO_{DateTime.Now:yyyyMMdd}.log");
            Assert.Equal(file, Log.CurrentFile);
            var lines = File.ReadAllLines(file);
            var ours = lines.Where(l => l.Contains(mark)).ToList();
            Assert.Equal(3, ours.Count);
            // The pattern is the date, the time to milliseconds and a space; the level names are
            // padded to five characters, which gives the two spaces after INFO and WARN.
            string stamp = @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} ";
            Assert.Matches(stamp + "INFO  " + mark + " one$", ours[0]);
            Assert.Matches(stamp + "WARN  " + mark + " two$", ours[1]);
            Assert.Matches(stamp + "ERROR " + mark + " three$", ours[2]);
            // The exception's text follows the error line.
            int at = Array.IndexOf(lines, ours[2]);
            Assert.StartsWith("System.IO.InvalidDataException: bad data", lines[at + 1]);
        }
        finally
        {
            field.SetValue(null, saved);
            // The recursive delete removes the log folder and the day's file together with the
            // root.
            Directory.Delete(root, true);
        }
    }
}
