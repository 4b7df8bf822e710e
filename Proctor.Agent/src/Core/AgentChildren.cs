namespace Proctor.Agent.Core;

using System.Collections.Concurrent;

/// <summary>
/// Every process the agent itself starts, by id, for the guardian to exempt from the
/// cannot-close sweep: an authorized tool is not an intruder, and closing it on sight would take
/// the supervisor down mid-exam and with it any tool it was hosting.
/// </summary>
/// <remarks>
/// <para>
/// A static rather than a parameter threaded through WatchProcessesAsync -> ProcessWatcher.RunAsync
/// -> the scanner: the watcher is platform-specific and every spawn site lives in a different class
/// (Supervisor, ProcessToolLauncher, SystemTool, WindowsPlatformServices).
/// </para>
/// <para>
/// Ids are added at spawn and never removed.
/// </para>
/// </remarks>
public static class AgentChildren
{
    /// <summary>
    /// A concurrent dictionary used as a set, because spawn sites on different threads add while
    /// the guardian reads.
    /// </summary>
    private static readonly ConcurrentDictionary<int, byte> Ids = new();

    public static void Add(int pid)
    {
        // TryAdd makes a second registration of the same id harmless.
        Ids.TryAdd(pid, 0);
    }

    public static bool Contains(int pid)
    {
        return Ids.ContainsKey(pid);
    }
}
