namespace Proctor.Shared;

/// <summary>
/// Positional record with value equality over both Path and Title.
/// </summary>
public sealed record PictureTitle(string Path, string Title);
