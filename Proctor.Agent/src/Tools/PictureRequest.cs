namespace Proctor.Agent.Tools;

/// <summary>
/// A picture request: the tool id, the label, and the path and folder
/// it concerns.
/// </summary>
public sealed record PictureRequest(
    string ToolId,
    string Label,
    string Path,
    string Folder);
