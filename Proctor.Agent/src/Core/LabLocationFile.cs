using Proctor.Shared;

namespace Proctor.Agent.Core;

/// <summary>
/// <c>ctf-location.txt</c>: the campus on the first line, the room on the second. One beside
/// the executable says where the machine was set up; one per user remembers the student's last
/// choice.
/// </summary>
public static class LabLocationFile
{
    /// <summary>
    /// The per-user file first, then the one beside the executable. A missing, unreadable or
    /// incomplete file counts as absent.
    /// </summary>
    public static LabRoom? Read(string besideExePath, string perUserPath)
        => ReadOne(perUserPath) ?? ReadOne(besideExePath);

    /// <summary>
    /// Remembers the room after a successful sign-in. A failure to write is not a reason to
    /// refuse the sign-in that has just succeeded, so it is swallowed.
    /// </summary>
    public static void Write(string perUserPath, LabRoom location)
    {
        ArgumentNullException.ThrowIfNull(location);
        try
        {
            if (Path.GetDirectoryName(perUserPath) is { Length: > 0 } folder) Directory.CreateDirectory(folder);
            File.WriteAllLines(perUserPath, [location.Campus, location.Room]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    private static LabRoom? ReadOne(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            // Both lines must carry text; a campus without a room says nothing usable.
            if (lines.Length < 2 || string.IsNullOrWhiteSpace(lines[0]) || string.IsNullOrWhiteSpace(lines[1])) return null;
            return new LabRoom(lines[0].Trim(), lines[1].Trim());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
