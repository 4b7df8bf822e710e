using System.Security;
using Microsoft.Extensions.Logging;
using Proctor.Agent.Core;
using Proctor.Agent.Net;
using Proctor.Agent.Platform;
using Proctor.Agent.Tools;
using Proctor.Agent.Work;
using Proctor.Shared;

namespace Proctor.Agent;

/// <summary>
/// One signed-in exam session: locks the machine down, keeps the configuration current, records evidence,
/// keeps the tool alive and backs up the student's work.
/// </summary>
public sealed class AgentSession : IAgentTransport, IAgentActions, IWorkTransport, IAsyncDisposable
{
    private static readonly TimeSpan KeepAliveShouldAppearWithin = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan KeepAliveRetryAfter = TimeSpan.FromSeconds(30);

    /// <summary>How often the live Windows Firewall is compared with what the agent wrote.</summary>
    private static readonly TimeSpan FirewallCheckEvery = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan KeepAliveCheckEvery = TimeSpan.FromSeconds(1);

    private readonly ProctorClient _client;
    private readonly string _token;
    private readonly ConfigStore _config;
    private readonly EvidenceBatcher _batcher;
    private readonly IPlatformServices _platform;
    private readonly ILogger _log;
    private readonly ShutdownHandler _shutdown;
    private readonly AgentLoop _loop;
    private readonly WorkBackup _work;
    private (long Length, DateTime LastWrite)? _binaryStamp;
    private bool _binaryChangeReported;
    private DateTimeOffset _blockedConnectionsReadUpTo = DateTimeOffset.UtcNow;
    private string _binaryHash = "unknown-binary";
    private volatile bool _exited;
    private int _offeredRev;

    private readonly Guid _eventId;

    private readonly HostFilterProxy _filter;

    /// <summary>Hosts already reported as refused, so a page that retries does not flood the evidence.</summary>
    private readonly HashSet<string> _refusedReported = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _proctorHost;
    private readonly IReadOnlyList<string> _forwarded;
    private DateTimeOffset _effectiveEnd;
    private DateTimeOffset? _keepAliveUntil;
    private DateTimeOffset _keepAliveRetryAt = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _keepAliveLock = new(1, 1);

    private bool _keepAliveSeen;
    private DateTimeOffset? _keepAliveInstalledAt;
    private bool _keepAliveFailureReported;
    private readonly JournalFetcher _journal;

    /// <summary>Set once a restart has been asked for.</summary>
    private int _restarting;

    private IWebBrowser? _browser;
    private string? _homeUrl;
    private bool _homeShown;

    public AgentSession(
        ProctorClient client, AgentOptions options, IPlatformServices platform, ILoggerFactory loggers,
        LoginResponse login, string username, LabRoom location)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(login);
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(loggers);
        _client = client;
        _platform = platform;
        _log = loggers.CreateLogger<AgentSession>();
        _token = login.SessionToken;

        _offeredRev = login.ConfigRev;
        _config = new ConfigStore(options.ConfigPublicKey, login.EventId);
        _eventId = login.EventId;
        _proctorHost = new Uri(options.ServerBaseUrl).Host;
        // A missing list is treated as empty, so the keep-alive install is always given a list.
        _forwarded = options.Forwarded ?? [];
        _effectiveEnd = login.EffectiveEnd;

        _batcher = new EvidenceBatcher("0000000000000000000000000000000000000000000000000000000000000000");
        _shutdown = new ShutdownHandler(platform.Firewall, this);

        _loop = new AgentLoop(this, _batcher, username, login.DisplayName, location.Room)
        {
            ConfigRev = _config.Current.Rev,
            RefreshConfig = (rev, ct) =>
            {
                // Keep the highest revision offered so far, so an older offer arriving late never
                // lowers the target that RefetchConfigAsync fetches.
                _offeredRev = Math.Max(_offeredRev, rev);
                return RefetchConfigAsync(ct);
            },
            Actions = this,
            EffectiveEndSeen = end => _effectiveEnd = end,
        };

        var store = new ToolStore(options.ToolVolume);
        Catalogue = new ToolCatalogue(store, new ToolDownloader(client.Http, store), platform.ToolLauncher, _batcher, options.BundleBaseUrl);
        _work = new WorkBackup(store.WorkFolder, this, _batcher);
        _work.Message += (_, m) => WorkMessage?.Invoke(this, m);
        _journal = new JournalFetcher(
            client.Http, store.JournalFolder, ct => _client.GetJournalAsync(_token, ct), store.HasSpaceFor, _batcher);
        _journal.Changed += (_, state) => JournalChanged?.Invoke(this, state);
        // The filter calls back into AllowsHost for every host, so a newly accepted configuration
        // applies without restarting the proxy.
        _filter = new HostFilterProxy(AllowsHost, RecordRefusedHost, _log, 443);
        _filter.Start();
    }

    /// <summary>Port of the local browsing-filter proxy.</summary>
    public int BrowsingProxyPort => _filter.Port;

    private bool AllowsHost(string host) =>
        BrowsingAddresses.Allows(BrowsingAddresses.Hosts(_config.Current, _proctorHost), host);

    private void RecordRefusedHost(string host, int port)
    {
        lock (_refusedReported)
        {
            // The key includes the port, so the same host refused on another port is reported
            // again. Add returns false for a duplicate, and the lock keeps the check and the
            // insert in one step because HashSet is not thread-safe.
            if (!_refusedReported.Add($"{host}:{port}"))
            {
                return;
            }
        }

        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Network, EvidencePayload.Of(
            ("source", "browsingFilter"),
            ("host", host),
            ("port", port.ToString(System.Globalization.CultureInfo.InvariantCulture))));
    }

    public ToolCatalogue Catalogue { get; }

    public event EventHandler<string>? WorkMessage;

    public JournalState Journal => _journal.State;

    public event EventHandler<JournalState>? JournalChanged;

    /// <summary>
    /// Opens the fetched journal: the file itself when there is exactly one, otherwise its folder. The attempt
    /// is recorded in the evidence.
    /// </summary>
    public bool OpenJournal()
    {
        JournalState state = Journal;
        // Nothing is opened or recorded until the journal is ready and has at least one file.
        if (state.Stage != JournalStage.Ready || state.Files.Count == 0)
        {
            return false;
        }

        // Exactly one file opens that file; several open the folder that holds them.
        string target = state.Files.Count == 1 ? Path.Combine(state.Folder, state.Files[0]) : state.Folder;
        bool opened = _platform.ToolLauncher.OpenFile(target);
        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, EvidencePayload.Of(
            ("event", "journalOpened"),
            ("path", target),
            ("opened", opened ? "yes" : "no")));
        return opened;
    }

    public ConfigDocument Config => _config.Current;

    public event EventHandler? ConfigChanged;

    /// <summary>
    /// With no browser attached yet this does nothing, and nothing is queued.
    /// </summary>
    public Task OpenSiteAsync(string url, CancellationToken ct = default)
        => _browser is null ? Task.CompletedTask : _browser.NavigateAsync(url, ct);

    /// <summary>The student's own way back: Home returns to the exam-site entry point, not to whatever the
    /// window was sitting on when the student wandered off.</summary>
    public Task GoHomeAsync(CancellationToken ct = default)
        => _browser is null || _homeUrl is null ? Task.CompletedTask : _browser.NavigateAsync(_homeUrl, ct);

    public void GoBack() => _browser?.GoBack();

    public void Reload() => _browser?.Reload();

    public ILogger Log => _log;

    public event EventHandler<BannerView> BannerChanged
    {
        add => _loop.BannerChanged += value;
        remove => _loop.BannerChanged -= value;
    }

    public async Task StartAsync(IReadOnlyList<FirewallRule> allow, CancellationToken ct)
    {
        if (_platform.CanLockDown)
        {
            // Auditing is switched on before the lockdown, so connections blocked by the new rules
            // can appear in the security log from the start.
            await _platform.Firewall.EnableConnectionAuditingAsync(ct);
            await _platform.Firewall.ApplyLockdownAsync(allow, ct);
        }
        else
        {
            _log.LogWarning("Not running on Windows: nothing is locked down.");
        }

        // Fetched before the background tasks start, so the prefetch and the home page use the
        // newest revision offered at sign-in.
        await RefetchConfigAsync(ct);

        // Computed before anything else can run, so the integrity digest and the watch for the agent's own
        // binary both compare against what was actually starting.
        _binaryHash = await IntegrityDigest.HashBinaryAsync(Environment.ProcessPath, ct);
        _binaryStamp = OwnBinaryGuard.Stamp(Environment.ProcessPath);

        _ = Task.Run(() => SafelyAsync(() => _platform.WatchProcessesAsync(
            Supervisor.IsGuardian, RecordImpostor, RecordProcessStarted, RecordRunningAtStart, RecordCrashCopy, _log, ct)), ct);

        _ = Task.Run(() => SafelyAsync(() => ReportCrashesAsync(ct)), ct);

        _loop.IntegrityProvider = async token =>
        {
            // The agent's own binary could have been swapped between beats.
            CheckOwnBinary();
            string rules = await _platform.Firewall.CurrentRuleDigestAsync(token);
            return IntegrityDigest.Of(_binaryHash, rules);
        };

        _ = Task.Run(() => SafelyAsync(() => EnforceFirewallEverySecondAsync(ct)), ct);

        Supervisor.GuardianReplaced += (_, _) => _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
            ("event", "guardianKilled"),
            ("summary", "the tool's background process was killed; the tool started it again")));
        Liveness.AgentSuspended += (_, e) => _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
            ("event", "agentSuspended"),
            ("by", e.By),
            ("seconds", Seconds(e.Frozen)),
            ("summary", e.By == "keepAliveTask"
                ? "the tool was suspended for " + Seconds(e.Frozen) + "s; the scheduled check found it and resumed it"
                : "the tool was suspended for " + Seconds(e.Frozen) + "s; its background process found it and resumed it")));
        Liveness.AgentFrozen += (_, frozen) => _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
            ("event", "agentFrozen"),
            ("seconds", Seconds(frozen)),
            ("summary", "the tool stopped running for " + Seconds(frozen) + "s and then carried on")));
        Liveness.GuardianSuspended += (_, frozen) => _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
            ("event", "guardianSuspended"),
            ("seconds", Seconds(frozen)),
            ("summary", "the tool's background process was suspended for " + Seconds(frozen) + "s; the tool resumed it")));

        // The keep-alive task is only managed where the machine can be locked down, and
        // ExitCleanlyAsync removes it under the same condition.
        if (_platform.CanLockDown)
        {
            _ = Task.Run(() => SafelyAsync(() => KeepAliveAsync(ct)), ct);
        }

        // Awaited before the prefetch, which reads from the initialised catalogue.
        await Catalogue.InitialiseAsync(ct);
        _ = Task.Run(() => SafelyAsync(() => Catalogue.PrefetchEagerAsync(_config.Current, ct)), ct);
        _ = Task.Run(() => SafelyAsync(async () =>
        {
            int restored = await _work.RestoreAsync(ct);
            if (restored > 0)
            {
                _log.LogInformation("Restored {Count} file(s) from the latest work snapshot", restored);
            }

            await _work.RunAsync(ct);
        }), ct);

        _ = Task.Run(() => SafelyAsync(() => _journal.RunAsync(ct)), ct);

        // Runs until ct is cancelled, so StartAsync only returns when the session loop ends.
        await _loop.RunAsync(_token, ct);
    }

    /// <summary>
    /// Takes over the exam browser: governs its navigation and downloads, signs it in with the session cookie
    /// and opens the home page once the configuration in force allows it.
    /// </summary>
    public async Task AttachBrowserAsync(IBrowsingSurface surface, string proctorBaseUrl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(surface);
        IWebBrowser browser = surface.Browser;
        Govern(browser);

        string proctorHost = new Uri(proctorBaseUrl).Host;
        // The cookie is set before _browser is assigned, so OpenSiteAsync and GoHomeAsync do
        // nothing until the browser is signed in.
        await browser.SetSessionCookieAsync("proctor_sid", _token, proctorHost, ct);

        _browser = browser;
        _homeUrl = proctorBaseUrl;
        await ShowHomeWhenAllowedAsync(ct);
    }

    /// <summary>Governs a further browser and opens the given site in it.</summary>
    public Task AttachSiteBrowserAsync(IWebBrowser browser, string url, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(browser);
        Govern(browser);
        return browser.NavigateAsync(url, ct);
    }

    private void Govern(IWebBrowser browser)
    {
        browser.NavigationFilter = url => BrowserPolicy.ShouldAllow(_config.Current, url, out _);
        browser.NavigationAttempted += (_, attempt) => RecordNavigation(attempt);
        browser.DownloadFinished += (_, d) =>
        {
            _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, EvidencePayload.Of(
                ("event", d.Completed ? "downloaded" : "downloadFailed"),
                ("url", d.Url),
                ("path", d.Path),
                ("reason", d.Reason ?? "")));
            if (d.Completed)
            {
                _log.LogInformation("Downloaded {Url} to {Path} (mark of the web removed: {Removed})", d.Url, d.Path, d.MarkRemoved);
            }
            else
            {
                _log.LogWarning("Download of {Url} to {Path} was interrupted: {Reason}", d.Url, d.Path, d.Reason);
            }
        };
    }

    /// <summary>
    /// Opens the home page (once) as soon as the configuration in force allows it; until then the surface
    /// shows a holding message.
    /// </summary>
    private async Task ShowHomeWhenAllowedAsync(CancellationToken ct)
    {
        if (_homeShown || _browser is null || _homeUrl is null)
        {
            return;
        }

        // The home page stays held until the configuration in force allows it. RefetchConfigAsync
        // calls this again after each accepted revision.
        if (!BrowserPolicy.ShouldAllow(_config.Current, _homeUrl, out _))
        {
            _log.LogInformation(
                "Holding the surface: revision {Rev} in force does not allow {Url}.",
                _config.Current.Rev,
                _homeUrl);
            await _browser.BlankAsync(
                "Waiting for the exam configuration. If this does not clear in a minute, raise your hand.", ct);
            return;
        }

        await _browser.NavigateAsync(_homeUrl, ct);
        // Only marked as shown after navigation returns, so a failed navigation leaves the home
        // page to be opened on a later revision.
        _homeShown = true;
        _log.LogInformation("Browsing surface opened at {Url}", _homeUrl);
    }

    /// <summary>Records a navigation attempt, whether or not it was allowed.</summary>
    public void RecordNavigation(NavigationAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        // Evaluated only for the aiPlatform flag. Whether the attempt was allowed is taken from
        // the attempt itself.
        BrowserPolicy.ShouldAllow(_config.Current, attempt.Url, out bool aiPlatform);
        _batcher.Add(attempt.At, EvidenceKind.Navigation, EvidencePayload.Of(
            ("url", attempt.Url),
            ("allowed", attempt.Allowed ? "true" : "false"),
            ("aiPlatform", aiPlatform ? "true" : "false")));
    }

    public Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request, CancellationToken ct)
        => _client.HeartbeatAsync(request, ct);

    public Task<EvidenceOutcome> SendEvidenceAsync(EvidenceBatch batch, CancellationToken ct)
        => _client.SendEvidenceAsync(batch, ct);

    public async Task RefetchConfigAsync(CancellationToken ct)
    {
        // Nothing newer has been offered than what is held, so there is nothing to fetch. An equal
        // revision also stops here.
        if (_offeredRev <= _config.Current.Rev)
        {
            return;
        }

        SignedConfig? signed = await _client.FetchConfigAsync(_eventId, _offeredRev, ct);
        if (signed is null)
        {
            _log.LogWarning("Config revision {Rev} could not be fetched; retrying next beat.", _offeredRev);
            return;
        }

        if (_config.TryAccept(signed))
        {
            _loop.ConfigRev = _config.Current.Rev;
            _log.LogInformation("Config revision {Rev} accepted", _config.Current.Rev);
            ConfigChanged?.Invoke(this, EventArgs.Empty);

            // The home page may have been held back by the previous revision.
            await ShowHomeWhenAllowedAsync(ct);
        }
        else
        {
            _log.LogWarning("Config revision {Rev} rejected: bad signature, another event's, or not newer than {Held}.", signed.Document.Rev, _config.Current.Rev);
            _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
                ("event", "configRejected"),
                ("offeredRev", signed.Document.Rev.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        }
    }

    /// <summary>
    /// Puts back any rule of ours that Windows Firewall is no longer carrying. Every kind of break is written
    /// to the evidence record.
    /// </summary>
    private async Task EnforceFirewallEverySecondAsync(CancellationToken ct)
    {
        using PeriodicTimer timer = new(FirewallCheckEvery);
        while (await timer.WaitForNextTickAsync(ct))
        {
            await EnforceFirewallAsync(ct);
        }
    }

    private async Task EnforceFirewallAsync(CancellationToken ct)
    {
        IReadOnlyList<FirewallFinding> findings;
        try
        {
            findings = await _platform.Firewall.EnforceAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.LogError(e, "Could not check the live firewall this beat");
            return;
        }

        foreach (FirewallFinding finding in findings)
        {
            // The event name is "firewall" followed by the finding's kind, and every finding is
            // recorded whether or not it was repaired.
            _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
                ("event", "firewall" + finding.Kind),
                ("summary", finding.Summary),
                ("store", finding.Store),
                ("rule", finding.Id),
                ("repaired", finding.Repaired ? "yes" : "no")));
        }
    }

    /// <summary>
    /// Recreates the scheduled task whenever its window runs out before the session end, and puts it back if
    /// anything removes it mid-session.
    /// </summary>
    private async Task KeepAliveAsync(CancellationToken ct)
    {
        await InstallKeepAliveAsync(ct);

        using PeriodicTimer timer = new(KeepAliveCheckEvery);
        while (await timer.WaitForNextTickAsync(ct))
        {
            if (_exited)
            {
                return;
            }

            // The session end moved past the task's window: extend it.
            if (_keepAliveUntil is { } until && _effectiveEnd + KeepAliveTaskXml.Margin > until
                && DateTimeOffset.UtcNow >= _keepAliveRetryAt)
            {
                await InstallKeepAliveAsync(ct);
                continue;
            }

            bool? present;
            try
            {
                present = _platform.KeepAlivePresent();
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
            {
                _log.LogWarning(e, "Could not look for the keep-alive task");
                continue;
            }

            if (present == true)
            {
                _keepAliveSeen = true;
                continue;
            }

            // The registration never showed up in Task Scheduler.
            if (present == false && !_keepAliveSeen && _keepAliveInstalledAt is { } installed
                && DateTimeOffset.UtcNow - installed > KeepAliveShouldAppearWithin)
            {
                ReportKeepAliveFailure("the task was registered but never appeared in Task Scheduler");
                continue;
            }

            // Seen before and now missing means it was removed. Clearing _keepAliveSeen means
            // another removal is only reported after the task has been seen again.
            if (present == false && _keepAliveSeen && !_exited)
            {
                _keepAliveSeen = false;
                _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
                    ("event", "keepAliveRemoved"),
                    ("summary", "the scheduled task that reopens the tool was deleted; the tool put it back")));
                await InstallKeepAliveAsync(ct);
            }
        }
    }

    private async Task InstallKeepAliveAsync(CancellationToken ct)
    {
        // The lock keeps installing and removing from interleaving. The _exited check sits inside
        // it, so once ExitCleanlyAsync has set _exited and removed the task, a late install cannot
        // put it back.
        await _keepAliveLock.WaitAsync(ct);
        try
        {
            if (_exited)
            {
                return;
            }

            DateTimeOffset until = _effectiveEnd + KeepAliveTaskXml.Margin;
            await _platform.InstallKeepAliveAsync(until, _forwarded, ct);
            _keepAliveUntil = until;
            // Set only by the first successful install, so the 15-second grace period below is
            // measured from that moment.
            _keepAliveInstalledAt ??= DateTimeOffset.UtcNow;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.LogError(e, "Could not register the keep-alive task");
            ReportKeepAliveFailure("registering it failed: " + e.Message);

            // Leave this long enough that a scheduler that is refusing us does not cost a round trip every beat.
            _keepAliveUntil = DateTimeOffset.MinValue;
            // Until this time the extend branch is skipped, and the loop falls through to the
            // presence checks.
            _keepAliveRetryAt = DateTimeOffset.UtcNow + KeepAliveRetryAfter;
        }
        finally
        {
            _keepAliveLock.Release();
        }
    }

    private void ReportKeepAliveFailure(string summary)
    {
        // Only the first failure is reported, so a scheduler that keeps refusing does not flood
        // the evidence.
        if (_keepAliveFailureReported)
        {
            return;
        }

        // Once per session, cut to 400 characters.
        _keepAliveFailureReported = true;
        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
            ("event", "keepAliveFailed"),
            ("summary", summary.Length <= 400 ? summary : summary[..400])));
    }

    private async Task RemoveKeepAliveAsync(CancellationToken ct)
    {
        await _keepAliveLock.WaitAsync(ct);
        try
        {
            await _platform.RemoveKeepAliveAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.LogError(e, "Could not remove the keep-alive task");
        }
        finally
        {
            _keepAliveLock.Release();
        }
    }

    private void RecordProcessStarted(ProcessSeen process) =>
        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, EvidencePayload.Of(
            ("event", "processStarted"),
            ("name", process.Name),
            ("path", process.Path),
            ("pid", process.Pid.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("byTool", process.ByTool ? "yes" : "no")));

    /// <summary>Programs that were already running when the student signed in.</summary>
    private void RecordRunningAtStart(IReadOnlyList<string> names) =>
        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, EvidencePayload.Of(
            ("event", "runningAtSignIn"),
            ("names", string.Join(", ", names))));

    /// <summary>Something the tool noticed that is not a network or filesystem event.</summary>
    public void RecordActivity(string what, params (string Key, string Value)[] detail) =>
        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, EvidencePayload.Of([("event", what), .. detail]));

    private void RecordImpostor(string path, int pid) =>
        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
            ("event", "impostorKilled"),
            ("summary", "another program ran from the tool's own path (" + path + ") and was killed"),
            ("pid", pid.ToString(System.Globalization.CultureInfo.InvariantCulture))));

    private void CheckOwnBinary()
    {
        // Reported once per session. There is nothing to compare against until StartAsync has
        // taken the stamp.
        if (_binaryChangeReported || _binaryStamp is null)
        {
            return;
        }

        (long Length, DateTime LastWrite)? now = OwnBinaryGuard.Stamp(Environment.ProcessPath);
        // Tuple equality compares both the length and the last-write time. A stamp that can no
        // longer be read (null) also counts as a change.
        if (now == _binaryStamp)
        {
            return;
        }

        _binaryChangeReported = true;
        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Tamper, EvidencePayload.Of(
            ("event", "binaryChanged"),
            ("summary", "the tool's own file was changed, moved or replaced while it was running")));
    }

    /// <summary>Commands from staff apply from the next beat, so re-reading the config collapses into it.</summary>
    public Task LockAsync(CancellationToken ct) => RefetchConfigAsync(ct);

    public Task UnlockAsync(CancellationToken ct) => RefetchConfigAsync(ct);

    public async Task UploadSecurityLogAsync(CancellationToken ct)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string export = await _platform.SecurityLog.ExportAsync(_blockedConnectionsReadUpTo, now, ct);
        _batcher.Add(now, EvidenceKind.SecurityLog, EvidencePayload.Of(("export", export)));

        // Only the part of the log that was actually attached, so a failure to read it does not lose a window.
        _blockedConnectionsReadUpTo = now;
    }

    public Task EndSessionAsync(CancellationToken ct) => ExitCleanlyAsync(ct);

    public async Task ShutdownMachineAsync(CancellationToken ct)
    {
        _log.LogWarning("Proctor blocked this student; shutting the machine down");
        await _platform.ShutDownMachineAsync(ct);
    }

    /// <summary>Raised once the tool has let the session go.</summary>
    public event EventHandler? Ended;

    public event EventHandler? RestartRequested;

    public Task RestartAsync(CancellationToken ct) => RestartAsync("staff");

    /// <summary>
    /// Tells the server that the tool is restarting, then asks the host to restart it. Runs once.
    /// </summary>
    public async Task RestartAsync(string by)
    {
        // Interlocked.Exchange lets only the first caller through, even when staff and the tool
        // ask at the same time. No restart is started after a clean exit.
        if (Interlocked.Exchange(ref _restarting, 1) == 1 || _exited)
        {
            return;
        }

        _log.LogWarning("Restarting the tool; asked by {By}", by);

        // Asking first, with a deadline, while the token is still valid.
        using CancellationTokenSource wait = new(TimeSpan.FromSeconds(5));
        await _client.RestartingAsync(_token, by, wait.Token);

        RestartRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes the keep-alive task, hands the remaining evidence to the shutdown handler and signals the end.
    /// Runs once.
    /// </summary>
    public async Task ExitCleanlyAsync(CancellationToken ct)
    {
        if (_exited)
        {
            return;
        }

        // Set before any await, so a second call or the keep-alive loop sees the exit straight
        // away.
        _exited = true;
        if (_platform.CanLockDown)
        {
            // Removed before the evidence is handed over, so the task cannot reopen the tool after
            // a clean exit.
            await RemoveKeepAliveAsync(ct);
        }

        // The rows are taken before Head is read, so the hand-over gets the queued rows and the
        // head that matches them.
        IReadOnlyList<EvidenceRow> all = _batcher.Take();
        await _shutdown.OnCleanExitAsync(_token, _batcher.Head, ct, all);
        Ended?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Hands the remaining evidence to the shutdown handler as the session ends.</summary>
    public Task OnSessionEndingAsync(CancellationToken ct = default)
    {
        // Same order as the clean exit: take the rows, then read the head.
        IReadOnlyList<EvidenceRow> all = _batcher.Take();
        return _shutdown.OnSessionEndingAsync(_token, _batcher.Head, ct, all);
    }

    /// <summary>One upload attempt; <c>null</c> means try again later, nothing has been lost.</summary>
    public async Task<WorkSnapshotResult?> UploadAsync(
        Stream content, long sizeBytes, string sha256, int fileCount, CancellationToken ct)
        => await _client.UploadWorkAsync(_token, content, sizeBytes, sha256, fileCount, ct);

    /// <summary>
    /// Runs one of the lab's own tools from its shortcut. The launch is recorded in the evidence either way.
    /// </summary>
    public async Task LaunchDesktopToolAsync(DesktopTool tool, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tool);
        // GetDirectoryName returns null for a root path, which becomes an empty working directory.
        string workingDirectory = Path.GetDirectoryName(tool.ShortcutPath) ?? "";
        bool started = await _platform.ToolLauncher.LaunchAsync(tool.Id, tool.ShortcutPath, workingDirectory, ct);
        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, EvidencePayload.Of(
            ("event", "toolLaunched"),
            ("tool", tool.Id),
            ("path", tool.ShortcutPath)));
        if (started)
        {
            _log.LogInformation("Opened {Tool} from {Shortcut}", tool.Label, tool.ShortcutPath);
        }
        else
        {
            _log.LogWarning("Opening {Tool} from {Shortcut} returned no process; it may not have started", tool.Label, tool.ShortcutPath);
        }
    }

    private void RecordCrashCopy(int pid)
    {
        _batcher.Add(DateTimeOffset.UtcNow, EvidenceKind.CrashDump, EvidencePayload.Of(
            ("event", "toolCrashed"),
            ("pid", pid.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("summary", "part of the tool crashed and Windows is writing a crash report")));
    }

    /// <summary>Every 30 seconds, moves the crash reports found so far into the evidence record.</summary>
    private async Task ReportCrashesAsync(CancellationToken ct)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(30));
        // A do-while sweeps once right away, so reports left from before start-up are not held
        // back by the first 30-second wait.
        do
        {
            foreach (CrashReport report in CrashFiles.TakeAll())
            {
                _batcher.Add(report.At, EvidenceKind.CrashDump, EvidencePayload.Of(
                    ("event", "crashReport"),
                    ("role", report.Role),
                    ("summary", report.Summary)));
            }
        }
        while (await timer.WaitForNextTickAsync(ct));
    }

    /// <summary>Whether the given lab tool is running.</summary>
    public bool IsToolRunning(string toolId) => _platform.ToolLauncher.IsRunning(toolId);

    /// <summary>
    /// Math.Round rounds halves to even: 2.5 s gives "2", 3.5 s gives "4" and 3.6 s gives "4".
    /// </summary>
    private static string Seconds(TimeSpan span) =>
        ((long)Math.Round(span.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Downloads the latest work snapshot into <paramref name="destination"/>.</summary>
    public Task<string?> DownloadLatestAsync(string destination, CancellationToken ct)
        => _client.DownloadLatestWorkAsync(_token, destination, ct);

    /// <summary>
    /// Keeps a background task's failure from going unobserved. Cancellation ends the task
    /// silently, and anything else is logged once.
    /// </summary>
    private async Task SafelyAsync(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "A background agent task stopped");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exits cleanly first, while the filter is still running, and disposes the filter
        // afterwards.
        await ExitCleanlyAsync(CancellationToken.None);
        await _filter.DisposeAsync();
    }
}
