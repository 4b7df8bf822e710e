/*
 * Tests the tool catalogue end to end against an in-process bundle server: zipped tools are
 * fetched, checked by SHA-256, extracted, launched and shown, and the cheatsheet gallery and the
 * journal fetcher are tested the same way. Zip and Entry build an archive together with a
 * catalogue entry whose hash and size come from those exact bytes. Bundle serves archives by
 * request path, and Catalogue wires one store into both the catalogue and its downloader.
 * HeldProgress stands in for the synchronization context, and Launcher records launches instead of
 * starting processes.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Proctor.Agent.Core;
using Proctor.Agent.Tools;
using Proctor.Agent.Ui;
using Proctor.Shared;
using Xunit;

namespace Proctor.Agent.Tests;

/// <summary>Tools fetched from the bundle, the cheatsheets and the journal, against the test's own server.</summary>
public class ToolTests
{
    /// <summary>A 1x1 PNG, so the picture viewer has a real picture to load.</summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>
    /// Builds the archive in memory, writing the entries in the order given.
    /// </summary>
    private static byte[] Zip(params (string Name, byte[] Bytes)[] files)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable once the archive is disposed. Disposal writes
        // the central directory, so ToArray is only called after this block ends.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes) in files)
            {
                // Each entry stream is disposed before the next CreateEntry, because an archive in
                // Create mode allows only one open entry at a time.
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The hash is the lowercase hex SHA-256 of the given bytes and the size is their length.
    /// Serving different bytes under the same archive name therefore makes verification fail. The
    /// display name is the id upper-cased, so "sheets" is shown as "SHEETS".
    /// </summary>
    private static ToolEntry Entry(string id, byte[] zip, string exec, IReadOnlyList<PictureTitle>? titles = null, bool enabled = true)
        => new(id, id.ToUpperInvariant(), id + ".zip", Convert.ToHexStringLower(SHA256.HashData(zip)), zip.Length, exec, enabled, false, titles);

    /// <summary>
    /// Matches the full request path, so keys carry the "/bundle/" prefix from the catalogue's base
    /// address. Any other path gets a 404.
    /// </summary>
    private static Handler Bundle(Dictionary<string, byte[]> zips) => new(r =>
        zips.TryGetValue(r.Path, out var bytes)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));

    /// <summary>The catalogue as AgentSession builds it, with a launcher of the test's own.</summary>
    private static (ToolCatalogue Catalogue, Launcher Launcher, EvidenceBatcher Evidence) Catalogue(Handler handler)
    {
        // A fresh temporary folder per call, so no test sees another test's stored tools.
        var store = new ToolStore(TestKit.TempFolder());
        var launcher = new Launcher();
        var evidence = new EvidenceBatcher(new string('0', 64));
        var catalogue = new ToolCatalogue(store, new ToolDownloader(new HttpClient(handler), store), launcher, evidence, TestKit.Server + "bundle/");
        return (catalogue, launcher, evidence);
    }

    [Fact]
    public async Task A_tool_is_fetched_verified_extracted_and_launched_from_its_own_folder()
    {
        var zip = Zip(("bin/run.sh", "echo hi"u8.ToArray()));
        var tool = Entry("cyberchef", zip, "bin/run.sh");
        var (catalogue, launcher, evidence) = Catalogue(Bundle(new() { ["/bundle/cyberchef.zip"] = zip }));
        var config = new ConfigDocument(Guid.Empty, 1, [], [tool]);
        // The catalogue is initialised before any view or launch.
        Assert.True(await catalogue.InitialiseAsync(CancellationToken.None));
        Assert.Equal(ToolStatus.Absent, Assert.Single(catalogue.Views(config)).Status);

        // The download's progress reports (posted with the value as their state) are held until the
        // fetch has ended, as a busy UI thread or thread pool can deliver them late.
        var held = new HeldProgress();
        // The previous context is saved so the held one is in place only while the fetch runs.
        var before = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(held);
        try
        {
            Assert.Equal(ToolStatus.Running, await catalogue.EnsureAndLaunchAsync(tool));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(before);
        }
        Assert.NotEmpty(held.Reports);
        // Delivers the held reports only after the fetch has returned. The view checked below must
        // still show Running with progress 0, so a late report cannot overwrite the finished
        // state.
        foreach (var (report, value) in held.Reports) report(value);
        // Exactly one launch, with the exec resolved inside the folder that was passed as the
        // working directory.
        var (id, path, folder) = Assert.Single(launcher.Launched);
        Assert.Equal("cyberchef", id);
        Assert.Equal(Path.Combine(folder, "bin", "run.sh"), path);
        Assert.Equal("echo hi", await File.ReadAllTextAsync(path));
        var view = Assert.Single(catalogue.Views(config));
        Assert.Equal((ToolStatus.Running, 0d), (view.Status, view.Progress));
        Assert.Contains(evidence.Take(), r => r.PayloadJson.Contains("toolLaunched", StringComparison.Ordinal));
    }

    [Fact]
    public async Task A_tool_whose_download_keeps_failing_its_hash_is_written_off()
    {
        var zip = Zip(("run.exe", [1, 2, 3]));
        var tool = Entry("ghidra", zip, "run.exe");
        // The served archive differs from the one hashed into the entry, so every download fails
        // verification.
        var (catalogue, launcher, _) = Catalogue(Bundle(new() { ["/bundle/ghidra.zip"] = Zip(("run.exe", [6, 6, 6])) }));
        await catalogue.InitialiseAsync(CancellationToken.None);

        // The first two failed attempts leave the tool Absent. The third writes it off as Corrupt,
        // and Views keeps reporting that.
        Assert.Equal(ToolStatus.Absent, await catalogue.EnsureAndLaunchAsync(tool));
        Assert.Equal(ToolStatus.Absent, await catalogue.EnsureAndLaunchAsync(tool));
        Assert.Equal(ToolStatus.Corrupt, await catalogue.EnsureAndLaunchAsync(tool));
        Assert.Equal(ToolStatus.Corrupt, Assert.Single(catalogue.Views(new ConfigDocument(Guid.Empty, 1, [], [tool]))).Status);
        Assert.Empty(launcher.Launched);
    }

    [Fact]
    public async Task An_exec_or_an_entry_that_climbs_out_of_the_tool_folder_is_refused()
    {
        var zip = Zip(("run.exe", [1]));
        // The download itself verifies here, so Corrupt can only come from refusing an exec path
        // that climbs out of the tool folder.
        var escaping = Entry("nmap", zip, "../../evil.exe");
        var (catalogue, launcher, _) = Catalogue(Bundle(new() { ["/bundle/nmap.zip"] = zip }));
        await catalogue.InitialiseAsync(CancellationToken.None);
        Assert.Equal(ToolStatus.Corrupt, await catalogue.EnsureAndLaunchAsync(escaping));
        Assert.Empty(launcher.Launched);

        var folder = TestKit.TempFolder();
        var archive = Path.Combine(folder, "bad.zip");
        await File.WriteAllBytesAsync(archive, Zip(("ok.txt", [1]), ("../escaped.txt", [2])));
        // One escaping entry fails the whole archive. No partial tool folder is left, and nothing
        // is written beside it.
        Assert.False(await ToolExtractor.ExtractAsync(archive, Path.Combine(folder, "tool"), CancellationToken.None));
        Assert.False(Directory.Exists(Path.Combine(folder, "tool")));
        Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
    }

    [Fact]
    public void Exec_paths_resolve_only_inside_the_tool_folder()
    {
        // The test never creates this folder.
        var root = Path.Combine(Path.GetTempPath(), "tools", "ghidra");
        // A backslash in the exec path is accepted and mapped to the platform separator, as the
        // expected path built with Path.Combine shows.
        Assert.True(ToolPaths.TryResolveExec(root, @"bin\ghidraRun.bat", out var full));
        Assert.Equal(Path.Combine(root, "bin", "ghidraRun.bat"), full);
        // Refused: empty, Unix-rooted, drive-rooted and UNC paths, "." (the root itself rather
        // than a file), and a sibling folder whose name only starts with "ghidra". Containment is
        // therefore judged by path element, not by string prefix.
        foreach (var exec in new[] { "", "/etc/passwd", @"C:\Windows\cmd.exe", @"\\server\share\x.exe", "../ghidra-evil/x.exe", "." })
            Assert.False(ToolPaths.TryResolveExec(root, exec, out _), exec);
        // A tool id that climbs is rejected by throwing, not by returning false.
        Assert.Throws<ArgumentException>(() => ToolPaths.Root(root, "../up"));
    }

    [Fact]
    public void A_tools_state_puts_running_first_then_locked_corrupt_and_progress()
    {
        // 1536 bytes is exactly 1.5 × 1024, which is shown as "1.5 KB" when the tool is absent.
        var tool = new ToolEntry("t", "T", "t.zip", "", 1536, "t.exe", true, false);
        // A true fourth argument wins even over a disabled tool. A disabled tool that is otherwise
        // set to Corrupt shows as Locked instead.
        Assert.Equal((ToolStatus.Running, "Open"), Shown(ToolState.Derive(tool with { Enabled = false }, true, true, true, null)));
        Assert.Equal((ToolStatus.Locked, "Locked by your lecturer"), Shown(ToolState.Derive(tool with { Enabled = false }, true, true, false, null)));
        Assert.Equal(ToolStatus.Corrupt, ToolState.Derive(tool, true, true, false, 0.5).Status);
        // A progress of 0.4 means Fetching, with the detail "40%".
        Assert.Equal((ToolStatus.Fetching, "40%"), Shown(ToolState.Derive(tool, true, false, false, 0.4)));
        Assert.Equal((ToolStatus.Absent, "1.5 KB"), Shown(ToolState.Derive(tool, false, false, false, null)));
        Assert.Equal((ToolStatus.Ready, "Ready"), Shown(ToolState.Derive(tool, true, false, false, null)));

        static (ToolStatus, string) Shown(ToolView view) => (view.Status, view.Detail);
    }

    [AvaloniaFact]
    public async Task The_cheatsheets_are_arranged_by_their_titles_searched_and_shown()
    {
        // Only the two pictures become sheets; readme.txt is left out.
        var zip = Zip(("sheets/zz_last.png", Png), ("sheets/nmap_flags.png", Png), ("readme.txt", [1]));
        // A title given with a backslash still matches the forward-slash entry. Titled sheets come
        // first, and untitled ones are named from the file, so "zz_last" becomes "zz last".
        var titles = new[] { new PictureTitle(@"sheets\nmap_flags.png", "Nmap flags") };
        var tool = Entry("sheets", zip, "sheets/nmap_flags.png", titles);
        // The disabled entry is never served, yet the gallery still lists it as locked.
        var locked = Entry("later", zip, "x.png", enabled: false);
        var (catalogue, _, _) = Catalogue(Bundle(new() { ["/bundle/sheets.zip"] = zip }));
        await catalogue.InitialiseAsync(CancellationToken.None);

        var sheets = await catalogue.PicturesInAsync(tool, CancellationToken.None);
        Assert.Equal(["Nmap flags", "zz last"], sheets.Select(s => s.Title));

        var config = new ConfigDocument(Guid.Empty, 1, [], [tool, locked]);
        // The config getter reads the local variable on every call, so reassigning config below
        // changes what Reload sees.
        var gallery = new PicturesWindow(catalogue, () => config, () => { });
        gallery.Show();
        // Loading is asynchronous. The dispatcher is pumped up to 100 times, 10 ms apart, until
        // the titled sheet appears.
        for (var i = 0; i < 100 && Texts(gallery).All(t => t != "Nmap flags"); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Contains("Locked by your lecturer.", Texts(gallery));
        // A group caption is the tool's display name followed by the sheet title.
        Assert.Contains("SHEETS: Nmap flags", Texts(gallery));

        // Search filters on title text, so "last" keeps only "zz last".
        gallery.FindDescendant<TextBox>().Text = "last";
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("zz last", Texts(gallery));
        Assert.DoesNotContain("Nmap flags", Texts(gallery));

        // A config that drops the group takes the picture on screen with it.
        config = config with { Tools = [locked] };
        gallery.Reload();
        Assert.DoesNotContain("SHEETS: Nmap flags", Texts(gallery));

        // A picture tool's row opens the picture viewer rather than launching anything.
        PictureRequest? request = null;
        // Subscribe before launching so the request is caught.
        catalogue.PictureRequested += (_, r) => request = r;
        // A picture tool returns Ready rather than Running and never reaches the launcher. The
        // request points at the exec picture.
        Assert.Equal(ToolStatus.Ready, await catalogue.EnsureAndLaunchAsync(tool));
        Assert.EndsWith("nmap_flags.png", request!.Path, StringComparison.Ordinal);
    }

    [Fact]
    public void Cheatsheets_keep_the_first_title_for_a_path_and_name_the_rest_from_their_files()
    {
        // "B/two-words.png" is dropped as a duplicate of the first path, so paths compare without
        // case. "/a.png" loses its leading slash. The titles list sets the order: "c.png" keeps
        // its place but gets its name from the file because its title is blank, "missing.png" has
        // no file and is dropped, and the first title for "a.png" wins. A hyphen becomes a space.
        var items = Cheatsheets.Arrange(
            ["b/Two-Words.png", "/a.png", "B/two-words.png", "c.png"],
            [new PictureTitle("c.png", "  "), new PictureTitle("missing.png", "Gone"), new PictureTitle("a.png", "First"), new PictureTitle("a.png", "Second")]);
        Assert.Equal(
            [("c.png", "c"), ("a.png", "First"), ("b/Two-Words.png", "Two Words")],
            items.Select(i => (i.Path, i.Title)));
    }

    [AvaloniaFact]
    public async Task The_journal_is_downloaded_verified_kept_and_shown_in_the_panel()
    {
        var good = "week 1 notes"u8.ToArray();
        var handler = new Handler(r => r.Path switch
        {
            "/j/notes.txt" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(good) },
            "/j/bad.txt" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent("tampered"u8.ToArray()) },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var folder = TestKit.TempFolder();
        // The link name climbs, yet the file lands as notes.txt. The hash is upper-case hex, which
        // the fetcher accepts.
        var list = new JournalList(true, [new JournalFileLink("../notes.txt", "https://files.test/j/notes.txt", Convert.ToHexString(SHA256.HashData(good)), good.Length)]);
        var evidence = new EvidenceBatcher(new string('0', 64));
        // The list provider reads the local list on every call, so each reassignment below changes
        // what the next pass fetches.
        var fetcher = new JournalFetcher(new HttpClient(handler), folder, _ => Task.FromResult(list), _ => true, evidence);
        var panel = new ToolPanel();

        // Each state change is forwarded to the panel, which fills its text and enables its
        // button.
        fetcher.Changed += (_, state) => panel.ShowJournal(state);
        Assert.Equal(JournalStage.Ready, await fetcher.TryOnceAsync(CancellationToken.None));
        Assert.Equal("week 1 notes", await File.ReadAllTextAsync(Path.Combine(folder, "notes.txt")));
        Assert.Equal($"Your journal is in {folder}.", panel.FindControl<TextBlock>("JournalText")!.Text);
        Assert.True(panel.FindControl<Button>("JournalButton")!.IsEnabled);
        // A later start finds the copy held open by an editor: that pass fails, to be retried.
        await using (new FileStream(Path.Combine(folder, "notes.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(JournalStage.Failed, await new JournalFetcher(new HttpClient(handler), folder, _ => Task.FromResult(list), _ => true, evidence).TryOnceAsync(CancellationToken.None));

        // The stated size matches the eight served bytes, but the hash does not.
        list = new JournalList(true, [new JournalFileLink("bad.txt", "https://files.test/j/bad.txt", new string('a', 64), 8)]);
        Assert.Equal(JournalStage.Failed, await fetcher.TryOnceAsync(CancellationToken.None));
        // A failed download leaves no file behind, and the earlier copy survives.
        Assert.Equal(["notes.txt"], Directory.GetFiles(folder).Select(Path.GetFileName));
        Assert.Contains(evidence.Take(), r => r.PayloadJson.Contains("journalCorrupt", StringComparison.Ordinal));

        // This time the hash is correct, but the link is plain http, and that is enough for the
        // pass to fail.
        list = new JournalList(true, [new JournalFileLink("plain.txt", "http://files.test/j/bad.txt", Convert.ToHexString(SHA256.HashData("tampered"u8)), 8)]);
        Assert.Equal(JournalStage.Failed, await fetcher.TryOnceAsync(CancellationToken.None));
        // An empty list gives Missing, not Failed.
        list = new JournalList(true, []);
        Assert.Equal(JournalStage.Missing, await fetcher.TryOnceAsync(CancellationToken.None));
    }

    [Fact]
    public void Journal_names_keep_only_a_safe_last_element()
    {
        // Only the last element is kept, whichever separator is used. The characters ':' and '?'
        // become underscores, a leading dot gets the "journal" prefix, and a name made only of
        // dots and spaces becomes "journal".
        Assert.Equal("notes.txt", JournalFetcher.SafeName(@"..\..\notes.txt"));
        Assert.Equal("a_b_.pdf", JournalFetcher.SafeName("a:b?.pdf"));
        Assert.Equal("journal.bashrc", JournalFetcher.SafeName(".bashrc"));
        Assert.Equal("journal", JournalFetcher.SafeName(" ... "));
    }

    /// <summary>
    /// Collects every TextBlock's text in the logical tree, with null read as empty.
    /// </summary>
    private static List<string> Texts(Control root)
        => root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    /// <summary>Holds the download's progress reports for the test to deliver; everything else runs as usual.</summary>
    private sealed class HeldProgress : SynchronizationContext
    {
        /// <summary>
        /// A concurrent queue, because Post can be called from thread-pool threads during the
        /// download.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Report, object? Value)> Reports { get; } = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            // Only posts whose state is a double are held, which are the progress values.
            // Everything else goes to the base Post and runs on the thread pool.
            if (state is double) Reports.Enqueue((d, state));
            else base.Post(d, state);
        }
    }

    /// <summary>The test's launcher: what the catalogue asked it to start.</summary>
    private sealed class Launcher : IToolLauncher
    {
        public List<(string Id, string Path, string Folder)> Launched { get; } = [];

        public Task<bool> LaunchAsync(string toolId, string path, string workingDirectory, CancellationToken ct)
        {
            Launched.Add((toolId, path, workingDirectory));
            // Every launch reports success.
            return Task.FromResult(true);
        }

        public bool OpenFile(string path) => true;

        /// <summary>
        /// A tool counts as running once it has been launched and never stops, which is why the
        /// view stays Running.
        /// </summary>
        public bool IsRunning(string toolId) => Launched.Any(l => l.Id == toolId);
    }
}

/// <summary>
/// Extension helpers for searching a control's logical tree in the UI tests.
/// </summary>
internal static class TreeSearch
{
    /// <summary>
    /// First throws when no descendant of the type exists, so a missing control fails the test at
    /// once.
    /// </summary>
    public static T FindDescendant<T>(this Control root) where T : Control
        => Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<T>().First();

    public static IEnumerable<Avalonia.LogicalTree.ILogical> GetLogicalDescendants(this Control root)
        => Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root);
}
