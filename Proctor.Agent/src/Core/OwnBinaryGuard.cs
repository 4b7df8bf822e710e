namespace Proctor.Agent.Core;

/// <summary>
/// The running binary, held and watched: held open so it cannot be deleted from under the
/// process, and stamped so a replacement mid-session can be told from the file that started.
/// </summary>
public static class OwnBinaryGuard
{
    /// <summary>Rooted here for the life of the process; a collected handle would let the file go.</summary>
    private static FileStream? _held;

    /// <summary>
    /// Opens the binary read-only, sharing read but not delete. Nothing happens for a null path or
    /// one that cannot be opened: the guard is a hindrance, not a reason not to start.
    /// </summary>
    public static void HoldOpen(string? path)
    {
        if (string.IsNullOrEmpty(path) || _held is not null) return;
        try
        {
            _held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// The file's length and last-write time (UTC), null when it is missing or unreadable.
    /// </summary>
    public static (long Length, DateTime LastWrite)? Stamp(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            var info = new FileInfo(path);
            // Length throws for a missing file, so a vanished binary reads as null here.
            return (info.Length, info.LastWriteTimeUtc);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
