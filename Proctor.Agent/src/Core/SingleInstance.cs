using System;
using System.Collections.Generic;
using System.Threading;

namespace Proctor.Agent.Core;

/// <summary>
/// Stops a student running two copies.
///
/// The control window is a toplevel, and Alt-tab switches between two of them.
/// Whichever one you are not looking at looks like it has frozen. A named mutex
/// is enough: the second copy finds it held. It then asks the first one to show
/// itself through <see cref="AskRunningToShow"/>.
/// </summary>
public static class SingleInstance
{
    private const string ShowEventName = "Local\\ProctorAgent.Show";

    /// <summary>
    /// Held for the life of the process. Otherwise the GC may dispose it and
    /// release the name while a copy is still running.
    /// </summary>
    private static readonly List<Mutex> Held = [];

    /// <summary>
    /// Claims the mutex. False means another copy holds it.
    /// </summary>
    public static bool TryClaim(string name)
    {
        // Asking for initial ownership and reading owned in one call leaves no gap in which a
        // second copy could claim the name between checking and taking it.
        var mutex = new Mutex(initiallyOwned: true, name, out var owned);

        if (!owned)
        {
            // Only this handle is closed; the copy that owns the name keeps it.
            mutex.Dispose();
            return false;
        }

        // Keeping the mutex in a static list roots it, so it is never collected while the process
        // lives.
        Held.Add(mutex);
        return true;
    }

    /// <summary>
    /// Is some copy already running, without waiting and without claiming
    /// anything?
    /// </summary>
    public static bool IsHeld(string name)
    {
        // Opening a handle keeps the name alive only until Dispose, so this answers for the moment
        // of the call and claims nothing.
        if (!Mutex.TryOpenExisting(name, out var mutex))
        {
            return false;
        }
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Asks the running copy to open its window.
    ///
    /// By the time a student runs the shortcut again, the window is usually
    /// hidden in the notification area. Nothing then shows that any instance is
    /// running at all, which reads as a broken icon.
    /// </summary>
    public static void AskRunningToShow()
    {
        // Named events exist only on Windows; elsewhere there is no running copy to ask.
        if (!OperatingSystem.IsWindows()) return;
        // When no copy is listening the event does not exist and the request is dropped without an
        // error.
        if (EventWaitHandle.TryOpenExisting(ShowEventName, out var show))
        {
            using (show)
            {
                show.Set();
            }
        }
    }

    /// <summary>
    /// Calls <paramref name="show"/> on a background thread each time another
    /// copy asks this one to show its window, until <paramref name="ct"/> is
    /// cancelled.
    /// </summary>
    public static void ListenForShow(Action show, CancellationToken ct)
    {
        // Named events exist only on Windows; elsewhere nothing can ask.
        if (!OperatingSystem.IsWindows()) return;
        // The event is created before the thread starts, so a request sent at any point after this
        // call is not lost. AutoReset means several quick requests before the wait can fold into
        // one show.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(() =>
        {
            using (signal)
            {
                while (!ct.IsCancellationRequested)
                {
                    // Index 0 is the signal; index 1 is cancellation, which ends the loop at the
                    // next check.
                    if (WaitHandle.WaitAny([signal, ct.WaitHandle]) == 0)
                    {
                        // This runs on the listener thread, so show must itself move any window
                        // work onto the UI thread.
                        show();
                    }
                }
            }
        })
        {
            // As a background thread it does not hold the process open when the app exits.
            IsBackground = true,
            Name = "Show requests",
        }.Start();
    }
}
