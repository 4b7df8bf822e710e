using Microsoft.Extensions.Logging;

namespace Proctor.Agent.Platform;

/// <summary>Picks the platform the session runs on, once, after sign-in.</summary>
public static class PlatformServices
{
    public static IPlatformServices Resolve(ILoggerFactory loggers)
        => OperatingSystem.IsWindows()
            ? new Windows.WindowsPlatformServices(loggers)
            : new DevelopmentPlatformServices(loggers);
}
