using Proctor.Shared;

namespace Proctor.Agent.Core;

/// <summary>
/// The sign-in window's campus and room choices, as pure functions of the server's room list and
/// the remembered location.
/// </summary>
public static class RoomChoices
{
    /// <summary>The remembered campus in the canonical list's own spelling, null when it is not one.</summary>
    public static string? StartingCampus(LabRoom? location)
        => location is null
            ? null
            : LabCampuses.All.FirstOrDefault(c => string.Equals(c, location.Campus.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The room names listed for a campus, each once, in the server's order.</summary>
    public static IReadOnlyList<string> For(IReadOnlyList<LabRoom> rooms, string? campus)
    {
        ArgumentNullException.ThrowIfNull(rooms);
        if (campus is null) return [];
        return rooms.Where(r => string.Equals(r.Campus, campus, StringComparison.OrdinalIgnoreCase))
                    .Select(r => r.Room)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
    }

    /// <summary>The remembered room as the list spells it, null when the list does not have it.</summary>
    public static string? StartingRoom(IReadOnlyList<string> rooms, LabRoom? location)
    {
        ArgumentNullException.ThrowIfNull(rooms);
        return location is null
            ? null
            : rooms.FirstOrDefault(r => string.Equals(r, location.Room.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The room to sign in with: with a server list only a picked room counts; without one, the
    /// typed room, trimmed, or null when blank.
    /// </summary>
    public static string? Chosen(string? picked, string? typed, IReadOnlyList<LabRoom> rooms)
    {
        ArgumentNullException.ThrowIfNull(rooms);
        if (rooms.Count > 0) return picked;
        return string.IsNullOrWhiteSpace(typed) ? null : typed.Trim();
    }
}
