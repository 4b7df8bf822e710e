/*
 * Pairs a path with a title, for a tool's optional Titles list.
 */
namespace Proctor.Shared;

public sealed record PictureTitle(string Path, string Title);
