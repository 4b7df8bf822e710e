/*
 * Wraps a WebView2 host control and a browser built on it behind one browsing surface, forwarding
 * the host's ready and failure events as its own.
 */
namespace Proctor.Agent.Platform.Windows;

using Avalonia.Controls;
using System.Runtime.Versioning;

/// <summary>
/// The WebView2 browsing surface, which needs its filter port at construction.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsBrowsingSurface : IBrowsingSurface
{
    private readonly WebView2Host _host;
    private readonly WebView2Browser _browser;

    public WindowsBrowsingSurface(int filterPort)
    {
        _host = new WebView2Host(filterPort);
        _browser = new WebView2Browser(_host);
        // Attach runs before Ready is raised, so subscribers never see an unattached browser.
        _host.Ready += (_, _) =>
        {
            _browser.Attach();
            Ready?.Invoke(this, EventArgs.Empty);
        };
        _host.Failed += (_, error) => Failed?.Invoke(this, error);
    }

    public Control Control => _host;

    public IWebBrowser Browser => _browser;

    public event EventHandler? Ready;

    public event EventHandler<Exception>? Failed;
}
