using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Proctor.Agent.Platform;

/// <summary>
/// The installed WebView2 runtime's browser executable: the one program the lockdown rules let
/// out to the local filter proxy.
/// </summary>
public static class WebView2Runtime
{
    private const string Executable = "msedgewebview2.exe";

    // The Evergreen runtime's own uninstall entry, which records where it was installed.
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft EdgeWebView";

    /// <summary>The full path of msedgewebview2.exe; throws when no runtime is installed.</summary>
    public static string Require()
    {
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("The WebView2 runtime exists only on Windows.");

        string version;
        try
        {
            // Asked of the loader rather than read from the registry, because the loader picks the
            // version the browser will actually start, and that image is the one the rule must name.
            version = CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            throw new InvalidOperationException("The WebView2 runtime is not installed on this machine.", ex);
        }
        // A preview channel appends its name ("131.0.2903.9 beta"); the folder is the number alone.
        version = version.Split(' ')[0];

        foreach (var root in Roots())
        {
            var path = Path.Combine(root, version, Executable);
            if (File.Exists(path)) return path;
        }
        throw new InvalidOperationException(
            $"The WebView2 runtime {version} is reported, but its {Executable} was not found.");
    }

    /// <summary>The folders a runtime's version folders sit in: per machine first, then per user.</summary>
    private static IEnumerable<string> Roots()
    {
        if (!OperatingSystem.IsWindows()) yield break;

        // A per-machine install is registered in the 32-bit view on every edition of Windows.
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(UninstallKey))
        {
            if (machine?.GetValue("InstallLocation") is string location && location.Length > 0) yield return location;
        }
        using (var user = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            if (user?.GetValue("InstallLocation") is string location && location.Length > 0) yield return location;
        }
        // The installers' default folders, for an install whose uninstall entry is missing.
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "EdgeWebView", "Application");
    }
}
