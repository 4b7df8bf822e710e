/*
 * Runs the signed-in session against an in-process handler that answers by request path. It checks
 * heartbeats, signed configuration, the upload and hash chain of evidence, the browser hold and
 * its recording, desktop tool launch, work folder backup and restore, restart, and window close.
 * Handler keeps every request, so each test can read what was sent to a path. Sessions come from
 * TestKit.Session over a temporary folder and are disposed with await using, and several tests
 * check uploaded evidence only after disposal. Ack answers evidence the way an accepting server
 * would, so the chain advances.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Proctor.Agent.Core;
using Proctor.Agent.Net;
using Proctor.Agent.Platform;
using Proctor.Agent.Tools;
using Proctor.Agent.Ui;
using Proctor.Agent.Work;
using Proctor.Shared;
using Xunit;

namespace Proctor.Agent.Tests;

/// <summary>The signed-in session, joined as App joins it, against the test's own server.</summary>
public class SessionTests
{
    /// <summary>
    /// Fixed when the class loads, one hour ahead, and used as the session end in heartbeat
    /// replies.
    /// </summary>
    private static readonly DateTimeOffset End = DateTimeOffset.UtcNow.AddHours(1);

    /// <summary>
    /// Echoes the last row's chain hash and the row count, accepting the whole batch. The batch
    /// must have at least one row.
    /// </summary>
    private static HttpResponseMessage Ack(Received r)
    {
        var batch = System.Text.Json.JsonSerializer.Deserialize(r.Text, ProctorJsonContext.Default.EvidenceBatch)!;
        return TestKit.Json(new EvidenceAck(batch.Rows[^1].ChainHash, batch.Rows.Count), ProctorJsonContext.Default.EvidenceAck);
    }

    [AvaloniaFact]
    public async Task A_heartbeat_sets_the_banner_and_a_staff_EndSession_ends_the_session()
    {
        // Every beat reports Secure with 3725 seconds left and carries an EndSession command, so
        // the first beat should both set the banner and end the session.
        var handler = new Handler(r => r.Path switch
        {
            "/hb" => TestKit.Json(new HeartbeatResponse(SessionState.Secure, 0, End, 3725,
                [new AgentCommand(AgentCommandKind.EndSession, null)]), ProctorJsonContext.Default.HeartbeatResponse),
            "/ev" => Ack(r),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        await using var session = TestKit.Session(handler, TestKit.TempFolder());
        var banner = new BannerWindow();
        BannerView? seen = null;
        // StartAsync runs on a pool thread, so the window update is posted to the dispatcher and
        // carried out later by RunJobs.
        session.BannerChanged += (_, view) => { seen = view; Avalonia.Threading.Dispatcher.UIThread.Post(() => banner.Update(view)); };
        var ended = new TaskCompletionSource();
        session.Ended += (_, _) => ended.TrySetResult();
        using var stop = new CancellationTokenSource();

        var running = Task.Run(() => session.StartAsync([], stop.Token));
        // Waits at most two loop intervals; if the delay wins, Assert.Same fails. The loop must
        // then be cancelled, and its task ends in cancellation.
        var finished = await Task.WhenAny(ended.Task, Task.Delay(AgentLoop.Interval * 2));
        await stop.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);

        Assert.Same(ended.Task, finished);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // 3725 seconds is 1 h 2 min 5 s, so the countdown reads 1:02.
        Assert.Equal("● SECURE   a1234567  Sam Rivera   Rm B2.14   1:02 left", seen!.Label);
        Assert.Equal(seen.Label, banner.FindControl<TextBlock>("LabelText")!.Text);
        var heartbeat = System.Text.Json.JsonSerializer.Deserialize(handler.To("/hb")[0].Text, ProctorJsonContext.Default.HeartbeatRequest)!;
        Assert.Equal("token-1", heartbeat.SessionToken);
        // Carries the bin: prefix that IntegrityDigest.Of produces.
        Assert.StartsWith("bin:", heartbeat.IntegrityDigest, StringComparison.Ordinal);
        // The clean exit's marker closes the evidence.
        Assert.Equal("CleanExit", handler.Evidence()[^1].Event);
    }

    [Fact]
    public async Task A_signed_revision_is_taken_and_a_forged_one_is_refused_and_recorded()
    {
        var eventId = Guid.NewGuid();
        // Two independent keys: the session trusts only the first, so revision 2, signed with the
        // second, cannot verify.
        var (key, sign) = TestKit.SigningKey();
        var (_, forge) = TestKit.SigningKey();
        var site = new SiteEntry("ctfd", TestKit.Server, "Challenges", true, null);
        var handler = new Handler(r => r.Path switch
        {
            var p when p == $"/cfg/{eventId}/1" => TestKit.Json(sign(new ConfigDocument(eventId, 1, [site], [])), ProctorJsonContext.Default.SignedConfig),
            var p when p == $"/cfg/{eventId}/2" => TestKit.Json(forge(new ConfigDocument(eventId, 2, [], [])), ProctorJsonContext.Default.SignedConfig),
            "/ev" => Ack(r),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });

        // The handler serves each revision at /cfg/{event}/{rev}. Revision 1 verifies, becomes the
        // config and raises ConfigChanged once.
        await using (var session = TestKit.Session(handler, TestKit.TempFolder(), key, configRev: 1, eventId))
        {
            var changed = 0;
            session.ConfigChanged += (_, _) => changed++;
            await session.RefetchConfigAsync(CancellationToken.None);
            Assert.Equal(1, session.Config.Rev);
            Assert.Equal(1, changed);
        }

        // Revision 2 fails verification, so the session keeps its empty starting config at
        // revision 0 and records a tamper event. That event is found among the uploads after both
        // sessions are disposed.
        await using (var session = TestKit.Session(handler, TestKit.TempFolder(), key, configRev: 2, eventId))
        {
            await session.RefetchConfigAsync(CancellationToken.None);
            Assert.Equal(0, session.Config.Rev);
            Assert.Empty(session.Config.Sites);
        }
        Assert.Contains(handler.Evidence(), e => e.Row.Kind == EvidenceKind.Tamper && e.Event == "configRejected");
    }

    [Fact]
    public async Task Evidence_goes_up_chained_with_the_heartbeat_and_stops_for_good_on_a_broken_chain()
    {
        var refuse = false;
        var uploads = 0;
        // This starting head becomes the first row's previous hash.
        var batcher = new EvidenceBatcher(new string('0', 64));
        var handler = new Handler(r =>
        {
            // An event recorded while the first batch is on its way, old enough for the next beat to flush.
            if (r.Path == "/ev" && uploads++ == 0) batcher.Add(DateTimeOffset.UtcNow.AddMinutes(-1), EvidenceKind.Activity, "{}");
            return r.Path switch
            {
                "/hb" => TestKit.Json(new HeartbeatResponse(SessionState.Secure, 0, End, 60, []), ProctorJsonContext.Default.HeartbeatResponse),
                "/ev" when refuse => new HttpResponseMessage(HttpStatusCode.Conflict),
                "/ev" => Ack(r),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            };
        });
        await using var session = TestKit.Session(handler, TestKit.TempFolder());
        // The test drives single ticks instead of running the loop, so each upload can be
        // inspected in turn.
        var loop = new AgentLoop(session, batcher, "a1234567", "Sam Rivera", "B2.14");
        for (var i = 0; i < 100; i++) batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, EvidencePayload.Of(("n", i.ToString(System.Globalization.CultureInfo.InvariantCulture))));

        await loop.TickAsync("token-1", CancellationToken.None);
        var sent = System.Text.Json.JsonSerializer.Deserialize(handler.To("/ev")[0].Text, ProctorJsonContext.Default.EvidenceBatch)!.Rows;
        Assert.Equal(100, sent.Count);
        Assert.Equal(new string('0', 64), sent[0].PrevHash);
        // Assert.All gives the index within the skipped sequence, so row i+1 is checked against
        // sent[i], the row before it. Each chain hash must also match a fresh computation from its
        // row's own fields.
        Assert.All(sent.Skip(1), (row, i) => Assert.Equal(sent[i].ChainHash, row.PrevHash));
        Assert.All(sent, row => Assert.Equal(EvidenceChain.ComputeHash(row.At, row.Kind, row.PayloadJson, row.PrevHash), row.ChainHash));

        // The server acknowledged the first batch only, yet what came during the upload goes on the chain.
        batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, "{}");
        // The second batch holds two rows. The first is the row added during the first upload,
        // linked to the first batch's last row; the second is the row added just now, linked to
        // it. The batcher's head ends on the newest row.
        await loop.TickAsync("token-1", CancellationToken.None);
        var next = System.Text.Json.JsonSerializer.Deserialize(handler.To("/ev")[1].Text, ProctorJsonContext.Default.EvidenceBatch)!.Rows;
        Assert.Equal([sent[^1].ChainHash, next[0].ChainHash], next.Select(row => row.PrevHash));
        Assert.Equal(next[^1].ChainHash, batcher.Head);

        // Evidence is now answered with 409 Conflict. The batcher marks its chain broken and stops
        // asking to flush, even a minute later with a row waiting.
        refuse = true;
        for (var i = 0; i < 100; i++) batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, "{}");
        await loop.TickAsync("token-1", CancellationToken.None);
        Assert.True(batcher.IsChainBroken);
        batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, "{}");
        Assert.False(batcher.ShouldFlush(DateTimeOffset.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public async Task The_browser_is_held_until_the_configuration_allows_home_and_everything_it_does_is_recorded()
    {
        var eventId = Guid.NewGuid();
        var (key, sign) = TestKit.SigningKey();
        var handler = new Handler(r => r.Path switch
        {
            var p when p == $"/cfg/{eventId}/1" => TestKit.Json(
                sign(new ConfigDocument(eventId, 1, [new SiteEntry("ctfd", TestKit.Server, "Challenges", true, null)], [])),
                ProctorJsonContext.Default.SignedConfig),
            "/ev" => Ack(r),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        // Before any configuration, attaching sets the session cookie from the session token,
        // blanks the page with a waiting message and navigates nowhere.
        var browser = new RecordingBrowser();
        await using (var session = TestKit.Session(handler, TestKit.TempFolder(), key, configRev: 1, eventId))
        {
            await session.AttachBrowserAsync(new Surface(browser), TestKit.Server, CancellationToken.None);
            Assert.Equal(("proctor_sid", "token-1", "proctor.test"), browser.Cookie);
            Assert.StartsWith("Waiting for the exam configuration", browser.Blank, StringComparison.Ordinal);
            Assert.Empty(browser.Visited);

            // Once the signed config arrives, the session goes to the site's address. The filter
            // accepts paths under it and refuses other hosts.
            await session.RefetchConfigAsync(CancellationToken.None);
            Assert.Equal([TestKit.Server], browser.Visited);
            Assert.True(browser.NavigationFilter!(TestKit.Server + "challenges"));
            Assert.False(browser.NavigationFilter!("https://chatgpt.com/"));

            // Browser events become evidence: the refused navigation, flagged as an AI platform,
            // and the finished download, recorded as downloaded.
            browser.Raise(new NavigationAttempt(DateTimeOffset.UtcNow, "https://chatgpt.com/", false));
            browser.Raise(new DownloadResult(DateTimeOffset.UtcNow, TestKit.Server + "files/a.zip", "/tmp/a.zip", true, null, true));
        }
        var navigation = Assert.Single(handler.Evidence(), e => e.Row.Kind == EvidenceKind.Navigation).Row.PayloadJson;
        // Payload values are JSON strings, so the match is on quoted false and true.
        Assert.Contains("\"allowed\":\"false\"", navigation, StringComparison.Ordinal);
        Assert.Contains("\"aiPlatform\":\"true\"", navigation, StringComparison.Ordinal);
        Assert.Contains(handler.Evidence(), e => e.Event == "downloaded");
    }

    [Fact]
    public async Task A_desktop_tool_shortcut_found_in_Desktop_Tools_launches_through_the_platform()
    {
        var folder = TestKit.TempFolder();
        var shortcut = Path.Combine(folder, "Ghidra.lnk");
        // An executable stands in for the shortcut, so the shell can start it here.
        await File.WriteAllTextAsync(shortcut, "#!/bin/sh\nsleep 3\n");
        // The script sleeps three seconds, so it is still running when IsToolRunning is checked.
        // SetUnixFileMode makes it executable and is not supported on Windows.
        File.SetUnixFileMode(shortcut, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var handler = new Handler(r => r.Path == "/ev" ? Ack(r) : new HttpResponseMessage(HttpStatusCode.NotFound));

        await using (var session = TestKit.Session(handler, TestKit.TempFolder()))
        {
            // Find skips the folder that does not exist and names the tool after the file without
            // its extension, prefixed with desktop:.
            var tool = Assert.Single(DesktopTools.Find([Path.Combine(folder, "missing"), folder], File.Exists));
            Assert.Equal(("desktop:Ghidra", "Ghidra"), (tool.Id, tool.Label));

            await session.LaunchDesktopToolAsync(tool);
            Assert.True(session.IsToolRunning("desktop:Ghidra"));
        }
        Assert.Contains(handler.Evidence(), e => e.Event == "toolLaunched");
    }

    [Fact]
    public async Task The_work_folder_goes_up_when_it_changes_and_comes_back_into_an_empty_one()
    {
        byte[]? latest = null;
        // Plays the work endpoints. An upload must carry the lowercase hex SHA-256 of its body in
        // X-Proctor-Sha256 and becomes the latest copy, which a download returns with the same
        // header.
        var handler = new Handler(r =>
        {
            if (r.Path == "/work/snapshot")
            {
                Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(r.Bytes)), r.Header("X-Proctor-Sha256"));
                latest = r.Bytes;
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            if (r.Path == "/work/latest" && latest is not null)
            {
                var answer = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(latest) };
                answer.Headers.Add("X-Proctor-Sha256", Convert.ToHexStringLower(SHA256.HashData(latest)));
                return answer;
            }
            return r.Path == "/ev" ? Ack(r) : new HttpResponseMessage(HttpStatusCode.NotFound);
        });
        var work = TestKit.TempFolder();
        Directory.CreateDirectory(Path.Combine(work, "notes"));
        await File.WriteAllTextAsync(Path.Combine(work, "notes", "flag.txt"), "CTF{kept}");
        var batcher = new EvidenceBatcher(new string('0', 64));

        await using var session = TestKit.Session(handler, TestKit.TempFolder());
        var messages = new List<string>();
        var backup = new WorkBackup(work, session, batcher);
        backup.Message += (_, m) => messages.Add(m);
        using (var stop = new CancellationTokenSource())
        {
            var running = backup.RunAsync(stop.Token);
            // Polls every 20 ms, for about 10 seconds at most, until the first snapshot arrives,
            // then stops the loop, which ends in cancellation.
            for (var i = 0; latest is null && i < 500; i++) await Task.Delay(20);
            await stop.CancelAsync();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        }
        // One empty message: the round went through and any notice to the student is cleared.
        Assert.Equal([""], messages);
        using (var zip = new ZipArchive(new MemoryStream(Assert.IsType<byte[]>(latest))))
        {
            // One entry, the file, under a forward-slash path relative to the work folder, with no
            // separate entry for its folder.
            Assert.Equal("notes/flag.txt", Assert.Single(zip.Entries).FullName);
        }

        var fresh = TestKit.TempFolder();
        // Restoring into an empty folder fetches the latest copy, returns 1 for the single file
        // and rebuilds it with its contents.
        Assert.Equal(1, await new WorkBackup(fresh, session, batcher).RestoreAsync(CancellationToken.None));
        Assert.Equal("CTF{kept}", await File.ReadAllTextAsync(Path.Combine(fresh, "notes", "flag.txt")));
    }

    [Fact]
    public async Task A_work_folder_over_the_cap_is_not_sent_and_the_student_is_told()
    {
        var handler = new Handler(r => new HttpResponseMessage(HttpStatusCode.OK));
        var work = TestKit.TempFolder();
        // SetLength makes a 51 MiB file without writing any data. That size is over the cap, so
        // the round reports OverCapMessage for it and posts nothing.
        await using (var big = File.Create(Path.Combine(work, "capture.pcap"))) big.SetLength(51L * 1024 * 1024);
        await using var session = TestKit.Session(handler, TestKit.TempFolder());
        var backup = new WorkBackup(work, session, new EvidenceBatcher(new string('0', 64)));
        var told = new TaskCompletionSource<string>();
        backup.Message += (_, m) => told.TrySetResult(m);
        using var stop = new CancellationTokenSource();

        _ = backup.RunAsync(stop.Token);
        Assert.Equal(WorkFolder.OverCapMessage(51L * 1024 * 1024), await told.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await stop.CancelAsync();
        Assert.Empty(handler.To("/work/snapshot"));

        // With the large file gone the folder is what was last sent again, and the next round clears the message.
        File.Delete(Path.Combine(work, "capture.pcap"));
        // A fresh completion source catches the message from a second run of the same backup.
        told = new TaskCompletionSource<string>();
        using var again = new CancellationTokenSource();
        _ = backup.RunAsync(again.Token);
        Assert.Equal("", await told.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await again.CancelAsync();
    }

    [AvaloniaFact]
    public async Task Restart_asks_first_tells_the_server_once_and_hands_over()
    {
        var owner = new Avalonia.Controls.Window();
        owner.Show();
        var prompt = new RestartPrompt();
        // ShowDialog returns before the click, and its task completes with true once Restart is
        // clicked.
        var answer = prompt.ShowDialog<bool>(owner);
        Click(prompt, "Restart");
        Assert.True(await answer);

        var handler = new Handler(r => new HttpResponseMessage(HttpStatusCode.OK));
        await using var session = TestKit.Session(handler, TestKit.TempFolder());
        var requested = 0;
        session.RestartRequested += (_, _) => requested++;
        // The student's restart tells the server and raises RestartRequested. The later
        // command-path call adds neither a second request nor a second event.
        await session.RestartAsync("student");
        await session.RestartAsync(CancellationToken.None);

        Assert.Equal(1, requested);
        var told = System.Text.Json.JsonSerializer.Deserialize(Assert.Single(handler.To("/session/restart")).Text, ProctorJsonContext.Default.RestartRequest);
        Assert.Equal(new RestartRequest("token-1", "student"), told);
    }

    [AvaloniaFact]
    public async Task A_close_is_refused_minimised_and_recorded_and_the_ending_app_sends_its_marker()
    {
        var window = new WorkbenchWindow();
        var attempts = 0;
        window.CloseAttempted += (_, _) => attempts++;
        window.Show();
        window.SetLoadingStep("Opening the challenges.");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal("Opening the challenges.", window.FindControl<Avalonia.Controls.TextBlock>("LoadingStep")!.Text);
        // The first Close is refused: the window stays visible, is minimised and raises
        // CloseAttempted once. Only after AllowClose is set does Close hide it.
        window.Close();
        Assert.True(window.IsVisible);
        Assert.Equal(Avalonia.Controls.WindowState.Minimized, window.WindowState);
        Assert.Equal(1, attempts);
        window.AllowClose = true;
        window.Close();
        Assert.False(window.IsVisible);

        var handler = new Handler(r => r.Path == "/ev" ? Ack(r) : new HttpResponseMessage(HttpStatusCode.OK));
        await using var session = TestKit.Session(handler, TestKit.TempFolder());
        session.RecordActivity("mainWindowCloseAttempted");
        // Ending sends the recorded activity, then a reconciliation marker named SessionEnding
        // chained directly after it.
        await session.OnSessionEndingAsync();
        var sent = handler.Evidence();
        Assert.Equal(["mainWindowCloseAttempted", "SessionEnding"], sent.Select(e => e.Event));
        Assert.Equal(EvidenceKind.ReconciliationMarker, sent[1].Row.Kind);
        Assert.Equal(sent[0].Row.ChainHash, sent[1].Row.PrevHash);
    }

    /// <summary>
    /// Clicks the first button in the logical tree whose content equals the text. First throws if
    /// no button matches.
    /// </summary>
    internal static void Click(Avalonia.Controls.Window window, string content)
    {
        var button = Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window)
            .OfType<Avalonia.Controls.Button>().First(b => Equals(b.Content, content));
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    /// <summary>The test's browser: what the session asks of it, kept.</summary>
    private sealed class RecordingBrowser : IWebBrowser
    {
        public List<string> Visited { get; } = [];
        public string? Blank { get; private set; }
        public (string, string, string)? Cookie { get; private set; }
        public Func<string, bool>? NavigationFilter { get; set; }
        public event EventHandler<NavigationAttempt>? NavigationAttempted;
        public event EventHandler<DownloadResult>? DownloadFinished;
        public event EventHandler? PageLoaded;

        public void Raise(NavigationAttempt attempt) => NavigationAttempted?.Invoke(this, attempt);
        public void Raise(DownloadResult download) => DownloadFinished?.Invoke(this, download);

        /// <summary>
        /// Records the URL and raises PageLoaded at once, so the session sees a loaded page without
        /// a real browser.
        /// </summary>
        public Task NavigateAsync(string url, CancellationToken ct) { Visited.Add(url); PageLoaded?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
        public void GoBack() { }
        public void Reload() { }
        public Task BlankAsync(string message, CancellationToken ct) { Blank = message; return Task.CompletedTask; }
        public Task SetSessionCookieAsync(string name, string value, string host, CancellationToken ct) { Cookie = (name, value, host); return Task.CompletedTask; }
    }

    /// <summary>
    /// The session uses only Browser here. Control throws if it is read, and Ready and Failed drop
    /// their subscribers.
    /// </summary>
    private sealed class Surface(IWebBrowser browser) : IBrowsingSurface
    {
        public Avalonia.Controls.Control Control => throw new NotSupportedException();
        public IWebBrowser Browser => browser;
        public event EventHandler? Ready { add { } remove { } }
        public event EventHandler<Exception>? Failed { add { } remove { } }
    }
}
