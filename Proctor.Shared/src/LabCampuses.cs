using System.Collections.Generic;

namespace Proctor.Shared;

/// <summary>
/// Canonical campus list.
/// </summary>
public static class LabCampuses
{
    /// <summary>
    /// Fixed campus names; LabRoom.Campus is meant to match one of these.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Mawson Lakes",
        "City East",
    ];
}
