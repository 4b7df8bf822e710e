using System;
using System.IO;

namespace Proctor.Agent.Core;

/// <summary>
/// Where a tool's copy lives, and whether a path handed to the agent points
/// inside it.
/// </summary>
/// <remarks>
/// A path argument that is not <see cref="Path.GetFullPath"/>-confined could
/// name a file outside the tool's folder.
/// </remarks>
public static class ToolPaths
{
    /// <summary>
    /// The folder a tool is extracted into. The id must be a single path
    /// segment, because <c>..</c> or a separator would let it leave
    /// <paramref name="toolsRoot"/>.
    /// </summary>
    public static string Root(string toolsRoot, string toolId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(toolId);

        // A colon is refused as well, since on Windows "C:x" would reach another drive's folder
        // and a name with a colon could address an alternate data stream.
        if (toolId.AsSpan().ContainsAny('/', '\\', ':') || toolId is "." or "..")
        {
            throw new ArgumentException("A tool id must be a single path segment.", nameof(toolId));
        }

        // GetFullPath makes the result absolute even when toolsRoot is relative.
        return Path.GetFullPath(Path.Combine(toolsRoot, toolId));
    }

    /// <summary>
    /// The marker file inside an extraction root.
    /// </summary>
    public static string MarkerFile(string extractionRoot)
        => Path.Combine(extractionRoot, ".proctor-tool");

    /// <summary>
    /// The downloaded archive, outside the extracted tree.
    ///
    /// Keyed by the published digest, so a retry can find a download that
    /// already exists.
    /// </summary>
    public static string ArchiveFile(string toolsRoot, string sha256)
        => Path.Combine(toolsRoot, "cache", sha256 + ".zip");

    /// <summary>
    /// Resolves a tool's executable path to a full path inside the extracted
    /// tree, or reports that it points outside it.
    /// </summary>
    /// <remarks>
    /// UNC paths, rooted paths and paths with a drive letter are refused, as is
    /// anything that resolves outside <paramref name="extractionRoot"/>.
    /// </remarks>
    public static bool TryResolveExec(string extractionRoot, string? exec, out string fullPath)
    {
        fullPath = "";
        if (string.IsNullOrWhiteSpace(exec))
        {
            return false;
        }

        // Both slash forms are refused, because Normalise later turns either kind into the local
        // separator.
        if (exec.StartsWith(@"\\", StringComparison.Ordinal) || exec.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        if (Path.IsPathRooted(exec) || LooksWindowsRooted(exec))
        {
            return false;
        }

        // Trimming the trailing separator lets the prefix check add exactly one, whether or not
        // extractionRoot ended in one.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(extractionRoot));

        string candidate;
        try
        {
            // A bad character or a path that is too long gives false here, not an exception.
            candidate = Path.GetFullPath(Path.Combine(root, Normalise(exec)));
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (PathTooLongException)
        {
            return false;
        }

        // The separator after root stops a sibling such as "tool-evil" from matching "tool", and
        // it also refuses exec resolving to the root itself. The match ignores case, even on a
        // case-sensitive file system.
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        fullPath = candidate;
        return true;
    }

    /// <summary>
    /// path is never empty here, since TryResolveExec returns early on blank input.
    /// </summary>
    private static bool LooksWindowsRooted(string path)
    {
        // Also catches S:\... and S:/..., which are a different drive, not a
        // relative path under this one, though on Linux they resolve as one.
        return (path.Length >= 2 && path[1] == ':') || path[0] is '/' or '\\';
    }

    /// <summary>
    /// Both kinds of slash as the separator this OS uses, so that the
    /// containment check sees every segment.
    /// </summary>
    private static string Normalise(string path)
        => path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
}
