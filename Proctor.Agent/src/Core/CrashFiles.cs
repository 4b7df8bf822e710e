using System.Text;

namespace Proctor.Agent.Core;

// One crash on disk. Written by the dying process, read by the next one.
public sealed record CrashReport(DateTimeOffset At, string Role, string Summary);

// Crash records for the agent. This is host diagnostics - lifecycle, failures - and carries nothing
// the student did.
//
// A failed write is swallowed: this runs while the host is already failing, so a second exception
// from here would only be noise.
public static class CrashFiles
{
    // BOUNDED: once this many crash files are waiting, no further one is written, so repeated crashes
    // cannot queue an unbounded backlog.
    private const int MaxReported = 20;

    private const int MaxSummary = 2000;

    private static string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProctorAgent", "crashes");

    // Public so whatever reads crashes back uses the very folder they were written to.
    public static string Folder => _folder;

    public static void Write(string role, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Counting happens before the write, so at most 20 files wait; later crashes are lost
            // until TakeAll empties the folder.
            if (Directory.GetFiles(Folder, "*.txt").Length >= MaxReported) return;

            var at = DateTimeOffset.UtcNow;
            // The UTC timestamp leads the name so ordinal sorting in TakeAll is chronological; the
            // GUID keeps two crashes in the same millisecond from colliding.
            var name = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{at:yyyyMMddHHmmssfff}-{role}-{Environment.ProcessId}-{Guid.NewGuid():n}.txt");
            var body = new StringBuilder()
                .AppendLine(at.ToString("O", System.Globalization.CultureInfo.InvariantCulture))
                .AppendLine(role)
                .Append(Describe(exception))
                .ToString();
            File.WriteAllText(Path.Combine(Folder, name), body);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    // Reads AND DELETES everything. Deleted whether or not it parses: a file nobody can read is not
    // more useful than no file, and leaving it would re-report it on every launch.
    // Oldest first, so the report reads chronologically.
    public static IReadOnlyList<CrashReport> TakeAll()
    {
        var crashes = new List<CrashReport>();
        try
        {
            if (!Directory.Exists(Folder)) return crashes;
            foreach (var file in Directory.GetFiles(Folder, "*.txt").Order(StringComparer.Ordinal))
            {
                try
                {
                    var lines = File.ReadAllLines(file);
                    // Deleted before parsing, so a malformed file is removed too and never
                    // reported twice.
                    File.Delete(file);
                    // A file needs the timestamp and role lines; anything shorter is dropped
                    // silently.
                    if (lines.Length < 2) continue;
                    // An unparseable timestamp falls back to the read time rather than discarding
                    // the report.
                    crashes.Add(new CrashReport(
                        DateTimeOffset.TryParse(lines[0], System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at : DateTimeOffset.UtcNow,
                        lines[1].Trim(),
                        string.Join('\n', lines.Skip(2)) is var body && body.Length <= MaxSummary
                            ? body : body[..MaxSummary]));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
        return crashes;
    }

    // The exception and what is under it, never deeper than is useful: the type chain tells support
    // what broke, the top of each stack says roughly where, and bounding it keeps one runaway frame
    // set from turning a crash report into an oversized file.
    public static string Describe(Exception? exception)
    {
        if (exception is null) return "Unknown error (no exception was given).";
        var detail = new StringBuilder();
        var depth = 0;
        // At most three exceptions deep: the one given and two inner causes.
        for (var e = exception; e is not null && depth < 3; e = e.InnerException, depth++)
        {
            if (depth > 0) detail.AppendLine("Caused by:");
            detail.Append(e.GetType().FullName).Append(": ").AppendLine(e.Message);
            // Only the first eight frames of each stack are kept.
            foreach (var frame in (e.StackTrace ?? "").Split('\n').Take(8))
                detail.AppendLine(frame.TrimEnd());
        }
        var text = detail.ToString();
        // Truncated to 2000 characters, the same bound TakeAll applies when reading back.
        return text.Length <= MaxSummary ? text : text[..MaxSummary];
    }
}
