namespace Proctor.Shared;

/// <summary>A lab/campus combination. Campus is the canonical campus name;
/// Room is the lab room within that campus.</summary>
public sealed record LabRoom(string Campus, string Room);
