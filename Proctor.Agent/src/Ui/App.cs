using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Proctor.Agent.Core;
using Proctor.Agent.Net;
using Proctor.Agent.Platform;
using Proctor.Agent.Tools;
using Proctor.Shared;

namespace Proctor.Agent.Ui;

/// <summary>
/// The window lifecycle.
///
/// Avalonia insists on one main window. Login opens first as the main
/// window; once the session exists, the workbench becomes the main window
/// and Login closes.
/// </summary>
public class App : Application
{
    private readonly CancellationTokenSource _running = new();
    private AgentSession? _session;
    private BannerWindow? _banner;
    private WorkbenchWindow? _workbench;

    /// <summary>
    /// How long the loading screen can run before the workbench stops
    /// promising it will finish.
    ///
    /// This is deliberately not a timeout: the student should keep waiting,
    /// but saying so is kinder than more of the progress bar.
    /// </summary>
    private static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(45);

    /// <summary>
    /// How long catalogue and launch events are allowed to gather before a
    /// render is built.
    ///
    /// Ensuring a tool raises several events inside the same few hundred
    /// milliseconds. Rebuilding the list on each of them flushed Avalonia's
    /// hit testing and swallowed real clicks, and painted the list several
    /// times for no reason. 150 ms is far below anything a student would
    /// notice and far below the spacing of the events it merges.
    /// </summary>
    private static readonly TimeSpan RenderCoalesce = TimeSpan.FromMilliseconds(150);

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null, and the switches below are then simply absent.
            var arguments = desktop.Args ?? Array.Empty<string>();

            // Rendering previews: single windows on their own, for looking at
            // them without a campus network behind them.
            if (arguments.Contains("--preview-banner"))
            {
                desktop.MainWindow = PreviewBanner();
            }
            else if (arguments.Contains("--preview-login"))
            {
                desktop.MainWindow = new LoginWindow();
            }
            else if (arguments.Contains("--preview-panel"))
            {
                desktop.MainWindow = PreviewPanel();
            }
            else
            {
                desktop.MainWindow = StartLogin(desktop, arguments);
                // Another start of the agent brings this one forward instead.
                SingleInstance.ListenForShow(
                    () => Dispatcher.UIThread.Post(() => BringToFront(desktop)),
                    _running.Token);
            }
            desktop.ShutdownRequested += OnShutdownRequested;
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Rendering preview: the banner with a made-up session in it.
    /// </summary>
    private static BannerWindow PreviewBanner()
    {
        var window = new BannerWindow { AllowClose = true };
        window.Update(BannerState.From(SessionState.Active, 6420, "a1234567", "Sam Rivera", "B2.14"));
        return window;
    }

    /// <summary>
    /// The ordinary main window, before anyone has logged in.
    ///
    /// Split out of <see cref="OnFrameworkInitializationCompleted"/> so the
    /// preview switches can construct another window as the main window
    /// instead, without the Login window appearing first for a split second
    /// before being torn down.
    /// </summary>
    private LoginWindow StartLogin(IClassicDesktopStyleApplicationLifetime desktop, string[] arguments)
    {
        var options = AgentOptions.FromArgs(arguments);

        // Chosen before anything can log, because only the wrapper knows
        // whether there is a console to write to.
        ILoggerFactory loggers = arguments.Contains("--log-file")
            ? new FileLoggerFactory(new FileLogProvider(FileLogProvider.DefaultPath))
            : NullLoggerFactory.Instance;

        // The way to make any failure visible again without staging the
        // process as a service, which is what suppresses window creation.
        if (arguments.Contains("--log-file"))
        {
            var crashLog = loggers.CreateLogger("Crash");
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                crashLog.LogCritical(e.ExceptionObject as Exception, "Unhandled exception; the process is going down");
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                crashLog.LogError(e.Exception, "Unobserved task exception");
                // Marking it observed means an unobserved task failure is logged and not escalated
                // further.
                e.SetObserved();
            };
        }

        // ServerBaseUrl must be an absolute URI. The Uri constructor throws otherwise, before the
        // Login window exists.
        var http = new System.Net.Http.HttpClient { BaseAddress = new Uri(options.ServerBaseUrl) };
        var client = new ProctorClient(http);
        var login = new LoginWindow(client, BesideExecutable(), PerUser())
        {
            ShowActivated = !arguments.Contains("--quiet"),
        };
        login.SignedInSuccessfully += async (_, signedIn) =>
        {
            // The platform is resolved here, once, so everything below gets
            // it rather than asking for it.
            var platform = PlatformServices.Resolve(loggers);

            // Every dependency the session needs is passed in rather than
            // named inside it.
            _session = new AgentSession(client, options, platform, loggers, signedIn.Response, signedIn.Username, signedIn.Location);

            _banner = new BannerWindow();
            // Captured in a local so the handler keeps updating this banner even if the field is
            // reassigned.
            var banner = _banner;
            _session.BannerChanged += (_, view) => Dispatcher.UIThread.Post(() => banner.Update(view));
            _banner.Show();

            var workbench = new WorkbenchWindow();
            _workbench = workbench;
            // A close attempt is only recorded. Whether the window actually closes depends on
            // AllowClose.
            workbench.CloseAttempted += (_, _) => _session.RecordActivity("mainWindowCloseAttempted");
            workbench.RestartClicked += async (_, _) =>
            {
                // The restart happens only if the prompt returns true. Dismissing it leaves the
                // session as it was.
                if (await new RestartPrompt().ShowDialog<bool>(workbench))
                    await _session.RestartAsync("student");
            };
            _session.RestartRequested += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                // The next agent is started detached before this one shuts down. Its arguments are
                // the overrides this run had, plus --restart.
                if (Environment.ProcessPath is { } process)
                    Supervisor.StartDetached(
                        process,
                        [.. Supervisor.Overrides(arguments), "--restart"]);
                // AllowClose is set before Shutdown, so neither window stops the shutdown.
                if (_banner is not null) _banner.AllowClose = true;
                workbench.AllowClose = true;
                desktop.Shutdown(0);
            });
            // The workbench becomes the main window before Login closes. Closing the only main
            // window would otherwise end the lifetime.
            desktop.MainWindow = workbench;
            _session.Ended += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                // The same teardown as a restart, without starting a new agent.
                if (_banner is not null) _banner.AllowClose = true;
                workbench.AllowClose = true;
                desktop.Shutdown(0);
            });
            workbench.Show();

            // Login closes only once the next window is on screen, so the
            // classic lifetime is never left without a main window.
            login.Close();

            WireCatalogue(workbench, _session, platform, options);
            WireBrowser(workbench, _session, platform, options);

            // The workbench says what it is doing rather than sitting white,
            // and warns once it has been doing it for too long.
            workbench.SetLoadingStep("Securing this machine.");
            // Counted from sign-in, not from the start of each step, so later steps do not reset
            // it.
            StallWarning(workbench, _running.Token);

            // Off the UI thread. Firewall apply and catalogue deploy are work
            // the student can wait for, but run as plain awaited continuations
            // they showed as a frozen white window.
            var session = _session;
            var ct = _running.Token;
            // This step replaces "Securing this machine." straight away, before the work starts.
            workbench.SetLoadingStep("Opening the challenges.");
            try
            {
                await Task.Run(async () =>
                {
                    // Without lockdown support no rules are applied, and the session still starts.
                    var rules = platform.CanLockDown
                        ? LockdownRules.For(Environment.ProcessPath ?? "", WebViewPath(), session.BrowsingProxyPort)
                        : [];
                    // Runs on the thread pool. Anything StartAsync raises afterwards is raised off the
                    // UI thread, which is why the handlers above post to the dispatcher.
                    await session.StartAsync(rules, ct);
                }, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Shutdown stopped the session; the handler is async void, so nothing may escape it.
            }
            catch (Exception ex)
            {
                // Logged rather than raised on the UI thread, where it would take the agent down.
                session.Log.LogError(ex, "The session stopped.");
            }
        };
        return login;
    }

    /// <summary>
    /// Starts the 45 second warning counted from sign-in.
    /// </summary>
    private static void StallWarning(WorkbenchWindow workbench, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            // Shutdown cancels the token, and the warning is then skipped silently rather than
            // shown on a closing window.
            try { await Task.Delay(StallAfter, ct); }
            catch (OperationCanceledException) { return; }
            workbench.SetLoadingStall(
                "This is taking longer than usual. "
                + "Leave the window open and put your hand up.");
        }, ct);
    }

    /// <summary>
    /// Hands the workbench's WebView2 its surface and attaches it to the
    /// session once it is ready.
    /// </summary>
    private static void WireBrowser(
        WorkbenchWindow workbench, AgentSession session, Platform.IPlatformServices platform, AgentOptions options)
    {
        var log = session.Log;
        var surface = platform.CreateBrowsingSurface(session.BrowsingProxyPort);
        if (surface is null)
        {
            log.LogWarning("No browsing surface on this platform; the dev build has no WebView2.");
            // Disabled and named, not a blank rectangle: on the dev build nobody
            // could tell that was what the browser control is for.
            workbench.ShowBrowserMessage("The browser only runs on Windows. This is the development build.");
            return;
        }
        log.LogInformation("Browsing surface created; waiting for it to become ready.");
        // The window covers this for the time the engine takes to start,
        // which otherwise reads as a hang on a fast machine.
        workbench.SetLoadingStep("Starting the browser.");
        // The loading cover is lifted by the first page load, not by Ready, so it hides the blank
        // engine start as well.
        surface.Browser.PageLoaded += (_, _) => workbench.HideLoading();
        // The control goes into the window before Ready is raised, because the engine needs its
        // surface in order to start.
        workbench.BrowserSurface.Child = surface.Control;
        surface.Ready += async (_, _) =>
        {
            log.LogInformation("Browsing surface ready; attaching.");
            workbench.SetLoadingStep("Loading the challenges.");
            // Logged once the browser is ready, because otherwise nothing
            // records them.
            if (surface.Browser is Platform.WebView2Browser w2 && w2.ReputationCheckingError is { } reputation)
                log.LogWarning(
                    reputation,
                    "SmartScreen could not be turned off; downloads will be flagged as unscanned.");
            if (surface.Browser is Platform.WebView2Browser w3 && w3.SaveFileCheckError is { } saveFile)
                log.LogWarning(
                    saveFile,
                    "The file-type check could not be overridden; .exe downloads will be blocked.");
            try
            {
                // Given no cancellation token, so shutdown does not interrupt the attach. Failures
                // are reported on the workbench instead.
                await session.AttachBrowserAsync(surface, options.ServerBaseUrl, default);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Attaching the browsing surface failed.");
                Dispatcher.UIThread.Post(() => workbench.ShowBrowserMessage(
                    "The browser did not start. Tell your invigilator."));
            }
        };
        surface.Failed += (_, ex) =>
        {
            // Failed and a throwing attach show the same message to the student. Only the log
            // tells them apart.
            log.LogError(ex, "The browsing surface could not start WebView2.");
            Dispatcher.UIThread.Post(() => workbench.ShowBrowserMessage(
                "The browser did not start. Tell your invigilator."));
        };
    }

    /// <summary>
    /// Drives the tools panel from the catalogue and sends its clicks back.
    ///
    /// Subscribed <i>before</i> the catalogue starts, because its first
    /// deployment can raise changes while
    /// <see cref="AgentSession.StartAsync"/> is still running and a missed
    /// one would be fixed only by the next poll. Rendering hops to the UI
    /// thread: the catalogue raises on whichever thread the work ran on and
    /// Avalonia objects are not safe to touch there.
    /// </summary>
    private static void WireCatalogue(
        WorkbenchWindow workbench, AgentSession session, Platform.IPlatformServices platform, AgentOptions options)
    {
        var panel = workbench.ToolPanel;
        panel.ShowWorkFolder(session.Catalogue.WorkFolder);
        // Only the host is kept. The panel rows and the home label are matched against it.
        var proctorHost = new Uri(options.ServerBaseUrl).Host;
        // Keys are compared ordinally, the same way PanelOrder builds them.
        var siteWindows = new Dictionary<string, SiteWindow>(StringComparer.Ordinal);
        var pictureWindows = new Dictionary<string, PictureWindow>(StringComparer.Ordinal);
        PicturesWindow? gallery = null;

        // Coalesced (see RenderCoalesce above).
        int renderQueued = 0, renderSequence = 0;

        void ScheduleRender()
        {
            // Only the first event since the last render posts one. Later events find the flag
            // already set and are absorbed, so a burst of catalogue and launch events produces one
            // render.
            if (Interlocked.Exchange(ref renderQueued, 1) == 1) return;
            // Background priority lets pending input, such as a click, run before the render
            // starts.
            Dispatcher.UIThread.Post(RenderSoon, DispatcherPriority.Background);
        }

        async void RenderSoon()
        {
            await Task.Delay(RenderCoalesce);
            // The flag is cleared after the delay but before the build. An event during the delay
            // merges into this render. An event during the slow build queues another one, so it is
            // never lost.
            Volatile.Write(ref renderQueued, 0);

            // Each render takes a number. A build that finishes after a later one has started is
            // discarded at the check below, so an older panel never replaces a newer one. The
            // counter is touched only on the UI thread: RenderSoon is posted there, and its awaits
            // resume there.
            var sequence = ++renderSequence;
            // The config and the open windows are read here, on the UI thread, before the work
            // moves off it. The dictionaries and the gallery field are only ever touched on the UI
            // thread.
            var config = session.Config;
            // The gallery counts as open under the "pictures" key, the same key its panel row
            // uses.
            var open = siteWindows.Keys
                .Concat(gallery is null ? [] : ["pictures"])
                .ToHashSet(StringComparer.Ordinal);

            IReadOnlyList<PanelRow> rows;
            try
            {
                // Off the UI thread because the catalogue check reads the
                // contents of the downloaded tools every time the panel
                // builds, which for a large one is hashing a gigabyte while
                // the student waits on a click.
                rows = await Task.Run(() => PanelRows.Build(
                    config, proctorHost,
                    session.Catalogue.Views(config),
                    DesktopTools.Find(),
                    session.IsToolRunning, open));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                session.Log.LogWarning(ex, "Could not build the panel; keeping the last one.");
                return;
            }

            // A newer render has started since this one did, so its rows win.
            if (sequence != renderSequence) return;

            panel.ShowHomeLabel(PanelRows.Home(config, proctorHost)?.Label);
            panel.Render(rows);
        }

        // Handed to the windows opened from the panel, so they can bring the
        // workbench back to the front.
        Action bringToFront = () => Dispatcher.UIThread.Post(workbench.BringToFront);

        // The catalogue can raise on any thread. ScheduleRender only touches an interlocked flag
        // and posts to the dispatcher.
        session.Catalogue.Changed += (_, _) => ScheduleRender();
        // A window for a site that is no longer allowed closes when the
        // config changes.
        session.ConfigChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // The keys are copied first because Close raises Closed, and that handler removes the
            // key from this dictionary while the loop would still be walking it.
            foreach (var (key, window) in siteWindows.ToList())
            {
                var site = session.Config.Sites.FirstOrDefault(s => PanelOrder.SiteKey(s.Id) == key);
                // A site missing from the new config counts as no longer allowed, the same as one
                // whose URL the new config rejects.
                if (site is null || SiteList.NoLongerAllowed(session.Config, [site.Url]).Count > 0)
                {
                    session.Log.LogInformation("Closing the window for {Key}: the site is no longer allowed.", key);
                    window.Close();
                }
            }
            // The gallery reloads so that pictures the new config removes no longer show.
            gallery?.Reload();
            ScheduleRender();
        });
        // The catalogue asks rather than opening the picture itself, because only
        // this side knows whether something is already looking at it.
        session.Catalogue.PictureRequested += (_, picture) => Dispatcher.UIThread.Post(() =>
        {
            var key = PanelOrder.ToolKey(picture.ToolId);
            // At most one window per picture. A second request brings the open window forward.
            if (pictureWindows.TryGetValue(key, out var open)) { BringToFront(open); return; }

            var window = new PictureWindow(
                picture.Label, picture.Path, picture.Folder,
                path =>
                {
                    // The tool is looked up again when the picture is opened outside. If the
                    // config has since dropped it, nothing opens.
                    if (session.Config.Tools.FirstOrDefault(t => t.Id == picture.ToolId) is { } tool)
                        session.Catalogue.OpenPictureOutside(tool, path);
                });
            // Removing the key on close lets the next request open a fresh window. The re-render
            // clears the row's open mark.
            window.Closed += (_, _) => { pictureWindows.Remove(key); ScheduleRender(); };
            pictureWindows[key] = window;
            window.Show();
            ScheduleRender();
        });
        panel.HomeClicked += async (_, _) =>
        {
            session.RecordActivity("homeClicked");
            await session.GoHomeAsync();
        };
        panel.BackClicked += (_, _) => session.GoBack();
        panel.ReloadClicked += (_, _) => session.Reload();
        panel.ItemClicked += async (_, key) =>
        {
            // A site, in the workbench or in a window of its own.
            if (key.StartsWith("site:", StringComparison.Ordinal))
            {
                var site = session.Config.Sites.FirstOrDefault(s => PanelOrder.SiteKey(s.Id) == key);
                // A click on a site the config has since dropped does nothing.
                if (site is null) return;

                // Sites that belong in the workbench open there.
                if (SiteList.OpensInWorkbench(site.Url, options.ServerBaseUrl))
                {
                    await session.OpenSiteAsync(site.Url);
                    return;
                }

                // At most one window per site, keyed the same way as the panel row.
                if (siteWindows.TryGetValue(key, out var openSite))
                {
                    BringToFront(openSite);
                    return;
                }

                var window = new SiteWindow(site.Label, site.Url, session, platform, bringToFront);
                // Opening and closing are both recorded with the URL, so the activity log pairs
                // them.
                session.RecordActivity("siteWindowOpened", ("url", site.Url));
                window.Closed += (_, _) =>
                {
                    siteWindows.Remove(key);
                    session.RecordActivity("siteWindowClosed", ("url", site.Url));
                    ScheduleRender();
                };
                siteWindows[key] = window;
                window.Show();
                ScheduleRender();
                return;
            }

            // Approved pictures have their own window rather than a file manager.
            if (key == "pictures")
            {
                // There is only one gallery. Closing it sets the field back to null so the next
                // click builds a new one.
                if (gallery is not null) { BringToFront(gallery); return; }
                session.RecordActivity("picturesOpened");
                gallery = new PicturesWindow(session.Catalogue, () => session.Config, bringToFront);
                gallery.Closed += (_, _) => { gallery = null; ScheduleRender(); };
                gallery.Show();
                ScheduleRender();
                return;
            }

            // Desktop tools are separate from the catalogue entirely, so the
            // entry is found here rather than in the config it is not in.
            if (DesktopTools.IsDesktopId(key))
            {
                // A desktop tool that has disappeared since the panel was built is ignored.
                if (DesktopTools.Find().FirstOrDefault(t => t.Id == key) is not { } installed) return;
                // Launching runs off the UI thread. The render afterwards lets the row pick up the
                // running state from IsToolRunning.
                await Task.Run(() => session.LaunchDesktopToolAsync(installed));
                ScheduleRender();
                return;
            }

            // Everything else is a catalogue tool, fetched if needed and then
            // launched.
            if (session.Config.Tools.FirstOrDefault(t => PanelOrder.ToolKey(t.Id) == key) is not { } entry) return;
            // No render is scheduled here. The catalogue raises Changed while it fetches and
            // launches, and that schedules one.
            await Task.Run(() => session.Catalogue.EnsureAndLaunchAsync(entry));
        };
        session.WorkMessage += (_, message) =>
            Dispatcher.UIThread.Post(() => panel.ShowWorkMessage(message));
        panel.ShowJournal(session.Journal);
        session.JournalChanged += (_, state) => Dispatcher.UIThread.Post(() => panel.ShowJournal(state));
        // The journal opens on the thread pool. The discard means a failure there is not awaited
        // here.
        panel.JournalClicked += (_, _) => _ = Task.Run(session.OpenJournal);
        // The first render. Without it the panel would stay empty until the catalogue or the
        // config first changed.
        ScheduleRender();
    }

    /// <summary>
    /// The WebView2 runtime, which the lockdown rules let through.
    /// </summary>
    private static string WebViewPath() => Platform.WebView2Runtime.Require();

    /// <summary>
    /// Close tells the session it is ending and ends the process.
    ///
    /// Bounded: a dead server must not keep the machine waiting on what is,
    /// for the student, the way out.
    /// </summary>
    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        // Waits at most as long as the marker itself may take. A timeout returns false and is
        // ignored. A failure arrives wrapped in AggregateException and is ignored too.
        try { _session?.OnSessionEndingAsync().Wait(ShutdownHandler.MarkerTimeout); }
        catch (AggregateException) { /* a failed goodbye is not a reason to stay */ }
        // The close was already accepted; nothing reopens it.
        if (_banner is not null) _banner.AllowClose = true;
        if (_workbench is not null) _workbench.AllowClose = true;
        // Stops the single-instance listener, the stall warning and a startup still in progress,
        // since all of them were given this token.
        _running.Cancel();
    }

    /// <summary>
    /// Brings the main window forward when another start of the agent asks.
    /// </summary>
    private void BringToFront(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The workbench has its own way of coming forward. Any other main window, which is Login
        // before sign-in, is shown and activated.
        if (desktop.MainWindow is WorkbenchWindow workbench)
        {
            workbench.BringToFront();
            return;
        }
        if (desktop.MainWindow is { } window)
        {
            window.Show();
            window.Activate();
        }
    }

    /// <summary>
    /// Brings an already open window forward, out of the taskbar if it was
    /// minimised.
    /// </summary>
    internal static void BringToFront(Window window)
    {
        // A minimised window comes back maximised, not at its earlier size.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Maximized;
        window.Activate();
    }

    private static string BesideExecutable() =>
        Path.Combine(AppContext.BaseDirectory, "ctf-location.txt");

    private static string PerUser() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ProctorAgent",
            "ctf-location.txt");

    /// <summary>
    /// Rendering preview: three tools covering three of the states the panel
    /// shows (Running, Fetching, Ready) on the same engine pages and category
    /// grouping the real catalogue uses, with the Work folder section filled
    /// in as if the home redirect had answered.
    /// </summary>
    private static WorkbenchWindow PreviewPanel()
    {
        var sites = new[]
        {
            new SiteEntry("ctfd", "https://ctf.example/", "Challenges", true, null, null),
            new SiteEntry("godbolt", "https://godbolt.org/", "Compiler Explorer", true, null, null),
            new SiteEntry("onlinegdb-c", "https://www.onlinegdb.com/online_c_compiler", "OnlineGDB (C)", true, null, null),
            new SiteEntry("pydocs", "https://docs.python.org/", "Python Docs", true, null, null),
            new SiteEntry("dcode", "https://www.dcode.fr/", "dCode", false, DateTimeOffset.Now.AddHours(1), null),
        };
        var tools = new[]
        {
            new ToolEntry("ghidra", "Ghidra 12", "c", new string('a', 64), 1_500_000_000, "ghidraRun.bat", true, true, null),
            new ToolEntry("cyberchef", "CyberChef", "c", new string('b', 64), 40_000_000, "CyberChef.exe", true, false, null),
            new ToolEntry("ascii", "ASCII table", "c", new string('c', 64), 200_000, "ascii.png", true, false, null),
        };
        // Headings start groups. Each entry uses the same "site:" and "tool:" keys as the panel.
        IReadOnlyList<string> order =
        [
            "heading:Compilers", "site:godbolt", "site:onlinegdb-c",
            "heading:Reference", "tool:ascii", "site:pydocs",
            "heading:Reversing", "tool:ghidra", "tool:cyberchef", "site:dcode",
        ];

        var views = new List<ToolView>
        {
            new("ghidra", "Ghidra 12", ToolStatus.Running, 0, 0, "Open"),
            new("cyberchef", "CyberChef", ToolStatus.Fetching, 0, 0.4, "40%"),
            new("ascii", "ASCII table", ToolStatus.Ready, 200_000, 0, "Ready"),
        };

        // AllowClose lets the preview be closed like an ordinary window.
        var window = new WorkbenchWindow { AllowClose = true };
        window.ToolPanel.ShowWorkFolder(@"D:\CTFWork");
        // The journal as it looks once downloaded.
        window.ToolPanel.ShowJournal(new Tools.JournalState(Tools.JournalStage.Ready, 1.0, @"D:\CTFJournal", ["Journal.pdf"]));
        window.ToolPanel.Render(PanelRows.Build(
            new ConfigDocument(Guid.Empty, 1, sites, tools, order),
            "ctf.example",
            views,
            [],
            _ => false,
            open: ["site:godbolt"]));
        // The preview starts no browser.
        window.ShowBrowserMessage("The challenges would be here.");
        return window;
    }
}
