namespace Proctor.Agent.Platform.Windows;

using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

/// <summary>
/// The slots the agent and its guardian share: each side's pid and heartbeat, and the note a
/// resumer leaves for the agent. See <see cref="Liveness"/>.
/// </summary>
public sealed class LivenessBoard : IDisposable
{
    public const int AgentPid = 0;
    public const int AgentHeartbeat = 1;
    public const int GuardianPid = 2;
    public const int GuardianHeartbeat = 3;
    public const int ResumeNoteId = 4;
    public const int ResumeNoteAway = 5;
    public const int ResumeNoteCaller = 6;

    private const int Slots = 7;

    // Local rather than Global: both processes run in the student's own session, and a Global
    // name would need a privilege the student's account does not hold.
    private const string Name = "Local\\ProctorAgent.Liveness";

    // The one right NtResumeProcess needs. Asking for no more lets the open succeed wherever
    // resuming is allowed at all.
    private const uint ProcessSuspendResume = 0x0800;

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;

    private LivenessBoard(MemoryMappedFile map, MemoryMappedViewAccessor view)
    {
        _map = map;
        _view = view;
    }

    /// <summary>The shared board, created by whichever side comes first; null where it cannot be had.</summary>
    public static LivenessBoard? Open()
    {
        // Named maps throw PlatformNotSupportedException off Windows, and there is no partner to
        // watch there anyway.
        if (!OperatingSystem.IsWindows()) return null;

        MemoryMappedFile? map = null;
        try
        {
            // A new map backed by the paging file starts zeroed, so every pid slot reads 0 until
            // its owner writes, and 0 never passes IsSuspendedCopy.
            map = MemoryMappedFile.CreateOrOpen(Name, Slots * sizeof(long));
            return new LivenessBoard(map, map.CreateViewAccessor(0, Slots * sizeof(long)));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            map?.Dispose();
            return null;
        }
    }

    // The view starts on an allocation boundary, so every slot is 8-byte aligned. An aligned
    // 8-byte load or store is a single access on x64 and ARM64, and the accessor does exactly
    // one, so the partner never sees half of a value.
    public long Read(int slot) => _view.ReadInt64(Offset(slot));

    public void Write(int slot, long value) => _view.Write(Offset(slot), value);

    /// <summary>
    /// Leaves the agent a note that it was resumed: how long it was away (ms) and who resumed it
    /// (1 the guardian, 2 the scheduled check).
    /// </summary>
    public void NoteAgentResumed(long away, int caller)
    {
        Write(ResumeNoteAway, away);
        Write(ResumeNoteCaller, caller);
        // The agent reacts to the id and then reads the other two, so they must be visible
        // before the id moves.
        Interlocked.MemoryBarrier();
        // Not an atomic increment: two resumers racing can both write the same next id. The
        // agent only asks whether the id changed, which it still did.
        Write(ResumeNoteId, Read(ResumeNoteId) + 1);
    }

    /// <summary>
    /// Whether <paramref name="pid"/> is a live copy of <paramref name="exePath"/> with every
    /// thread suspended. False on any doubt, since the answer decides whether to resume it.
    /// </summary>
    public static bool IsSuspendedCopy(long pid, string exePath)
    {
        if (!OperatingSystem.IsWindows() || pid <= 0 || pid > int.MaxValue) return false;
        try
        {
            using var process = Process.GetProcessById((int)pid);
            // A recycled pid belongs to some other program, which is never ours to resume.
            if (!string.Equals(process.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase)) return false;

            var threads = process.Threads;
            // A process with no threads left is exiting, not suspended.
            if (threads.Count == 0) return false;
            foreach (ProcessThread thread in threads)
            {
                // WaitReason throws for a thread that is not waiting, so the state is checked
                // first.
                if (thread.ThreadState != System.Diagnostics.ThreadState.Wait
                    || thread.WaitReason != ThreadWaitReason.Suspended)
                    return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Gone, or not ours to look into (access denied).
            return false;
        }
    }

    /// <summary>Resumes every thread of <paramref name="pid"/>; true when ntdll reports success.</summary>
    public static bool Resume(long pid)
    {
        if (!OperatingSystem.IsWindows() || pid <= 0 || pid > int.MaxValue) return false;
        try
        {
            using var handle = OpenProcess(ProcessSuspendResume, false, (int)pid);
            // NT_SUCCESS: any non-negative status.
            return !handle.IsInvalid && NtResumeProcess(handle) >= 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _view.Dispose();
        _map.Dispose();
    }

    private static long Offset(int slot)
    {
        // The capacity is rounded up to a page, so the accessor alone would let a bad index
        // read past the board without complaint.
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, Slots);
        return slot * sizeof(long);
    }

    [DllImport("kernel32.dll")]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(SafeProcessHandle processHandle);
}
