using System.Reflection;

namespace Proctor.Agent;

/// <summary>Command-line options. The default config key is read from the assembly metadata
/// <c>ConfigPublicKey</c>; <c>--config-key</c> overrides it.</summary>
/// <param name="SupervisorPid">The guardian's pid (<c>--supervisor-pid</c>), which it starts the agent
/// with; null otherwise.</param>
/// <param name="Forwarded">The options every relaunch carries over (<see cref="Supervisor.Overrides"/>).</param>
public sealed record AgentOptions(string ServerBaseUrl, string ConfigPublicKey, string BundleBaseUrl,
    string ToolVolume, int? SupervisorPid = null, IReadOnlyList<string>? Forwarded = null)
{
    /// <summary>Read lazily on first use.</summary>
    private static readonly Lazy<string> BuiltIn = new(static () =>
        typeof(AgentOptions).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .Cast<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, "ConfigPublicKey", StringComparison.Ordinal))?.Value ?? "");

    /// <summary>Empty when the assembly carries no key.</summary>
    public static string DefaultConfigPublicKey => BuiltIn.Value;

    /// <summary>Parses <c>--server</c> / <c>--config-key</c> / <c>--bundle</c> / <c>--tool-volume</c> and the
    /// supervisor options.</summary>
    public static AgentOptions FromArgs(IReadOnlyList<string> args)
    {
        // A null argument list throws here instead of failing inside the search.
        ArgumentNullException.ThrowIfNull(args);
        // Each absent option falls back to its default. The config key becomes empty when the
        // option is absent and the assembly carries no metadata key.
        return new AgentOptions(
            Value(args, "--server") ?? "https://overseer.example",
            Value(args, "--config-key") ?? DefaultConfigPublicKey,
            Value(args, "--bundle") ?? "https://tools.example/",
            Value(args, "--tool-volume") ?? "D:\\",
            Supervisor.SupervisorPid(args),
            Supervisor.Overrides(args));
    }

    private static string? Value(IReadOnlyList<string> args, string name)
    {
        // The search stops before the last element, so a flag given last with no value yields null
        // and its default. The first match wins, flag names match case-insensitively, and the next
        // argument is taken as the value even when it is another flag.
        for (var i = 0; i < args.Count - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }
}
