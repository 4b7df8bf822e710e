using System.Collections.Concurrent;
using Proctor.Agent.Core;
using Proctor.Shared;

namespace Proctor.Agent.Tools;

/// <summary>
/// Everything the tools need the rest of the Agent to do, in one place: fetch an entry that isn't
/// on disk, hand back the pictures inside one that is, launch a runner, say which of these are
/// running.
/// </summary>
public sealed class ToolCatalogue
{
    private ToolStore _store;
    private ToolDownloader _downloader;
    private IToolLauncher _launcher;
    private EvidenceBatcher _evidence;
    private string _bundleBaseUrl;
    /// <summary>
    /// Progress is keyed by tool id and holds a fraction from 0 to 1; an entry exists only while
    /// EnsureAsync is fetching that tool, so its absence means nothing is in flight.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> _progress = new();
    /// <summary>
    /// Counts corrupt outcomes per tool id for the life of this instance; nothing resets it, so a
    /// written-off tool stays written off until the Agent restarts.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _corruptCount = new();
    /// <summary>
    /// One gate per tool id, created on first use and never removed, so two callers asking for the
    /// same tool share one fetch while different tools fetch in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new();

    public ToolCatalogue(ToolStore store, ToolDownloader downloader, IToolLauncher launcher, EvidenceBatcher evidence, string bundleBaseUrl)
    {
        _store = store;
        _downloader = downloader;
        _launcher = launcher;
        _evidence = evidence;
        _bundleBaseUrl = bundleBaseUrl;
    }

    /// <summary>False when the tool store could not be laid out.</summary>
    public bool Available { get; private set; }

    /// <summary>The student's work folder.</summary>
    public string WorkFolder => _store.WorkFolder;

    public event EventHandler? Changed;

    /// <summary>
    /// Asks the built-in picture viewer to show a picture.
    /// </summary>
    public event EventHandler<PictureRequest>? PictureRequested;

    /// <summary>
    /// Make sure there is somewhere to work before the first tool asks for it.
    ///
    /// Nothing is downloaded here.
    /// </summary>
    public async Task<bool> InitialiseAsync(CancellationToken ct)
    {
        Available = await _store.EnsureLayoutAsync(ct);
        Raise();
        return Available;
    }

    /// <summary>What to draw, with progress already attached for whatever is in flight.</summary>
    public IReadOnlyList<ToolView> Views(ConfigDocument config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // With no store layout every tool is hidden rather than shown in a state it cannot reach.
        if (!Available)
        {
            return Array.Empty<ToolView>();
        }
        var views = new List<ToolView>();
        views.AddRange(config.Tools.Select(t =>
        {
            var ready = _store.IsReady(t);
            var written = IsWrittenOff(t.Id);
            var running = _launcher.IsRunning(t.Id);
            // Progress is passed as null when no fetch is in flight for that tool.
            return ToolState.Derive(t, ready, written, running, _progress.TryGetValue(t.Id, out var p) ? p : null);
        }));
        return views.AsReadOnly();
    }

    /// <summary>
    /// Fetch whatever enabled tool the host marked to travel ahead (`eager`), so the panel has
    /// something to show from the moment the exam opens.
    /// </summary>
    public async Task PrefetchEagerAsync(ConfigDocument config, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (!Available)
        {
            return;
        }
        // Tools are fetched one after another, not in parallel, so eager bundles do not compete
        // for bandwidth.
        foreach (var entry in config.Tools.Where(t => t.Eager && t.Enabled))
        {
            ct.ThrowIfCancellationRequested();
            await EnsureAsync(entry, ct);
        }
    }

    /// <summary>
    /// The one thing the tools panel asks for. Fetch it if it is not here yet (showing where it has
    /// got to), then hand it to the launcher.
    /// </summary>
    public async Task<ToolStatus> EnsureAndLaunchAsync(ToolEntry entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!Available)
        {
            return ToolStatus.Absent;
        }
        if (!entry.Enabled)
        {
            return ToolStatus.Locked;
        }
        var status = await EnsureAsync(entry, ct);
        if (status != ToolStatus.Ready)
        {
            return status;
        }

        // Computed only after EnsureAsync reported Ready, so the folder is expected to exist.
        var root = ToolPaths.Root(_store.ToolsRoot, entry.Id);

        // The payload resolves against the tool's own folder and nowhere else. A payload that will
        // not resolve that way is refused and the tool is written off.
        if (!ToolPaths.TryResolveExec(root, entry.Exec, out var exec))
        {
            _evidence.Add(DateTimeOffset.UtcNow, EvidenceKind.Warning, EvidencePayload.Of(
                ("event", "execEscapedToolRoot"), ("tool", entry.Id), ("exec", entry.Exec)));
            WriteOff(entry.Id);
            Raise();
            return ToolStatus.Corrupt;
        }

        // A picture is shown in the built-in viewer rather than launched. A picture that has gone
        // missing since the fetch is removed from the store and reported corrupt.
        if (ToolKinds.IsPicture(exec))
        {
            if (!File.Exists(exec))
            {
                RecordCorrupt(entry, "pictureMissing");
                _store.Remove(entry);
                Raise();
                return ToolStatus.Corrupt;
            }
            OpenPicture(entry, exec, root);
            return ToolStatus.Ready;
        }

        // A failed launch is reported Corrupt but is not counted towards a write-off, so the next
        // request tries to launch again.
        if (!await _launcher.LaunchAsync(entry.Id, exec, root, ct))
        {
            _evidence.Add(DateTimeOffset.UtcNow, EvidenceKind.Warning, EvidencePayload.Of(
                ("event", "toolLaunchFailed"), ("tool", entry.Id), ("path", exec)));
            Raise();
            return ToolStatus.Corrupt;
        }

        _evidence.Add(DateTimeOffset.UtcNow, EvidenceKind.Info, EvidencePayload.Of(
            ("event", "toolLaunched"), ("tool", entry.Id), ("path", exec)));
        Raise();
        return ToolStatus.Running;
    }

    /// <summary>
    /// The pictures inside a tool, arranged and titled by the entry's titles.
    /// </summary>
    public async Task<IReadOnlyList<Cheatsheet>> PicturesInAsync(ToolEntry entry, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!Available || !entry.Enabled)
        {
            return Array.Empty<Cheatsheet>();
        }
        if (await EnsureAsync(entry, ct) != ToolStatus.Ready)
        {
            return Array.Empty<Cheatsheet>();
        }
        var root = ToolPaths.Root(_store.ToolsRoot, entry.Id);
        try
        {
            // Paths are made relative to the tool root before arranging, so titles in the entry
            // match the same relative names whatever the install location.
            var relative = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(f => ToolKinds.IsPicture(f)).Select(f => Path.GetRelativePath(root, f));
            var sheets = new List<Cheatsheet>();
            // Arranged paths use forward slashes; they are turned back into the local separator
            // before being joined to the root.
            sheets.AddRange(Cheatsheets.Arrange(relative, entry.Titles).Select(i => new Cheatsheet(Path.Combine(root, i.Path.Replace('/', Path.DirectorySeparatorChar)), i.Title)));
            return sheets.AsReadOnly();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<Cheatsheet>();
        }
    }

    /// <summary>
    /// Hand one of <see cref="PicturesInAsync"/>'s files to the built-in viewer. The path only
    /// resolves inside the tool's own enabled folder, and a file that has since gone away opens
    /// nothing.
    /// </summary>
    public string? ViewPicture(ToolEntry entry, string fullPath)
    {
        var path = Checked(entry, fullPath);
        if (path is null)
        {
            return null;
        }
        _evidence.Add(DateTimeOffset.UtcNow, EvidenceKind.Info, EvidencePayload.Of(
            ("event", "pictureOpened"), ("tool", entry.Id), ("path", path), ("viewer", "builtIn")));
        return path;
    }

    /// <summary>
    /// Open a picture outside the window. Same containment check as the built-in viewer, then the
    /// operating system opens it.
    /// </summary>
    public bool OpenPictureOutside(ToolEntry entry, string fullPath)
    {
        var path = Checked(entry, fullPath);
        if (path is null)
        {
            return false;
        }
        var opened = _launcher.OpenFile(path);
        _evidence.Add(DateTimeOffset.UtcNow, EvidenceKind.Info, EvidencePayload.Of(
            ("event", "pictureOpened"), ("tool", entry.Id), ("path", path), ("viewer", opened ? "windows" : "none")));
        return opened;
    }

    /// <summary>The containment rule both viewer calls share: the file must resolve inside the entry's
    /// own enabled root, be there, be a picture.</summary>
    private string? Checked(ToolEntry entry, string fullPath)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // IsReady is checked but no fetch is started here; a picture from a tool not yet on disk
        // simply opens nothing.
        if (!entry.Enabled || !_store.IsReady(entry) || !ToolKinds.IsPicture(fullPath))
        {
            return null;
        }
        var root = ToolPaths.Root(_store.ToolsRoot, entry.Id);
        // The caller's full path is reduced to a relative one and resolved again through
        // TryResolveExec, so a path outside the root fails the same way a bad exec does.
        var relative = Path.GetRelativePath(root, fullPath);
        return ToolPaths.TryResolveExec(root, relative, out var exec) && File.Exists(exec) ? exec : null;
    }

    private void OpenPicture(ToolEntry entry, string fullPath, string root)
    {
        _evidence.Add(DateTimeOffset.UtcNow, EvidenceKind.Info, EvidencePayload.Of(
            ("event", "pictureOpened"), ("tool", entry.Id), ("path", fullPath), ("viewer", "builtIn")));
        PictureRequested?.Invoke(this, new PictureRequest(entry.Id, entry.Label, fullPath, root));
    }

    private async Task<ToolStatus> EnsureAsync(ToolEntry entry, CancellationToken ct)
    {
        // The ready check sits inside the gate so a second caller waiting here sees the first
        // caller's finished extraction and returns Ready instead of fetching again.
        var gate = _gates.GetOrAdd(entry.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            if (_store.IsReady(entry))
            {
                return ToolStatus.Ready;
            }
            if (IsWrittenOff(entry.Id))
            {
                return ToolStatus.Corrupt;
            }

            // Progress is set to zero before the fetch starts so the panel shows the tool as in
            // flight even before the first chunk arrives.
            _progress[entry.Id] = 0;
            Raise();
            try
            {
                // Progress callbacks may arrive on a captured context after FetchAsync has moved
                // on, even after the finally below has removed the entry; a report only updates an
                // entry that is still there, so a late one cannot bring the bar back.
                var progress = new Progress<double>(p => { if (_progress.TryGetValue(entry.Id, out var was) && _progress.TryUpdate(entry.Id, p, was)) Raise(); });
                var fetched = await _downloader.FetchAsync(entry, _bundleBaseUrl, progress, ct);
                if (fetched is FetchResult.Corrupt)
                {
                    // A download whose bytes do not match their pinned hash is counted; once the
                    // tool has been written off it stays corrupt.
                    RecordCorrupt(entry, "hashMismatch");
                    // The first two mismatches return Absent so a later request retries; the third
                    // pushes the count past two and the tool reads Corrupt from then on.
                    return IsWrittenOff(entry.Id) ? ToolStatus.Corrupt : ToolStatus.Absent;
                }
                if (fetched is FetchResult.NoSpace or FetchResult.Unreachable)
                {
                    return ToolStatus.Absent;
                }

                var archive = ToolPaths.ArchiveFile(_store.ToolsRoot, entry.Sha256);
                var into = ToolPaths.Root(_store.ToolsRoot, entry.Id);
                // Extraction runs only after FetchAsync returned Ok, which means the archive on
                // disk matched the pinned hash.
                if (!await ToolExtractor.ExtractAsync(archive, into, ct))
                {
                    RecordCorrupt(entry, "extractionRefused");
                    // Removing the entry clears any partial extraction so the next IsReady check
                    // cannot see a half-unpacked folder as ready.
                    _store.Remove(entry);
                    return ToolStatus.Corrupt;
                }
                await _store.MarkReadyAsync(entry, ct);
                return ToolStatus.Ready;
            }
            finally
            {
                // Runs on every exit, including cancellation and exceptions, so no stale progress
                // bar is left behind.
                _progress.TryRemove(entry.Id, out _);
                Raise();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    // A tool that has gone corrupt more than twice is left alone: retrying on every refresh forever
    // is what turns a bad payload into a panel that never stops working.
    private bool IsWrittenOff(string toolId) => _corruptCount.GetValueOrDefault(toolId) > 2;
    /// <summary>
    /// Three is the smallest count that IsWrittenOff treats as written off, so one escaped exec is
    /// enough to stop all further retries.
    /// </summary>
    private void WriteOff(string toolId) => _corruptCount[toolId] = 3;

    private void RecordCorrupt(ToolEntry entry, string reason)
    {
        _corruptCount.AddOrUpdate(entry.Id, 1, (_, n) => n + 1);
        // The reason is one of the fixed wordings passed above and nothing else.
        _evidence.Add(DateTimeOffset.UtcNow, EvidenceKind.Warning, EvidencePayload.Of(
            ("event", "toolCorrupt"), ("tool", entry.Id), ("reason", reason), ("sha256", entry.Sha256)));
    }

    private void Raise()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// One picture inside an enabled tool's folder: `FullPath` is the file, and `Title` is what the
    /// tab strip shows instead of the file name.
    /// </summary>
    public sealed record Cheatsheet(string FullPath, string Title);
}
