namespace Proctor.Agent.Tools;

/// <summary>Starts the tools and opens their files with whatever the machine opens them with.</summary>
public interface IToolLauncher
{
    /// <summary>False when no process could be started.</summary>
    Task<bool> LaunchAsync(string toolId, string path, string workingDirectory, CancellationToken ct);

    /// <summary>False when nothing opens the file.</summary>
    bool OpenFile(string path);

    bool IsRunning(string toolId);
}
